using System;
using WelroVo.Enums;
using WelroVo.Validation;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Arguments of a DIMSE request received by a DicomServer: the association it came on, the
    /// operation, the request and the status sent back when the handler returns.
    /// </summary>
    public class OperationBaseArgs : EventArgs
    {
        readonly DicomAssociation association;
        readonly DicomOperation operation;
        readonly AssociationEvent incoming;
        int status;
        DicomDataSet resultDataSet = new DicomDataSet(ValidationOptions.None);

        internal OperationBaseArgs(DicomAssociation Association, DicomOperation Operation, AssociationEvent Incoming, int Status)
        {
            this.association = Association;
            this.operation = Operation;
            this.incoming = Incoming;
            this.status = Status;
        }

        internal DicomAssociation RequestAssociation => association;

        internal AssociationEvent Incoming => incoming;

        /// <summary>
        /// The association on which the request was received.
        /// </summary>
        public DicomAssociation Association => association;

        /// <summary>
        /// The DIMSE operation requested.
        /// </summary>
        public DicomOperation Operation => operation;

        /// <summary>
        /// The command set of the request.
        /// </summary>
        public DicomDataSet Command => incoming?.DataSetCommand;

        /// <summary>
        /// The data set that came with the request (the instance, identifier or attribute list),
        /// or null when the request had none.
        /// </summary>
        public DicomDataSet Request => (incoming != null && incoming.DataSetCommand.DataSetPresent) ? incoming.DataSetCommand.parentDataSet : null;

        /// <summary>
        /// The status returned in the response; starts as the server's DefaultStatus.
        /// </summary>
        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// The data set returned with the response; it is sent only when it holds attributes.
        /// </summary>
        public DicomDataSet ResultDataSet
        {
            get { return resultDataSet; }
            set { resultDataSet = value; }
        }
    }

    /// <summary>
    /// Arguments of a received C-STORE request.
    /// </summary>
    public class InstanceReceivedArgs : OperationBaseArgs
    {
        internal InstanceReceivedArgs(DicomAssociation Association, AssociationEvent Incoming, int Status)
            : base(Association, DicomOperation.C_STORE, Incoming, Status)
        {
        }

        /// <summary>
        /// The received instance.
        /// </summary>
        public DicomDataSet Instance => Request;
    }

    /// <summary>
    /// Arguments of a received N-SET, N-GET, N-ACTION, N-CREATE or N-DELETE request.
    /// </summary>
    public class NormalisedReceivedArgs : OperationBaseArgs
    {
        internal NormalisedReceivedArgs(DicomAssociation Association, int Status, DicomOperation Operation, AssociationEvent Incoming)
            : base(Association, Operation, Incoming, Status)
        {
        }
    }

    /// <summary>
    /// Arguments of a received N-EVENT-REPORT request.
    /// </summary>
    public class N_Event_ReportArgs : OperationBaseArgs
    {
        readonly ushort eventTypeID;

        internal N_Event_ReportArgs(DicomAssociation Association, ushort EventTypeID, AssociationEvent Incoming, int Status)
            : base(Association, DicomOperation.N_EVENT_REPORT, Incoming, Status)
        {
            this.eventTypeID = EventTypeID;
        }

        /// <summary>
        /// The Event Type ID of the report.
        /// </summary>
        public ushort EventTypeID => eventTypeID;
    }

    /// <summary>
    /// Arguments of an association request; a handler may reject it.
    /// </summary>
    public class AssociationRequestArgs : EventArgs
    {
        readonly DicomAssociation association;

        internal bool Rejected;
        internal byte Result;
        internal byte Source;
        internal byte Reason;

        internal AssociationRequestArgs(DicomAssociation Association)
        {
            this.association = Association;
        }

        /// <summary>
        /// The requested association.
        /// </summary>
        public DicomAssociation Association => association;

        /// <summary>
        /// Rejects the association with the given A-ASSOCIATE-RJ result, source and reason.
        /// </summary>
        public void Reject(byte Result, byte Source, byte Reason)
        {
            this.Rejected = true;
            this.Result = Result;
            this.Source = Source;
            this.Reason = Reason;
        }
    }

    /// <summary>
    /// Arguments of the end of an association.
    /// </summary>
    public class AssociationClosedArgs : EventArgs
    {
        readonly DicomAssociation association;

        internal AssociationClosedArgs(DicomAssociation Association)
        {
            this.association = Association;
        }

        /// <summary>
        /// The association that closed.
        /// </summary>
        public DicomAssociation Association => association;
    }

    /// <summary>
    /// Arguments of an informational message from a server.
    /// </summary>
    public class InfoMessageArgs : EventArgs
    {
        readonly int identifier;
        readonly string message;
        readonly DicomAssociation association;

        internal InfoMessageArgs(int Identifier, string Message, DicomAssociation Association)
        {
            this.identifier = Identifier;
            this.message = Message;
            this.association = Association;
        }

        public int Identifier => identifier;

        public string Message => message;

        public DicomAssociation Association => association;
    }

    /// <summary>
    /// Arguments of an error on one of a server's associations.
    /// </summary>
    public class ErrorReceivedArgs : EventArgs
    {
        readonly Exception error;
        readonly DicomAssociation association;

        internal ErrorReceivedArgs(Exception Error, DicomAssociation Association)
        {
            this.error = Error;
            this.association = Association;
        }

        public Exception Error => error;

        public DicomAssociation Association => association;
    }
}
