/*
 * Event signature pairing a sender object with AssociationClosedArgs and returning nothing.
 */
using WelroVo.EventArguments;

namespace WelroVo.Delegates
{
    public delegate void AssociationClosedHandler(
            object Sender,
            AssociationClosedArgs e
    );
}
