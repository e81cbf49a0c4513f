using System;
using System.Collections.Generic;
using System.IO;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Internal;
using WelroVo.Validation;

namespace WelroVo
{
    /// <summary>
    /// A DICOM association: opened by this application to a peer (Service Class User), or made by
    /// a DicomServer for an association a peer opened to it.
    /// </summary>
    public class DicomAssociation : IDisposable
    {
        AssociationBase internalAssociation;
        DicomServer server;
        readonly DicomContextCollection requestedContexts = new DicomContextCollection();
        TlsInitiator initiateTls;
        ResponseReceivedHandler responseReceived;

        // Server side: the request being served and what it carries
        internal AssociationEvent scu;
        internal bool m_Destroying;
        internal bool m_ContinuationRequired;
        internal ushort messageId;
        internal DicomUid dicomSOPClass;
        DicomDataSet currentDataSet;
        ushort moveOriginatorMessageID;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DicomAssociation()
        {
            ReturnedCommands = new DicomDataSetCollection();
            ReturnedIdentifiers = new DicomDataSetCollection();
            ReturnedInstances = new DicomDataSetCollection();
            MetaSOPClass = "";
            LastInstanceUID = "";
        }

        #region Properties

        /// <summary>
        /// The presentation contexts offered when the association is opened; when none are added,
        /// the defaults for every known SOP class are offered.
        /// </summary>
        public DicomContextCollection RequestedContexts => (server != null) ? internalAssociation.PresentationContexts : requestedContexts;

        /// <summary>
        /// The presentation contexts the peer accepted.
        /// </summary>
        public DicomContextCollection AgreedContexts => (internalAssociation != null) ? internalAssociation.PresentationContexts : new DicomContextCollection();

        /// <summary>
        /// True while the association can carry messages.
        /// </summary>
        public bool IsOpen => internalAssociation != null && internalAssociation.IsReadyToSend();

        /// <summary>
        /// The AE title of the application that requested the association.
        /// </summary>
        public string CallingAET => (internalAssociation == null) ? "" : (string)internalAssociation.Parameters.callingApplicationEntityTitle;

        /// <summary>
        /// The AE title the association was requested of.
        /// </summary>
        public string CalledAET => (internalAssociation == null) ? "" : (string)internalAssociation.Parameters.applicationEntityTitle;

        /// <summary>
        /// The abstract syntax whose presentation context carries N-services (for example a print
        /// meta SOP class); when empty, the SOP class of each request is used.
        /// </summary>
        public string MetaSOPClass { get; set; }

        /// <summary>
        /// The status of the last response received.
        /// </summary>
        public int LastStatus { get; private set; }

        /// <summary>
        /// The command set of the last response received.
        /// </summary>
        public DicomDataSet LastCommand { get; private set; }

        /// <summary>
        /// The response command sets received by the last operation.
        /// </summary>
        public DicomDataSetCollection ReturnedCommands { get; private set; }

        /// <summary>
        /// The identifiers returned by the last C-FIND.
        /// </summary>
        public DicomDataSetCollection ReturnedIdentifiers { get; private set; }

        /// <summary>
        /// The instances received by the last C-GET.
        /// </summary>
        public DicomDataSetCollection ReturnedInstances { get; private set; }

        /// <summary>
        /// The data set returned with the last N-service response (empty when there was none).
        /// </summary>
        public DicomDataSet ReturnedIdentifier { get; private set; }

        /// <summary>
        /// The SOP instance UID of the last N-service response (the one the peer created for an N-CREATE).
        /// </summary>
        public string LastInstanceUID { get; private set; }

        /// <summary>
        /// Read behaviours for data received on this association; null for the global default.
        /// </summary>
        public ReadBehaviours ReadBehaviour { get; set; }

        /// <summary>
        /// Write behaviours for data sent on this association; null for the global default.
        /// </summary>
        public WriteBehaviours WriteBehaviour { get; set; }

        /// <summary>
        /// The user identity the requestor sent, if any.
        /// </summary>
        public DicomUserIdentity Identity { get; internal set; }

        /// <summary>
        /// The C-FIND, C-GET or C-MOVE request this association serves or was made for.
        /// </summary>
        public QueryReceivedArgs RequestingQuery { get; internal set; }

