/*
 * Callback type that takes no parameters and returns no value.
 */
namespace WelroVo.Delegates
{
    public delegate void LicenceExpirationHandler();
}
