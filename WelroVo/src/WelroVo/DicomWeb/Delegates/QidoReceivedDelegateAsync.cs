/*
 * Task-returning counterpart of QidoReceivedDelegate, so handlers can await their work.
 */
using System.Threading.Tasks;

namespace WelroVo.DicomWeb.Delegates
{
    public delegate Task QidoReceivedDelegateAsync(QidoEventArgs args);
}