        internal AssociationBase InternalAssociation => internalAssociation;

        #endregion

        #region Events

        /// <summary>
        /// Raised when TLS is to be started on the connection; returns the stream to use.
        /// </summary>
        public event TlsInitiator InitiateTls
        {
            add { initiateTls += value; }
            remove { initiateTls -= value; }
        }

        /// <summary>
        /// Raised for each response received.
        /// </summary>
        public event ResponseReceivedHandler ResponseReceived
        {
            add { responseReceived += value; }
            remove { responseReceived -= value; }
        }

        /// <summary>
        /// Raised when the peer sends an N-EVENT-REPORT on this association.
        /// </summary>
        public event N_Event_ReportHandler N_Event_Report;

        #endregion

        #region Opening and closing

        /// <summary>
        /// Opens the association to a peer.
        /// </summary>
        public void Open(string Node, int Port, string CallingAE, string CalledAE)
        {
            OutgoingAssociation outgoing = new OutgoingAssociation(this) { Contexts = requestedContexts };
            internalAssociation = outgoing;
            Connect(outgoing, Node, Port, CallingAE, CalledAE);
        }

        /// <summary>
        /// Connects the engine (the Initiator licence is checked there).
        /// </summary>
        internal virtual void Connect(OutgoingAssociation outgoing, string node, int port, string callingAE, string calledAE)
        {
            outgoing.Connect(node, port, calledAE, callingAE, DicomUid.FromString(""));
        }

        /// <summary>
        /// The stream the connection uses: the InitiateTls handler's, or the plain one.
        /// </summary>
        internal Stream CreateDicomTlsStream(Stream stream, string remoteAddress, int remotePort)
        {
            return (initiateTls == null) ? stream : initiateTls(stream, remoteAddress, remotePort);
        }

        /// <summary>
        /// Releases the association.
        /// </summary>
        public void Close()
        {
            if (internalAssociation != null)
                internalAssociation.CloseAssociation();
        }

        /// <summary>
        /// Closes an association this application opened.
        /// </summary>
        public virtual void Dispose()
        {
            if (server == null && internalAssociation != null)
            {
                if (IsOpen)
                    Close();
                internalAssociation.Dispose();
            }
        }

        #endregion

        #region Requests (Service Class User)

        /// <summary>
        /// Sends a C-ECHO request.
        /// </summary>
        public void Echo()
        {
            DicomDataSet command = NewCommand(DicomOperation.C_ECHO, Keyword.AffectedSOPClassUID, UIDs.SOPClasses.Verification, null, "");
            ReturnedCommands.Clear();
            Request(command, null, UIDs.SOPClasses.Verification);
        }

        /// <summary>
        /// Sends an instance by C-STORE.
        /// </summary>
        public void SendInstances(DicomDataSet Instance)
        {
            ReturnedCommands.Clear();
            Store(Instance);
        }

        /// <summary>
        /// Sends each instance of the collection by C-STORE.
        /// </summary>
        public void SendInstances(DicomDataSetCollection Instances)
        {
            ReturnedCommands.Clear();
            foreach (DicomDataSet instance in Instances)
                Store(instance);
        }

        void Store(DicomDataSet instance)
        {
            DicomDataSet command = NewCommand(DicomOperation.C_STORE, Keyword.AffectedSOPClassUID, instance.SOPClass, Keyword.AffectedSOPInstanceUID, instance.InstanceUID);
            command.Add(Keyword.Priority, 0);
            Request(command, instance, instance.SOPClass, instance.OriginalTS);
        }

        /// <summary>
        /// Sends a C-FIND request; the matches are in ReturnedIdentifiers.
        /// </summary>
        public void Find(QueryRoot Root, DicomDataSet Request)
        {
            Query(DicomOperation.C_FIND, Root, Request, null, false);
        }

        /// <summary>
        /// Sends a C-GET request; the instances received are in ReturnedInstances.
        /// </summary>
        public void Get(QueryRoot Root, DicomDataSet Request, bool NoBulkData)
        {
            Query(DicomOperation.C_GET, Root, Request, null, NoBulkData);
        }

        /// <summary>
        /// Sends a C-MOVE request to have the peer send the matching instances to Destination.
        /// </summary>
        public void Move(QueryRoot Root, string Destination, DicomDataSet Request)
        {
            Query(DicomOperation.C_MOVE, Root, Request, Destination, false);
        }

