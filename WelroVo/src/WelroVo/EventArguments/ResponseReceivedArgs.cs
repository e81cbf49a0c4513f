using System;
using System.Linq;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event data for a response received on an association, holding the association and the remote
    /// status.
    /// </summary>
    public class ResponseReceivedArgs : EventArgs
    {
        internal ResponseReceivedArgs(
            DicomAssociation association
        )
        {
            this.current = association;
        }

        /// <summary>
        /// The association of this request.
        /// </summary>
        public DicomAssociation Association
        {
            get
            {
                return this.current;
            }
        }

        /// <summary>
        /// The remote return code from the DICOM operation
        /// </summary>
        public int ReturnStatus
        {
            get
            {
                return this.value;
            }
            // The value is cast to ushort, so only the low 16 bits are kept; a negative or
            // oversized status wraps rather than raising an error.
            set
            {
                this.value = (ushort)value;
            }
        }

        /// <summary>
        /// Gets the return code.
        /// </summary>
        /// <value>The return code.</value>
        ushort value;

        readonly DicomAssociation current;
    }
}
