/*
 * Event signature pairing a sender object with ReceivingPixelDataArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void ReceivingPixelDataHandler(
            object Sender,
            ReceivingPixelDataArgs e
        );
}