        void Query(DicomOperation operation, QueryRoot root, DicomDataSet request, string destination, bool noBulkData)
        {
            string sopClass = DicomUid.ToUidString(DicomMediaUtilities.MapWorklistUid(DicomMediaUtilities.ResolveQueryClass(root, operation, noBulkData)));
            DicomDataSet command = NewCommand(operation, Keyword.AffectedSOPClassUID, sopClass, null, "");
            command.Add(Keyword.Priority, 0);
            if (destination != null)
                command.SetString(Keyword.MoveDestination, destination);
            ReturnedCommands.Clear();
            ReturnedIdentifiers.Clear();
            ReturnedInstances.Clear();
            Request(command, request, sopClass);
        }

        /// <summary>
        /// Sends an N-GET request; the attributes returned are in ReturnedIdentifier.
        /// </summary>
        /// <param name="Attributes">The attributes asked for (their tags are sent); empty for all.</param>
        public void NGet(string SOPClass, string SOPInstance, DicomDataSet Attributes)
        {
            DicomDataSet command = NewCommand(DicomOperation.N_GET, Keyword.RequestedSOPClassUID, SOPClass, Keyword.RequestedSOPInstanceUID, SOPInstance);
            if (Attributes != null && Attributes.Count > 0)
            {
                List<int> tags = new List<int>();
                foreach (DicomAttribute attribute in Attributes)
                    tags.Add((attribute.Group << 16) | attribute.Element);
                command.Add(Keyword.AttributeIdentifierList, tags.ToArray());
            }
            NRequest(command, null, SOPClass, SOPInstance);
        }

        /// <summary>
        /// Sends an N-CREATE request; the UID of the created instance is in LastInstanceUID.
        /// </summary>
        public void NCreate(string SOPClass, string SOPInstance, DicomDataSet Attributes)
        {
            NRequest(NewCommand(DicomOperation.N_CREATE, Keyword.AffectedSOPClassUID, SOPClass, Keyword.AffectedSOPInstanceUID, SOPInstance), Attributes, SOPClass, SOPInstance);
        }

        /// <summary>
        /// Sends an N-SET request.
        /// </summary>
        public void NSet(string SOPClass, string SOPInstance, DicomDataSet Modifications)
        {
            NRequest(NewCommand(DicomOperation.N_SET, Keyword.RequestedSOPClassUID, SOPClass, Keyword.RequestedSOPInstanceUID, SOPInstance), Modifications, SOPClass, SOPInstance);
        }

        /// <summary>
        /// Sends an N-ACTION request.
        /// </summary>
        public void NAction(string SOPClass, string SOPInstance, int ActionTypeID, DicomDataSet ActionInformation)
        {
            DicomDataSet command = NewCommand(DicomOperation.N_ACTION, Keyword.RequestedSOPClassUID, SOPClass, Keyword.RequestedSOPInstanceUID, SOPInstance);
            command.Add(Keyword.ActionTypeID, ActionTypeID);
            NRequest(command, ActionInformation, SOPClass, SOPInstance);
        }

        /// <summary>
        /// Sends an N-DELETE request.
        /// </summary>
        public void NDelete(string SOPClass, string SOPInstance)
        {
            NRequest(NewCommand(DicomOperation.N_DELETE, Keyword.RequestedSOPClassUID, SOPClass, Keyword.RequestedSOPInstanceUID, SOPInstance), null, SOPClass, SOPInstance);
        }

        void NRequest(DicomDataSet command, DicomDataSet data, string sopClass, string sopInstance)
        {
            ReturnedCommands.Clear();
            ReturnedIdentifier = new DicomDataSet(ValidationOptions.None);
            Request(command, (data != null && data.Count > 0) ? data : null, string.IsNullOrEmpty(MetaSOPClass) ? sopClass : MetaSOPClass);
            string instance = LastCommand.GetAttributeByKeyword(Keyword.AffectedSOPInstanceUID).String;
            LastInstanceUID = (instance != "") ? instance : sopInstance;
        }

