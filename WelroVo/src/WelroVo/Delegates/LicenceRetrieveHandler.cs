/*
 * Callback that takes no parameters and returns a licence string to its caller.
 */
namespace WelroVo.Delegates
{
    public delegate string LicenceRetrieveHandler();
}
