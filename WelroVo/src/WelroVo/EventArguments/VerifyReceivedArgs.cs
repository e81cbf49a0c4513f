/*
 * Event arguments for an incoming verification request, which always pass C_ECHO as the operation
 * together with the association, aggregations and message ID.
 */
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    public class VerifyReceivedArgs : OperationBaseArgs
    {
        internal VerifyReceivedArgs(DicomAssociation association, AssociationEvent aggregations, int messageId)
            : base(association, DicomOperation.C_ECHO, aggregations, messageId)
        {
        }
    }
}