        /// <summary>
        /// A request command set: command field, message ID, the SOP class (and instance) UIDs,
        /// and no data set until one is attached.
        /// </summary>
        static DicomDataSet NewCommand(DicomOperation operation, Keyword classKeyword, string sopClass, Keyword? instanceKeyword, string sopInstance)
        {
            DicomDataSet command = new DicomDataSet(ValidationOptions.None);
            command.SetString(classKeyword, sopClass);
            command.Add(Keyword.CommandField, (int)operation);
            command.Add(Keyword.MessageID, (int)AssociationBase.NextMessageId());
            command.Add(Keyword.CommandDataSetType, 0x0101);
            if (instanceKeyword.HasValue && !string.IsNullOrEmpty(sopInstance))
                command.SetString(instanceKeyword.Value, sopInstance);
            return command;
        }

        /// <summary>
        /// Sends a request on the context of its abstract syntax and reads messages until the
        /// final response: pending C-FIND identifiers go to ReturnedIdentifiers, C-STORE
        /// sub-operations of a C-GET are answered and their instances kept in ReturnedInstances,
        /// N-EVENT-REPORTs are raised and answered.
        /// </summary>
        internal void Request(DicomDataSet command, DicomDataSet data, string abstractSyntax, string transferSyntax = "")
        {
            ushort status;
            internalAssociation.SetPresentationContext(DicomUid.FromString(abstractSyntax), 0, DicomUid.FromString(transferSyntax ?? ""), null);
            Send(command, data);
            do
            {
                AssociationEvent received = internalAssociation.ReceiveData();
                if (received.EndsAssociation)
                    throw new DicomException(internalAssociation, 78, 5);
                DicomDataSet response = received.DataSetCommand;
                DicomOperation operation = received.Operation;
                if (operation == DicomOperation.C_STORE)
                {
                    ReturnedInstances.Add(response.parentDataSet);
                    DicomDataSet storeResponse = DicomServer.BuildResponse(response);
                    storeResponse.Add(Keyword.CommandDataSetType, 0x0101);
                    storeResponse.Add(Keyword.Status, 0);
                    Send(storeResponse, null);
                    status = 0xFF00;
                    continue;
                }
                if (operation == DicomOperation.N_EVENT_REPORT)
                {
                    N_Event_ReportArgs args = internalAssociation.CreateEventArgs(received, this, null);
                    DicomDataSet reportResponse = DicomServer.BuildResponse(response);
                    reportResponse.Add(Keyword.CommandDataSetType, 0x0101);
                    reportResponse.Add(Keyword.Status, args.Status);
                    Send(reportResponse, null);
                    status = 0xFF00;
                    continue;
                }
                status = response.Status;
                ReturnedCommands.Add(response);
                LastCommand = response;
                LastStatus = status;
                responseReceived?.Invoke(this, new ResponseReceivedArgs(this) { ReturnStatus = status });
                if (response.DataSetPresent)
                {
                    if (operation == DicomOperation.C_FIND_RSP)
                        ReturnedIdentifiers.Add(response.parentDataSet);
                    else
                        ReturnedIdentifier = response.parentDataSet;
                }
            }
            while (status == 0xFF00 || status == 0xFF01);
        }

        /// <summary>
        /// Sends a command set, with a data set after it when one is given.
        /// </summary>
        void Send(DicomDataSet command, DicomDataSet data)
        {
            if (data != null)
            {
                command.Add(Keyword.CommandDataSetType, 0x0000);
                command.parentDataSet = data;
            }
            internalAssociation.GetValueLength(command, ProcessPhase.Pending);
        }

        #endregion

        #region Server side (Service Class Provider)

        /// <summary>
        /// Ties an association made by a DicomServer to the server and the engine serving it.
        /// </summary>
        internal void SetParent(DicomServer parent, AssociationBase association)
        {
            server = parent;
            internalAssociation = association;
        }

        internal void SetCurrentDataSet(DicomDataSet dataSet)
        {
            currentDataSet = dataSet;
        }

        internal void SetMoveOriginatorMessageID(ushort id)
        {
            moveOriginatorMessageID = id;
        }

        /// <summary>
        /// Raises the N-EVENT-REPORT received on this association.
        /// </summary>
        internal void OnEventReport(N_Event_ReportArgs args)
        {
            N_Event_Report?.Invoke(this, args);
        }

