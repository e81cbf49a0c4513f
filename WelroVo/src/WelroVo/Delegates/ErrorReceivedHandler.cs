/*
 * Event signature pairing a sender object with ErrorReceivedArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void ErrorReceivedHandler(
            object Sender,
            ErrorReceivedArgs e
    );
}
