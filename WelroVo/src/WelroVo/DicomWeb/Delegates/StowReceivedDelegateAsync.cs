/*
 * Task-returning counterpart of StowReceivedDelegate, so handlers can await their work.
 */
using System.Threading.Tasks;

namespace WelroVo.DicomWeb.Delegates
{
    public delegate Task StowReceivedDelegateAsync(StowEventArgs args);
}
