/*
 * Event signature pairing a sender object with InstanceReceivedArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void InstanceReceivedHandler(
            object Sender,
            InstanceReceivedArgs e
        );
}
