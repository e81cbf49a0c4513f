/*
 * Task-returning counterpart of WadoReceivedDelegate, so handlers can await their work.
 */
using System.Threading.Tasks;

namespace WelroVo.DicomWeb.Delegates
{
    public delegate Task WadoReceivedDelegateAsync(WadoEventArgs args);
}
