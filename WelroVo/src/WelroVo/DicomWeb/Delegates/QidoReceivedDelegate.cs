/*
 * Synchronous handler taking QidoEventArgs; its async counterpart returns a Task instead.
 */
namespace WelroVo.DicomWeb.Delegates
{
    public delegate void QidoReceivedDelegate(QidoEventArgs args);
}
