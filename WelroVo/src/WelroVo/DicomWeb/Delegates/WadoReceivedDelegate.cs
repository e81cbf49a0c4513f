/*
 * Synchronous handler taking WadoEventArgs; its async counterpart returns a Task instead.
 */
namespace WelroVo.DicomWeb.Delegates
{
    public delegate void WadoReceivedDelegate(WadoEventArgs args);
}
