/*
 * Event signature pairing a sender object with ResponseReceivedArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void ResponseReceivedHandler(
            object Sender,
            ResponseReceivedArgs e
        );
}
