/*
 * Event signature pairing a sender object with NormalisedReceivedArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void NormalisedReceivedHandler(object Sender, NormalisedReceivedArgs e);
}
