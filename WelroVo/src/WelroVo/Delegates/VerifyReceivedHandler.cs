/*
 * Event signature pairing a sender object with VerifyReceivedArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void VerifyReceivedHandler(
            object Sender,
            VerifyReceivedArgs e
          );
}
