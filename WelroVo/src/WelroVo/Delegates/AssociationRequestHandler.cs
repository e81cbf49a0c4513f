/*
 * Event signature pairing a sender object with AssociationRequestArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void AssociationRequestHandler(
            object Sender,
            AssociationRequestArgs e
        );
}
