/*
 * Carries one incoming query or retrieve request to the handler and lets the handler answer it.
 * The constructor records the query root, level and retrieve type and passes the association,
 * operation, aggregations and message ID to the base class. The handler reads and writes the
 * sub-operation counters through the Number properties. It replies through the SendResponse
 * overloads or SendPending, each of which hands the inherited Incoming message to
 * RequestAssociation. RecordFailedInstance lets library code collect failed instance UIDs in the
 * inherited ResultDataSet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    public class QueryReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// These internal counters are the same fields the public Number properties below read and
        /// write, so a change made through either path is seen by the other.
        /// </summary>
        internal int CompletedCount;
        internal int FailedCount;
        internal int RemainingCount;
        internal int WarningCount;
        /// <summary>
        /// Backs ModificationsDone and starts as false until a handler sets it.
        /// </summary>
        bool done = false;

        RetrieveType _RetrieveType;

        DicomAssociation instanceAssociation;

        readonly QueryRoot root;
        readonly QueryLevel queryLevel;

        internal QueryReceivedArgs(
            DicomAssociation Association,
            QueryRoot Level,
            QueryLevel Query,
            DicomOperation Operation,
            RetrieveType RetrieveType,
            AssociationEvent Aggregations,
            int MessageID
        )
            : base(Association, Operation, Aggregations, MessageID)
        {
            // InstanceAssociation starts as the same association given to the base constructor,
            // but its public setter lets it point elsewhere later.
            this.InstanceAssociation = Association;
            this.root = Level;
            this.queryLevel = Query;
            this.RetrieveType = RetrieveType;
        }

        public bool ModificationsDone
        {
            get
            {
                return done;
            }
            set
            {
                done = value;
            }
        }

        public string Destination
        {
            get
            {
                // Read from the command set of the incoming request on every access, with nothing
                // cached; in DICOM, Move Destination names the AE title a C-MOVE sends to.
                return Incoming.DataSetCommand.GetAttributeByKeyword(Keyword.MoveDestination).String;
            }
        }

        public RetrieveType RetrieveType
        {
            get
            {
                return _RetrieveType;
            }
            set
            {
                _RetrieveType = value;
            }
        }

        public DicomAssociation InstanceAssociation
        {
            get
            {
                return instanceAssociation;
            }
            set
            {
                instanceAssociation = value;
            }
        }

        public QueryRoot Root
        {
            get
            {
                return this.root;
            }
        }

        public QueryLevel Level
        {
            get
            {
                return this.queryLevel;
            }
        }

        /// <summary>
        /// An alias that returns ResultDataSet itself, so it holds whatever that dataset holds, not
        /// only failures.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This attribute has been replaced by ResultDataSet, as future uses include also successes")]
        public DicomDataSet Failures
        {
            get
            {
                return ResultDataSet;
            }
        }

        public int NumberRemaining
        {
            get
            {
                return RemainingCount;
            }
            set
            {
                RemainingCount = value;
            }
        }

        public int NumberFailed
        {
            get
            {
                return FailedCount;
            }
            set
            {
                FailedCount = value;
            }
        }

        public int NumberWarning
        {
            get
            {
                return WarningCount;
            }
            set
            {
                WarningCount = value;
            }
        }

        public int NumberCompleted
        {
            get
            {
                return CompletedCount;
            }
            set
            {
                CompletedCount = value;
            }
        }

        /// <summary>
        /// Both SendResponse overloads pass Incoming so the reply is tied to the request being
        /// handled; Status is passed through unchanged.
        /// </summary>
        public void SendResponse(IEnumerable<DicomDataSet> Data, int Status)
        {
            RequestAssociation.SendQueryResponses(Incoming, Data, Status);
        }

        public void SendResponse(DicomDataSet Data, int Status)
        {
            RequestAssociation.SendQueryResponse(Incoming, Data, Status);
        }

        /// <summary>
        /// 0xFF00 is the DICOM Pending status; it is sent with both datasets null to signal that
        /// further results will follow.
        /// </summary>
        public void SendPending()
        {
            RequestAssociation.SendResponse((ushort)0xFF00, Incoming, (DicomDataSet)null, (DicomDataSet)null);
        }

        /// <summary>
        /// FailedSOPInstanceUIDList is multi-valued with backslash separators: the first UID is
        /// stored alone and later ones are appended, so recording 1.2 and then 1.3 gives "1.2\1.3".
        /// </summary>
        internal void RecordFailedInstance(DicomUid uid)
        {
            // The attribute is fetched before the change, so its String holds the list built so
            // far.
            DicomAttribute Attribute = ResultDataSet.GetAttributeByKeyword(Keyword.FailedSOPInstanceUIDList);
            WelroVo.Validation.ValidationOptions Options = ResultDataSet.ValidationOptions;
            // Validation is switched off while the list is rewritten, so that setting the growing
            // string is not held to the dataset's validation rules.
            ResultDataSet.ValidationOptions = Validation.ValidationOptions.None;

            if (!Attribute.ExistsWithValue)
                ResultDataSet.SetString(Keyword.FailedSOPInstanceUIDList, DicomUid.ToUidString(uid));
            else
                ResultDataSet.SetString(Keyword.FailedSOPInstanceUIDList, Attribute.String + "\\" + DicomUid.ToUidString(uid));
            // Restores the options saved above, leaving the dataset's validation setting as it was
            // before the call.
            ResultDataSet.ValidationOptions = Options;
        }
    }
}
