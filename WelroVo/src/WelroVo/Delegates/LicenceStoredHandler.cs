/*
 * Callback that is given a licence token string and returns a bool.
 */
namespace WelroVo.Delegates
{
    public delegate bool LicenceStoredHandler(string licenceToken);
}
