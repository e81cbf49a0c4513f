/*
 * Callback that returns a string computed from the given DicomDataSet.
 */
namespace WelroVo.Delegates
{
    public delegate string GetUrlHandler(DicomDataSet DataSet);
}
