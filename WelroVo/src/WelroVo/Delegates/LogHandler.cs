/*
 * Callback that receives LogEventArgs alone, with no sender parameter.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void LogHandler(
            LogEventArgs e
        );
}
