/*
 * Synchronous handler taking StowEventArgs; its async counterpart returns a Task instead.
 */
namespace WelroVo.DicomWeb.Delegates
{
    public delegate void StowReceivedDelegate(StowEventArgs args);
}
