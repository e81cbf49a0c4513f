/*
 * Data encodings, with NativeDicom at zero, Json at one and Xml at two.
 */
namespace WelroVo.DicomWeb
{
    public enum DicomDataEncoding
    {
        NativeDicom = 0,
        Json = 1,
        Xml = 2
    }
}
