/*
 * Event signature pairing a sender object with InfoMessageArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void InfoMessageHandler(
            object Sender,
            InfoMessageArgs e
        );
}
