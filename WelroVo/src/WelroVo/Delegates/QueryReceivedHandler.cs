/*
 * Event signature pairing a sender object with QueryReceivedArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void QueryReceivedHandler(
            object Sender,
            QueryReceivedArgs e
        );
}