        /// <summary>
        /// Sends one response to a request: its fixed part from the request, the status, the
        /// sub-operation counts of a C-GET or C-MOVE, extra command attributes and a data set.
        /// </summary>
        internal void SendResponse(ushort status, AssociationEvent incoming, DicomDataSet extraCommand, DicomDataSet data)
        {
            DicomDataSet response = DicomServer.BuildResponse(incoming.DataSetCommand);
            response.Add(Keyword.CommandDataSetType, 0x0101);
            response.Add(Keyword.Status, (int)status);
            QueryReceivedArgs query = RequestingQuery;
            if (query != null && (incoming.Operation == DicomOperation.C_GET || incoming.Operation == DicomOperation.C_MOVE))
            {
                if (status == 0xFF00)
                    response.Add(Keyword.NumberOfRemainingSuboperations, query.RemainingCount);
                response.Add(Keyword.NumberOfCompletedSuboperations, query.CompletedCount);
                response.Add(Keyword.NumberOfFailedSuboperations, query.FailedCount);
                response.Add(Keyword.NumberOfWarningSuboperations, query.WarningCount);
            }
            if (extraCommand != null)
                foreach (DicomAttribute attribute in extraCommand)
                    response.Add(attribute);
            if (!internalAssociation.IsReadyToSend())
            {
                incoming.ResponseFailed = true;
                return;
            }
            Send(response, (data != null && data.Count > 0) ? data : null);
        }

        /// <summary>
        /// Answers a C-FIND with a match, or serves an instance as a C-GET sub-operation (on this
        /// association) or a C-MOVE sub-operation (on the query's InstanceAssociation), counting
        /// the outcome and sending a pending response.
        /// </summary>
        internal void SendQueryResponse(AssociationEvent incoming, DicomDataSet data, int status)
        {
            DicomOperation operation = incoming.Operation;
            if (operation != DicomOperation.C_GET && operation != DicomOperation.C_MOVE)
            {
                SendResponse((ushort)status, incoming, null, data);
                return;
            }

            QueryReceivedArgs query = RequestingQuery;
            int subStatus;
            if (operation == DicomOperation.C_GET)
            {
                DicomDataSet command = NewCommand(DicomOperation.C_STORE, Keyword.AffectedSOPClassUID, data.SOPClass, Keyword.AffectedSOPInstanceUID, data.InstanceUID);
                command.Add(Keyword.Priority, 0);
                command.SetString(Keyword.MoveOriginatorApplicationEntityTitle, CallingAET);
                command.Add(Keyword.MoveOriginatorMessageID, (int)incoming.DataSetCommand.GetAttributeByKeyword(Keyword.MessageID).GetFirstUInt16());
                byte requestContext = internalAssociation.ActivePresentationContextId;
                internalAssociation.SetPresentationContext(DicomUid.FromString(data.SOPClass), 0, DicomUid.FromString(data.OriginalTS ?? ""), null);
                Send(command, data);
                subStatus = internalAssociation.ReceiveData().DataSetCommand.Status;
                internalAssociation.ActivePresentationContextId = requestContext;
            }
            else
            {
                query.InstanceAssociation.SendInstances(data);
                subStatus = query.InstanceAssociation.LastStatus;
            }

            if (query.RemainingCount > 0)
                query.RemainingCount--;
            if (subStatus == 0)
                query.CompletedCount++;
            else if (Utils.IsWarning(subStatus))
                query.WarningCount++;
            else
            {
                query.FailedCount++;
                query.RecordFailedInstance(DicomUid.FromString(data.InstanceUID));
            }
            SendResponse((ushort)status, incoming, null, null);
        }

        internal void SendQueryResponses(AssociationEvent incoming, IEnumerable<DicomDataSet> data, int status)
        {
            foreach (DicomDataSet item in data)
                SendQueryResponse(incoming, item, status);
        }

        /// <summary>
        /// Sends the final response to a request from the handler's arguments: its status, the
        /// result data set when it holds attributes (for a C-GET or C-MOVE, the failed instance list).
        /// </summary>
        internal void M_SendResponse(OperationBaseArgs args)
        {
            if (args.Incoming.ResponseFailed)
                return;
            SendResponse((ushort)args.Status, args.Incoming, null, args.ResultDataSet);
        }

        #endregion
    }
}
