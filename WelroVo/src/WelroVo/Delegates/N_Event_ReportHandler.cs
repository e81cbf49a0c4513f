/*
 * Event signature pairing a sender object with N_Event_ReportArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void N_Event_ReportHandler(
            object Sender,
            N_Event_ReportArgs e
        );
}
