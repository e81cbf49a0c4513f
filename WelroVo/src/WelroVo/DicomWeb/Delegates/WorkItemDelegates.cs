/*
 * Declares synchronous and Task-returning callback signatures for error and worklist events, so
 * handlers can be awaited.
 */
using System.Threading.Tasks;

namespace WelroVo.DicomWeb.Delegates
{
    public delegate void ErrorReceivedDelegate(ErrorEventArgs args);

    public delegate Task ErrorReceivedDelegateAsync(ErrorEventArgs args);

    public delegate void WorklistReceivedDelegate(WorklistEventArgs args);

    public delegate Task WorklistReceivedDelegateAsync(WorklistEventArgs args);
}
