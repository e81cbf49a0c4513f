/*
 * Implements the connection side of a DICOM network association. It splits outgoing command and
 * data sets into P-DATA PDUs and PDVs inside a segmented buffer, and parses incoming PDUs back
 * into segments. It also writes and reads association request/accept, reject, release and abort
 * PDUs, and chooses presentation contexts and transfer syntaxes. Most serialisers here are a
 * single Write method driven by a ProcessPhase: Unset decodes into the fields, Pending encodes
 * them, and within Pending an Active pass is run to obtain an item's length. The PDU and PDV
 * header objects, the Buffers segments, CurrentPduType and the command/last-fragment flags are
 * shared by the value writers, CloseSegment and ProcessBlock, so reads are serialised by one lock
 * and writes by another. Association setup fills PresentationContexts and the negotiated buffer
 * size that later data exchange depends on, and CloseAssociation or WritePadding ends the
 * association.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Internal;
using WelroVo.Validation;

/// <summary>
/// This object represents the association between two Applications
/// </summary>
internal abstract class AssociationBase : DicomStreamBase, IDisposable
{
    /// <summary>
    /// Framing bytes per data PDU that carries one PDV: the 6-byte PDU header plus the 6-byte PDV
    /// header (4-byte length, context ID, flags).
    /// </summary>
    private const uint PdvOverhead = 12u;

    /// <summary>
    /// PDU type codes carried in the first header byte. CloseSegment stamps PduTypeData on PDV
    /// traffic and CurrentPduType on everything else. ProcessBlock rejects any non-data type where
    /// a PDV is expected.
    /// </summary>
    protected const byte PduTypeAssociateRq = 1;
    protected const byte PduTypeAssociateAc = 2;
    protected const byte PduTypeAssociateRj = 3;
    protected const byte PduTypeData = 4;
    protected const byte PduTypeReleaseRq = 5;
    protected const byte PduTypeReleaseRp = 6;
    protected const byte PduTypeAbort = 7;

    /// <summary>
    /// Process-wide counter shared by every association; NextMessageId advances it atomically.
    /// </summary>
    protected static int MessageIdCounter;

    /// <summary>
    /// Connections registered as live across all associations; CloseAssociation removes its own
    /// entry while holding the list's monitor.
    /// </summary>
    private static List<SocketConnection> activeAssociations = new List<SocketConnection>();

    internal bool Aborted;
    internal ApplicationContextItem ApplicationContext;
    protected DicomAssociation AssociationInfo;
    internal AssociationParameters Parameters;
    internal DicomUserIdentity UserIdentity;
    protected bool Faulted;
    /// <summary>
    /// Set by WriteSegmentValue and cleared at the end of every CloseSegment, so it marks as a
    /// command fragment only the PDV closed during that flush.
    /// </summary>
    private bool commandFragment;
    /// <summary>
    /// Copied into the last-fragment bit of each written PDV; when reading it holds the bit of the
    /// PDV most recently consumed.
    /// </summary>
    private bool lastFragment;
    /// <summary>
    /// Largest PDU this side handles. It sizes the buffer segments and is advertised in the
    /// maximum-length sub-item when an association PDU is written.
    /// </summary>
    internal uint MaxPduLength;
    protected bool Connected;
    /// <summary>
    /// Context ID written into outgoing PDV headers and updated from each incoming PDV header;
    /// SetPresentationContext treats 0 as failure.
    /// </summary>
    internal byte ActivePresentationContextId;
    /// <summary>
    /// Header of the PDU being read. RemainingLength counts body bytes not yet pulled into a
    /// segment; when it reaches 0, the next Starting read fetches a new PDU header.
    /// </summary>
    protected PduHeader ReadState;
    /// <summary>
    /// Header of the outgoing PDU, filled in by CloseSegment only when the PDU is flushed, because
    /// its length is known only then.
    /// </summary>
    protected PduHeader WriteState;
    /// <summary>
    /// Type stamped on the next non-data PDU; each PDU writer sets it before flushing.
    /// </summary>
    internal byte CurrentPduType;
    protected PdvHeader ReadPdvHeader;
    protected PdvHeader WritePdvHeader;
    internal DicomContextCollection PresentationContexts;
    protected SocketConnection Transport;
    internal Stream NetworkStream;

    /// <summary>
    /// Separate monitors for the two directions (see GetLock), so one thread may read from the peer
    /// while another writes.
    /// </summary>
    private readonly object readLock = new object();
    private readonly object writeLock = new object();

    /// <summary>
    /// Access to the parent server object
    /// </summary>
    internal abstract DicomServer GetServer();

    protected static List<SocketConnection> GetActiveAssociations()
    {
        return activeAssociations;
    }

    protected static void SetActiveAssociations(List<SocketConnection> associations)
    {
        activeAssociations = associations;
    }

    /// <summary>
    /// Sets defaults before InitializeBuffers, which sizes the segments from MaxPduLength and so
    /// must run after that field is assigned. Context ID 1 is active until one is negotiated, and
    /// the application context starts as the ApplicationContexts.DICOM30 UID.
    /// </summary>
    protected AssociationBase()
    {
        Transport = null;
        ActivePresentationContextId = 1;
        Aborted = false;
        Connected = false;
        MaxPduLength = (uint)DicomGlobal.MaximumPDUSize;

        ApplicationContext = new ApplicationContextItem((string)WelroVo.UIDs.ApplicationContexts.DICOM30);
        PresentationContexts = new DicomContextCollection();

        Parameters = new AssociationParameters();
        Parameters.sRemoteHost = "";
        Parameters.sLocalHost = "";
        Parameters.iLocalPort = 0;
        Parameters.iRemotePort = 0;
        ReadPdvHeader = new PdvHeader();
        ReadState = new PduHeader(0);
        WritePdvHeader = new PdvHeader();
        WriteState = new PduHeader(0);

        InitializeBuffers();
    }

    /// <summary>
    /// Obtains a profile of the expected read behaviours
    /// </summary>
    internal override WelroVo.ReadBehaviours ReadBehaviours()
    {
        // Uses the association's own read behaviour when it is set, and otherwise the result of
        // cloning DicomGlobal.DefaultReadBehaviour.
        var associationReadBehaviour = AssociationInfo.ReadBehaviour;
        return (associationReadBehaviour == null) ? WelroVo.ReadBehaviours.Clone(DicomGlobal.DefaultReadBehaviour) : associationReadBehaviour;
    }

    /// <summary>
    /// Obtains a profile of the expected write behaviours
    /// </summary>
    internal override WriteBehaviours WriteOptions()
    {
        // Same fallback as ReadBehaviours, applied to the write profile.
        var associationWriteBehaviour = AssociationInfo.WriteBehaviour;
        return (associationWriteBehaviour == null) ? WriteBehaviours.Clone(DicomGlobal.DefaultWriteBehaviour) : associationWriteBehaviour;
    }

    /// <summary>
    /// Sending needs a connection with no recorded abort or fault. CloseAssociation sets Faulted,
    /// so after a normal release this returns false as well.
    /// </summary>
    internal bool IsReadyToSend()
    {
        if (GetConnection() == null) return false;
        if (Aborted) return false;
        return !Faulted;
    }

    /// <summary>
    /// Closes the object, and aborts the association if it is still connected
    /// </summary>
    public virtual void Dispose()
    {
        // Connected is cleared by WritePadding and CloseAssociation, so disposing twice, or after
        // a release, sends no second abort.
        if (Connected)
        {
            WritePadding(0, 0);
        }
    }

    internal SocketConnection GetConnection()
    {
        return Transport;
    }

    /// <summary>
    /// Atomically increments the shared counter and keeps its low 16 bits, so IDs wrap: when the
    /// counter reaches 65536 the returned ID is 0.
    /// </summary>
    internal static ushort NextMessageId()
    {
        return (ushort)Interlocked.Increment(ref MessageIdCounter);
    }

    /// <summary>
    /// Transfers one 16-byte AE title field. When writing, the title is padded with spaces to 16
    /// characters first. When reading (Unset), the 16-space text is filled from the bytes received
    /// and then stored back into the title. Returns the byte count reported by ReadStringValue.
    /// </summary>
    internal uint WriteAeTitle(ProcessPhase direction, ref AssociationParameters.AeTitleCodec title, WorkflowState state)
    {
        string titleText = "";
        if (direction != ProcessPhase.Unset)
        {
            titleText = (string)title;
        }
        titleText = titleText.PadRight(16);
        uint length = ReadStringValue(direction, ref titleText, 16u, 32, state);
        if (direction == ProcessPhase.Unset)
        {
            title = (AssociationParameters.AeTitleCodec)titleText;
        }
        return length;
    }

    /// <summary>
    /// Buffered PDV data in the Idle segment answers at once. Otherwise the loop reads further PDV
    /// headers while the current one has no payload beyond its context-ID and flag bytes (length 2
    /// or less). It returns false as soon as that header is a command PDV, so a command ends the
    /// search.
    /// </summary>
    internal override bool HasMoreData()
    {
        if (Buffers.GetRemaining(WorkflowState.Idle) > 0u)
        {
            return true;
        }
        while (ReadPdvHeader.Length <= 2u)
        {
            if (ReadPdvHeader.IsCommand)
            {
                return false;
            }
            ReadPdvHeader.Write(this, ProcessPhase.Unset);
        }
        return true;
    }

    /// <summary>
    /// Association streams are read strictly forward, so positioning is refused.
    /// </summary>
    internal override void SeekTo(long position)
    {
        throw new NotSupportedException();
    }

    internal override Stream OpenStream()
    {
        throw new NotImplementedException("Internal Error - StreamCopy");
    }

    /// <summary>
    /// Non-blocking Socket.Poll check: true when data is waiting or when the connection has been
    /// closed or reset. Callers can therefore test for a pending PDU without waiting.
    /// </summary>
    internal bool IsSocketReadable()
    {
        return GetConnection().Socket.Poll(0, SelectMode.SelectRead);
    }

    /// <summary>
    /// Builds a three-element command set answering messageID and writes it at once through
    /// GetValueLength in the Pending direction.
    /// </summary>
    internal void SendResponse(ushort messageID)
    {
        DicomDataSet ds = new DicomDataSet();
        ds.Add(Keyword.CommandField, 4095);
        ds.Add(Keyword.MessageIDBeingRespondedTo, messageID);
        ds.Add(Keyword.CommandDataSetType, 257);
        GetValueLength(ds, ProcessPhase.Pending);
    }

    /// <summary>
    /// Splits the UID string on spaces, colons and semicolons, trims each token and drops empty
    /// ones; for example "A;B  C:" yields A, B and C. Duplicates are kept.
    /// </summary>
    private static void AddTokens(List<string> list, DicomUid uids)
    {
        char[] separators = new char[] { ' ', ':', ';' };
        string[] parts = DicomUid.ToUidString(uids).Split(separators);
        for (int index = 0; index < parts.Length; index++)
        {
            string part = parts[index].Trim();
            if (part != "")
            {
                list.Add(part);
            }
        }
    }

    /// <summary>
    /// Returns the list of AbstractSyntaxes that are locally allowed.  This is the list of abstract
    /// syntaxes that a server will accept
    /// </summary>
    internal static List<string> GetAbstractSyntaxes()
    {
        // The AbstractSyntax setting overrides the built-in SOP class list. Its default is that
        // list joined with spaces, so when no setting exists every listed SOP class is returned.
        List<string> list = new List<string>();
        string regString = DicomGlobal.GetRegString("AbstractSyntax", string.Join(" ", DicomGlobal.sopClassList.ToArray()) + " ");
        AddTokens(list, DicomUid.FromString(regString));
        return list;
    }

    /// <summary>
    /// Performs an orderly release under the association's own monitor. If TryClose reports true,
    /// or the association is already aborted or faulted, no release request is sent. Otherwise a
    /// release request goes out and the type byte of the next PDU is read. A release response body
    /// is then consumed; anything else is only logged. Failures are logged, not thrown.
    /// </summary>
    internal void CloseAssociation()
    {
        lock (this)
        {
            if (GetConnection().TryClose())
            {
                Aborted = true;
            }
            try
            {
                if (Aborted || Faulted)
                {
                    return;
                }
                ReleasePdu release = new ReleasePdu { PduType = 5 };
                release.Write(this, ProcessPhase.Pending);
                byte pduType = 0;
                // Only the type byte is read here, to decide which PDU arrived.
                base.ReadByteValue(ProcessPhase.Unset, ref pduType, WorkflowState.Stopping);
                if (pduType == 6)
                {
                    release.PduType = pduType;
                    release.Write(this, ProcessPhase.Unset);
                }
                else
                {
                    DicomLogger.LogFormattedInt(this, ProcessPhase.Unset, LogLevel.WARNING, "Release responses wrong - {0:D}\n", pduType);
                }
                // Connected is cleared before the transport is closed, so a later Dispose sends no
                // abort.
                Connected = false;
                GetConnection().Close2();
            }
            catch (DicomException dicomException)
            {
                DicomLogger.LogEntry(this, ProcessPhase.Unset, LogLevel.LOG, "Caught DO exception: " + dicomException.Message);
            }
            catch (Exception exception)
            {
                DicomLogger.LogEntry(this, ProcessPhase.Unset, LogLevel.LOG, "Caught generic exception: " + exception.Message);
            }
            finally
            {
                // The finally block runs even on the early return above, so the connection is
                // always unregistered and Faulted set, which blocks any further sending. The list
                // itself is locked because every association changes it.
                lock (GetActiveAssociations())
                {
                    GetActiveAssociations().Remove(GetConnection());
                }
                Faulted = true;
            }
        }
    }

    internal static List<string> GetOfferedTransferSyntaxes(DicomUid abstractSyntax, DicomUid transferSyntax)
    {
        return GetTransferSyntaxList(abstractSyntax, transferSyntax, true);
    }

    internal static List<string> GetAcceptedTransferSyntaxes(DicomUid abstractSyntax, DicomUid transferSyntax)
    {
        return GetTransferSyntaxList(abstractSyntax, transferSyntax, false);
    }

    /// <summary>
    /// Chooses transfer syntaxes in priority order. An explicit non-empty transferSyntax comes
    /// first, then the TransferSyntax\&lt;abstract syntax UID&gt; setting, then the general
    /// TransferSyntax\ setting. Only when all of these are empty does it fall back to the SOP class
    /// group's lists, and only that fallback distinguishes offered from accepted.
    /// </summary>
    internal static List<string> GetTransferSyntaxList(DicomUid abstractSyntax, DicomUid transferSyntax, bool offered)
    {
        List<string> list = new List<string>();
        string syntaxes;
        if (!DicomUid.AreEqual(transferSyntax, ""))
        {
            syntaxes = DicomUid.ToUidString(transferSyntax);
        }
        else
        {
            syntaxes = DicomGlobal.GetRegString("TransferSyntax\\" + DicomUid.ToUidString(abstractSyntax), "");
            if (syntaxes == "")
            {
                syntaxes = DicomGlobal.GetRegString("TransferSyntax\\", "");
            }
        }
        if (syntaxes != null && syntaxes != "")
        {
            AddTokens(list, DicomUid.FromString(syntaxes));
            return list;
        }
        SOPClassGroups sopclassGroups = DicomGlobal.FindGroup(DicomUid.ToUidString(abstractSyntax));
        if (offered)
        {
            return DicomGlobal.OfferedTransferSyntaxes(sopclassGroups);
        }
        return DicomGlobal.AcceptedTransferSyntaxes(sopclassGroups);
    }

    /// <summary>
    /// Sizes the segments for a full PDU and the value buffer for the PDU minus both headers; with
    /// a 32768-byte maximum the value buffer is 32756 bytes.
    /// </summary>
    private void InitializeBuffers()
    {
        Buffers.AllocateSegments(MaxPduLength);
        Buffers.EnsureBuffer(MaxPduLength - PdvOverhead);
        ResetWriteHeader();
    }

    /// <summary>
    /// Sets the segment ends to 0, 6, 6 and 12. The 6-byte PDU header comes before offset 6, where
    /// either a non-data body (Paused) or the first 6-byte PDV header (Starting) begins. PDV value
    /// bytes (Idle) begin at 12. Clearing RemainingLength leaves no PDU under construction.
    /// </summary>
    private void ResetWriteHeader()
    {
        Buffers.SetEnd(WorkflowState.Running, 0u);
        Buffers.SetEnd(WorkflowState.Paused, 6u);
        Buffers.SetEnd(WorkflowState.Starting, 6u);
        Buffers.SetEnd(WorkflowState.Idle, 12u);
        WriteState.RemainingLength = 0u;
    }

    /// <summary>
    /// Flushes a segment in either direction. The command flag is raised before the base call so
    /// the PDV closed during it is sent as a command fragment. After a read outside the Stopping
    /// context, the read segments are reallocated and rewound and the PDV length is cleared.
    /// keepPduLength preserves ReadState.RemainingLength, so the rest of a PDU that also holds the
    /// data set is not discarded. After a whole PDU (Running) is written, the write layout is
    /// reset.
    /// </summary>
    internal override void WriteSegmentValue(WorkflowState state, ProcessPhase direction, bool keepPduLength)
    {
        commandFragment = true;
        base.WriteSegmentValue(state, direction, keepPduLength);
        if (direction == ProcessPhase.Unset)
        {
            if (CurrentContext != WorkflowState.Stopping)
            {
                Buffers.AllocateSegments(MaxPduLength);
                // Relies on enum order: every state from Idle up to Paused is a buffer segment
                // whose position and base are zeroed.
                for (WorkflowState segment = WorkflowState.Idle; segment <= WorkflowState.Paused; segment++)
                {
                    Buffers.SetPosition(segment, 0u);
                    Buffers.SetBase(segment, 0u);
                }
                ReadPdvHeader.Length = 0u;
                if (!keepPduLength)
                {
                    ReadState.RemainingLength = 0u;
                }
            }
            ReadPdvHeader.IsCommand = false;
            // A fresh header also drops the last-fragment flag and context ID of the PDV just
            // consumed.
            ReadPdvHeader = new PdvHeader();
        }
        if (direction == ProcessPhase.Pending && state == WorkflowState.Running)
        {
            ResetWriteHeader();
        }
    }

    /// <summary>
    /// Unset is the reading direction and gets readLock; every other direction, including the
    /// Active measuring pass, shares writeLock.
    /// </summary>
    internal object GetLock(ProcessPhase direction)
    {
        if (direction != ProcessPhase.Unset)
        {
            return writeLock;
        }
        return readLock;
    }

    internal override uint GetValueLength(DicomDataSet dataSet, ProcessPhase direction)
    {
        return SendDataSetCore(dataSet, direction, false);
    }

    /// <summary>
    /// Sends or receives one DIMSE message, depending on direction. The command set is always
    /// handled in implicit VR little endian and flushed as its own fragment. A data set, when
    /// present, uses the transfer syntax accepted for ActivePresentationContextId. Any failure
    /// closes the transport and sets Faulted, and non-DICOM exceptions are rethrown wrapped in a
    /// DicomException.
    /// </summary>
    internal uint SendDataSetCore(DicomDataSet command, ProcessPhase direction, bool unused)
    {
        uint result;
        lock (GetLock(direction))
        {
            uint length = 0u;
            try
            {
                SetTransferSyntax(WelroVo.UIDs.TransferSyntaxes.ImplicitVRLittleEndian);
                lastFragment = true;
                if (direction == ProcessPhase.Pending)
                {
                    // The old group length is removed first so it is not counted in the group
                    // length measured by the Active pass on the next line.
                    command.Remove(Keyword.CommandGroupLength);
                    command.Add(new DicomAttribute(Keyword.CommandGroupLength, command.WriteAttributes(this, ProcessPhase.Active), command));
                }
                command.WriteAttributes(this, direction);
                // keepPduLength is true here because the data set PDV may follow the command in
                // the same PDU.
                WriteSegmentValue(WorkflowState.Starting, direction, true);

                if (command.DataSetPresent)
                {
                    try
                    {
                        if (direction == ProcessPhase.Unset)
                        {
                            command.parentDataSet = new DicomDataSet(ValidationOptions.None);
                            command.characterSet = DicomUid.ToUidString(PresentationContexts.Syntaxes.ImplementationClassUid.Value);
                        }
                        else
                        {
                            // An empty data set gets one attribute with value 0, so the data set
                            // written is never empty.
                            if (command.parentDataSet.Count == 0)
                            {
                                command.parentDataSet.Add(new DicomAttribute((Keyword)0x00080000, 0u, command.parentDataSet));
                            }
                            // Unless CombinePDVs is set, the command is sent in its own PDU before
                            // any data set bytes are buffered.
                            if (!DicomGlobal.CombinePDVs)
                            {
                                WriteSegmentValue(WorkflowState.Running, direction, false);
                            }
                        }

                        lastFragment = false;
                        // A context ID with no entry, for example one removed as rejected during
                        // negotiation, is error 472.
                        if (PresentationContexts[ActivePresentationContextId] == null)
                        {
                            throw new DicomException(this, 472);
                        }
                        SetTransferSyntax(DicomUid.ToUidString(PresentationContexts[ActivePresentationContextId].AcceptedSyntaxItem.Value));
                        command.parentDataSet.WriteAttributes(this, direction);
                        if (command.parentDataSet.sourceDataSet == null && direction == ProcessPhase.Unset)
                        {
                            command.parentDataSet.sourceDataSet = command;
                        }
                        command.parentDataSet.WriteFiltered();
                        WriteSegmentValue(WorkflowState.Starting, direction, false);
                    }
                    catch (Exception exception)
                    {
                        // A failure inside the data set marks a DicomException as having caused
                        // the abort, sends an abort, disposes and rethrows to the outer handlers,
                        // which close the transport. Dispose sends nothing more because
                        // WritePadding has cleared Connected.
                        DicomLogger.LogMessage(this, LogLevel.ERROR, "Error during transfer:" + exception.Message);
                        if (exception is DicomException)
                        {
                            (exception as DicomException).CausedAbort = true;
                        }
                        WritePadding(0, 0);
                        Dispose();
                        throw;
                    }
                }

                // Flushes the final PDU of the message.
                WriteSegmentValue(WorkflowState.Running, direction, false);
            }
            catch (DicomException dicomException)
            {
                // The association is attached to the exception so handlers further up can find
                // which association failed.
                dicomException.Association = this;
                try
                {
                    Transport.Close2();
                }
                catch (Exception exception)
                {
                    DicomLogger.LogExceptionChain((ILogTarget)null, exception, "Error in Transfer");
                }

                Faulted = true;
                throw;
            }
            catch (Exception exception2)
            {
                string arg = exception2.ToString();
                try
                {
                    Transport.Close2();
                }
                catch (Exception exception)
                {
                    DicomLogger.LogExceptionChain((ILogTarget)null, exception, "Error in Transfer");
                }

                Faulted = true;
                // Any non-DICOM exception becomes DicomException code 50, carrying the original
                // text and the inner exception.
                throw new DicomException(this, 50, arg, exception2);
            }

            result = length;
        }

        return result;
    }

    /// <summary>
    /// Decodes the body of an abort PDU in the reading direction and records the abort. It always
    /// throws error 94 with the peer's source and reason, so it never returns normally.
    /// </summary>
    internal override void Reset()
    {
        Aborted = true;
        AbortPdu abort = new AbortPdu();
        abort.Write(this, ProcessPhase.Unset);
        throw new DicomException(this, 94, (int)abort.Source, (int)abort.Reason);
    }

    /// <summary>
    /// Sends an A-ABORT PDU and shuts down the connection
    /// </summary>
    internal override void WritePadding(byte reason, byte source)
    {
        // Errors while sending or shutting down are swallowed, so Aborted and Connected are still
        // updated when the connection is already broken. The values 0, 0 are what Dispose and the
        // error paths send.
        try
        {
            new AbortPdu { Reason = reason, Source = source }.Write(this, ProcessPhase.Pending);
            GetConnection().Shutdown();
        }
        catch
        {
            // Deliberately left empty
        }

        Aborted = true;
        Connected = false;
    }

    /// <summary>
    /// Refills one read segment from the socket, with the byte count chosen per segment. Idle takes
    /// the payload of the next PDV that has data. Starting takes a 6-byte PDV header, reading a new
    /// PDU header first when the current PDU is used up and requiring a data PDU. Running takes a
    /// 6-byte PDU header, and Paused a PDU header followed by its whole body.
    /// </summary>
    internal override void ProcessBlock(WorkflowState state, uint length)
    {
        Buffers.SetPosition(state, 0u);
        uint count = 0u;
        switch (state)
        {
            case WorkflowState.Idle:
                while (ReadPdvHeader.Length <= 2u && !ReadPdvHeader.IsCommand)
                {
                    ReadPdvHeader.Write(this, ProcessPhase.Unset);
                }
                // A PDV that claims data when the PDU has no bytes left, or more than remain, is
                // framing error 444.
                if (ReadState.RemainingLength == 0u)
                {
                    throw new DicomException(this, 444);
                }
                lastFragment = ReadPdvHeader.IsLastFragment;
                if (ActivePresentationContextId != ReadPdvHeader.PresentationContextId)
                {
                    DicomLogger.LogFormattedInt(this, ProcessPhase.Unset, LogLevel.DETAILED, "PCID = {0:D}", ReadPdvHeader.PresentationContextId);
                }
                ActivePresentationContextId = ReadPdvHeader.PresentationContextId;
                // The PDV length counts the context-ID and flag bytes, hence the minus 2. Example:
                // a data PDU of length 1006 holding one PDV of length 1002 loses 6 bytes to
                // Starting (1000 left) and 1000 here (0 left), so the next Starting read begins a
                // new PDU.
                uint dataLength = ReadPdvHeader.Length - 2u;
                if (dataLength > ReadState.RemainingLength)
                {
                    throw new DicomException(this, 444);
                }
                // Zeroing Length marks this PDV's payload as taken, which HasMoreData and the loop
                // above rely on.
                ReadPdvHeader.Length = 0u;
                ReadState.RemainingLength -= dataLength;
                count = dataLength;
                break;
            case WorkflowState.Starting:
                if (ReadState.RemainingLength == 0u)
                {
                    ReadState.Write(this, ProcessPhase.Unset);
                }
                if (ReadState.Type != PduTypeData)
                {
                    throw new DicomException(this, 12, (int)ReadState.Type);
                }
                // The remaining body must hold at least a full PDV header before it is read.
                if (ReadState.RemainingLength < 6u)
                {
                    throw new DicomException(this, 444);
                }
                ReadState.RemainingLength -= 6u;
                count = 6u;
                break;
            case WorkflowState.Running:
                count = 6u;
                break;
            case WorkflowState.Paused:
                ReadState.Write(this, ProcessPhase.Unset);
                // A non-data PDU is read whole, its body length taken from the header just read.
                count = ReadState.RemainingLength;
                break;
        }

        Buffers.FillFromStream(GetConnection().Stream, count, state, true);
        // PDV value bytes are logged only at ALLBYTESIN; headers are logged at LIMITEDBYTESIN.
        LogLevel logLevel = LogLevel.LIMITEDBYTESIN;
        if (state == WorkflowState.Idle)
        {
            logLevel = LogLevel.ALLBYTESIN;
        }
        Buffers.LogSegment(this, logLevel, state);
    }

    /// <summary>
    /// Completes an outgoing segment by writing the headers whose lengths were unknown until now.
    /// Closing Idle closes the whole PDU. Starting writes the PDV header in front of the value
    /// bytes, and Running finishes and sends the PDU. Nothing is written once the association is
    /// aborted.
    /// </summary>
    internal override void CloseSegment(WorkflowState state)
    {
        if (Aborted)
        {
            return;
        }

        switch (state)
        {
            case WorkflowState.Idle:
                CloseSegment(WorkflowState.Running);
                break;
            case WorkflowState.Starting:
                if (Buffers.GetAvailable(WorkflowState.Idle) > 0u)
                {
                    uint end = Buffers.GetEndPosition(WorkflowState.Idle);
                    // Example with 1000 value bytes starting at 12: end is 1012 and the PDV length
                    // 1002. The Starting end then moves to 1012 and the Idle end to 1018, so a
                    // further PDV header and its data can follow in the same PDU.
                    WritePdvHeader.Length = Buffers.GetAvailable(WorkflowState.Idle) + 2u;
                    WritePdvHeader.PresentationContextId = ActivePresentationContextId;
                    WritePdvHeader.IsCommand = commandFragment;
                    WritePdvHeader.IsLastFragment = lastFragment;
                    WritePdvHeader.Write(this, ProcessPhase.Pending);
                    Buffers.SetEnd(WorkflowState.Starting, end);
                    Buffers.SetEnd(WorkflowState.Idle, end + 6u);
                }
                break;
            case WorkflowState.Running:
                uint pduLength;
                // Bytes in Paused mean a non-data PDU such as a release or abort body, typed from
                // CurrentPduType. Otherwise the pending PDV is closed and the PDU is a data PDU
                // ending where the last PDV ends.
                if (Buffers.GetAvailable(WorkflowState.Paused) > 0u)
                {
                    pduLength = Buffers.GetAvailable(WorkflowState.Paused) + 6u;
                    WriteState.Type = CurrentPduType;
                }
                else
                {
                    CloseSegment(WorkflowState.Starting);
                    pduLength = Buffers.GetEndPosition(WorkflowState.Starting);
                    WriteState.Type = PduTypeData;
                }
                // The PDU length excludes its own 6-byte header. For the 1012-byte PDU above it is
                // 1006; a 4-byte release body sends 10 bytes with length 4.
                WriteState.RemainingLength = pduLength - 6u;
                WriteState.Write(this, ProcessPhase.Pending);
                Buffers.LogHeader(this, LogLevel.LIMITEDBYTESOUT, state);
                Buffers.LogHeader(this, LogLevel.ALLBYTESOUT, state == WorkflowState.Idle ? state : WorkflowState.Paused);
                Buffers.WriteBufferTo(GetConnection().Stream, (int)pduLength);
                // The layout is reset so the next PDU starts from an empty buffer.
                ResetWriteHeader();
                break;
        }

        // Cleared after every close, so later PDVs are data fragments unless WriteSegmentValue
        // raises the flag again.
        commandFragment = false;
    }

    /// <summary>
    /// Picks the presentation context for a message, in this order. First, the given contextId if
    /// it exists and its abstract syntax matches, or abstractSyntax is the literal REPLY. Next, a
    /// matching context whose accepted syntax equals transferSyntax. Next, the first entry of
    /// transferSyntaxes that some matching context accepted, so the caller's list order is the
    /// preference. Finally, any matching context. Returns 0 when nothing matches.
    /// </summary>
    internal byte NegotiatePresentationContext(DicomUid abstractSyntax, byte contextId, DicomUid transferSyntax, IEnumerable<string> transferSyntaxes)
    {
        if (PresentationContexts.Contains(contextId))
        {
            if (PresentationContexts[contextId].AbstractSyntaxItem.Matches(abstractSyntax))
            {
                return contextId;
            }
            if (DicomUid.AreEqual(abstractSyntax, "REPLY"))
            {
                return contextId;
            }
        }

        if (!DicomUid.AreEqual(transferSyntax, ""))
        {
            foreach (DicomContext context in PresentationContexts)
            {
                if (context.AbstractSyntaxItem.Matches(abstractSyntax) && DicomUid.AreEqual(context.AcceptedSyntaxItem.Value, transferSyntax))
                {
                    return context.ContextIdentifier;
                }
            }
        }

        if (transferSyntaxes != null)
        {
            foreach (string syntax in transferSyntaxes)
            {
                foreach (DicomContext context in PresentationContexts)
                {
                    if (context.AbstractSyntaxItem.Matches(abstractSyntax) && DicomUid.AreEqual(context.AcceptedSyntaxItem.Value, syntax))
                    {
                        return context.ContextIdentifier;
                    }
                }
            }
        }

        foreach (DicomContext context in PresentationContexts)
        {
            if (context.AbstractSyntaxItem.Matches(abstractSyntax))
            {
                return context.ContextIdentifier;
            }
        }

        return 0;
    }

    /// <summary>
    /// Stores the chosen context, throwing error 15 with the abstract syntax UID when none fits.
    /// </summary>
    internal void SetPresentationContext(DicomUid abstractSyntax, byte contextId, DicomUid transferSyntax, IEnumerable<string> transferSyntaxes)
    {
        ActivePresentationContextId = NegotiatePresentationContext(abstractSyntax, contextId, transferSyntax, transferSyntaxes);
        if (ActivePresentationContextId == 0)
        {
            throw new DicomException(this, 15, DicomUid.ToUidString(abstractSyntax));
        }
        DicomLogger.LogFormattedInt(this, ProcessPhase.Pending, LogLevel.DETAILED, "PCID = {0:D}", ActivePresentationContextId);
    }

    /// <summary>
    /// Wraps an incoming event report: the event type is the first 16-bit value of EventTypeID in
    /// the command set and status starts at 0. The association's handler runs before the server's,
    /// and either may be null.
    /// </summary>
    internal N_Event_ReportArgs CreateEventArgs(AssociationEvent associationEvent, DicomAssociation association, DicomServer server)
    {
        int status = 0;
        N_Event_ReportArgs nEventReportArgs = new N_Event_ReportArgs(association, associationEvent.DataSetCommand.GetAttributeByKeyword(Keyword.EventTypeID).GetFirstUInt16(), associationEvent, status);
        if (association != null)
        {
            association.OnEventReport(nEventReportArgs);
        }
        if (server != null)
        {
            server.RaiseNEventReport(nEventReportArgs);
        }
        return nEventReportArgs;
    }

    internal void StartAssociation()
    {
        ApplySocketTimeouts(true, true);
    }

    /// <summary>
    /// Converts DicomGlobal.Timeout from seconds to milliseconds with a floor of 20 seconds: a
    /// setting of 5 gives 20000, and 60 gives 60000. A direction that is not requested gets 0.
    /// </summary>
    internal void ApplySocketTimeouts(bool receive, bool send)
    {
        int receiveTimeout = DicomGlobal.Timeout * 1000;
        if (receiveTimeout < 20000)
        {
            receiveTimeout = 20000;
        }
        int sendTimeout = receiveTimeout;
        if (!receive)
        {
            receiveTimeout = 0;
        }
        if (!send)
        {
            sendTimeout = 0;
        }

        Transport.ReceiveTimeout = receiveTimeout;
        Transport.SendTimeout = sendTimeout;
    }

    /// <summary>
    /// Builds readable text from A-ASSOCIATE-RJ fields, numbers first. For example 1, 1, 3 ends
    /// with "Result = Permanent rejection, Source = Service-user, Reason =
    /// calling-AE-title-not-recognized". An unknown source adds no reason text at all.
    /// </summary>
    protected internal string DescribeRejectReason(int result, int source, int reason)
    {
        string description = string.Format("Result={0:D}, Source={1:D}, Reason={2:D} ", result, source, reason);
        if (result == 1)
        {
            description += "Result = Permanent rejection, ";
        }
        else if (result == 2)
        {
            description += "Result = Transient rejection, ";
        }
        else
        {
            description += "Result = [illegal code], ";
        }

        switch (source)
        {
            case 1:
                description += "Source = Service-user, ";
                switch (reason)
                {
                    case 1:
                        description += "Reason = no-reason-given";
                        break;
                    case 2:
                        description += "Reason = application-context-name-not-supported";
                        break;
                    case 3:
                        description += "Reason = calling-AE-title-not-recognized";
                        break;
                    case 4:
                    case 5:
                    case 6:
                        description += "Reason = reserved";
                        break;
                    case 7:
                        description += "Reason = called-AE-title-not-recognized";
                        break;
                    case 8:
                    case 9:
                    case 10:
                        description += "Reason = reserved";
                        break;
                    default:
                        description += "Reason = [illegal code]";
                        break;
                }
                break;
            case 2:
                description += "Source = Service-provider (ACSE related function), ";
                if (reason == 1)
                {
                    description += "Reason = no-reason-given";
                }
                else if (reason == 2)
                {
                    description += "Reason = protocol-version-not-supported";
                }
                else
                {
                    description += "Reason = [illegal code]";
                }
                break;
            case 3:
                description += "Source = Service-provider (Presentation related function), ";
                switch (reason)
                {
                    case 0:
                        description += "Reason = reserved";
                        break;
                    case 1:
                        description += "Reason = temporary-congestion";
                        break;
                    case 2:
                        description += "Reason = local-limit-exceeded";
                        break;
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        description += "Reason = reserved";
                        break;
                    default:
                        description += "Reason = [illegal code]";
                        break;
                }
                break;
            default:
                description += "Source = [illegal code], ";
                break;
        }

        return description;
    }

    /// <summary>
    /// Waits for the next PDU and turns it into an event. A data PDU is decoded as a whole DIMSE
    /// message tagged with its context ID. A release request is answered with a release response
    /// and ends the association. Any other type throws error 78.
    /// </summary>
    internal AssociationEvent ReceiveData()
    {
        AssociationEvent associationEvent = new AssociationEvent();
        byte pduType = 0;
        DicomDataSet dataSet = new DicomDataSet(ValidationOptions.None);
        // The receive timeout is 0 only while the first byte of the next PDU is awaited; the rest
        // of the PDU is read under the normal timeout.
        ApplySocketTimeouts(false, true);
        base.ReadByteValue(ProcessPhase.Unset, ref pduType, WorkflowState.Stopping);
        ApplySocketTimeouts(true, true);

        if (pduType == PduTypeData)
        {
            base.IsFinished = false;
            SendDataSetCore(dataSet, ProcessPhase.Unset, true);
            associationEvent.DataSetCommand = dataSet;
            associationEvent.PCID = ActivePresentationContextId;
            associationEvent.EndsAssociation = false;
        }
        else if (pduType == PduTypeReleaseRq)
        {
            // The request body is read with type 5, then the same object is re-typed 6 to send the
            // response.
            ReleasePdu release = new ReleasePdu
            {
                PduType = 5
            };
            release.Write(this, ProcessPhase.Unset);
            release.PduType = 6;
            release.Write(this, ProcessPhase.Pending);
            associationEvent.EndsAssociation = true;
        }
        else
        {
            throw new DicomException(this, 78, (int)pduType);
        }

        return associationEvent;
    }

    internal class ExtendedNegotiationItem
    {
        internal DicomUid Uid;
        internal byte[] Data;

        internal ExtendedNegotiationItem()
        {
            Data = null;
        }

        /// <summary>
        /// Encodes or decodes one extended negotiation sub-item. When writing, the length comes
        /// from a measuring pass minus the 4-byte header, and the type byte is emitted; when
        /// reading, the caller has already consumed the type byte. The body is a 2-byte UID length,
        /// the UID and the data. On reading, the data length is the item length minus the UID
        /// length minus 2: an item length of 10 with a 6-byte UID leaves 2 bytes.
        /// </summary>
        internal uint Write(AssociationBase association, ProcessPhase direction)
        {
            ushort length = 0;
            ushort uidLength = 0;
            int offset = 0;
            if (direction != ProcessPhase.Unset)
            {
                uidLength = (ushort)Uid.GetLength();
            }
            if (direction == ProcessPhase.Pending)
            {
                int typeOffset = 0;
                byte[] itemType = new byte[] { 86 };
                length = (ushort)(Write(association, ProcessPhase.Active) - 4u);
                association.TransferValue(direction, itemType, ref typeOffset, 1u, WorkflowState.Paused, 0u);
            }

            uint result = 1u + association.WriteUInt16Value(direction, (ushort)1, WorkflowState.Paused) + association.ReadStructValue<ushort>(direction, ref length, WorkflowState.Paused, 2u) + association.ReadStructValue<ushort>(direction, ref uidLength, WorkflowState.Paused, 2u) + association.ReadEncodedValue(direction, ref Uid, uidLength, WorkflowState.Paused);
            if (direction == ProcessPhase.Unset)
            {
                // A length too small for the UID and its length field would underflow the ushort
                // subtraction below, so it is rejected as 444.
                if (length < uidLength + 2)
                {
                    throw new DicomException(association, 444);
                }
                ushort dataLength = (ushort)(length - uidLength - 2);
                Data = DicomMediaUtilities.CreateByteArray(dataLength);
            }

            return result + association.TransferValue(direction, Data, ref offset, (uint)Data.Length, WorkflowState.Paused, 0u);
        }
    }

    internal class RoleSelectionItem
    {
        internal DicomUid SopClassUid;
        internal bool ScuRole;
        internal bool ScpRole;

        /// <summary>
        /// Same framing as the extended negotiation item, followed by one SCU and one SCP byte;
        /// only bit 0 of each counts on reading. The size returned is the UID length plus 8: the
        /// 4-byte header, the 2-byte UID length and the two role bytes.
        /// </summary>
        internal uint Write(AssociationBase association, ProcessPhase direction)
        {
            ushort length = 0;
            ushort uidLength = 0;
            if (direction != ProcessPhase.Unset)
            {
                uidLength = (ushort)SopClassUid.GetLength();
            }
            if (direction == ProcessPhase.Pending)
            {
                length = (ushort)(Write(association, ProcessPhase.Active) - 4u);
                int offset = 0;
                ushort[] itemType = new ushort[] { 84 };
                association.TransferValue(direction, itemType, ref offset, 1u, WorkflowState.Paused, 0u);
            }

            association.WriteUInt16Value(direction, (ushort)1, WorkflowState.Paused);
            association.ReadStructValue<ushort>(direction, ref length, WorkflowState.Paused, 2u);
            association.ReadStructValue<ushort>(direction, ref uidLength, WorkflowState.Paused, 2u);
            association.ReadEncodedValue(direction, ref SopClassUid, uidLength, WorkflowState.Paused);

            byte scu = (byte)(ScuRole ? 1 : 0);
            byte scp = (byte)(ScpRole ? 1 : 0);
            association.ReadByteValue(direction, ref scu, WorkflowState.Paused);
            association.ReadByteValue(direction, ref scp, WorkflowState.Paused);
            ScuRole = (scu & 1) > 0;
            ScpRole = (scp & 1) > 0;
            return uidLength + 8u;
        }
    }

    internal class PduHeader
    {
        internal uint RemainingLength;
        internal byte Type;

        internal PduHeader(byte type)
        {
            Type = type;
            RemainingLength = 0u;
        }

        /// <summary>
        /// Six bytes: the type, one reserved byte and the 4-byte body length. The type travels
        /// through the Stopping segment and the rest through Running.
        /// </summary>
        internal uint Write(DicomStreamBase stream, ProcessPhase direction)
        {
            stream.ReadByteValue(direction, ref Type, WorkflowState.Stopping);
            stream.WriteUInt16Value(direction, (ushort)1, WorkflowState.Running);
            stream.ReadStructValue<uint>(direction, ref RemainingLength, WorkflowState.Running, 4u);
            return 6u;
        }
    }

    internal class ItemHeader
    {
        internal ushort Length;
        internal byte ItemType;

        /// <summary>
        /// The type byte is transferred only when writing, because on reading the caller has
        /// already read it to choose the item. The returned 4 still counts it, along with the
        /// reserved byte and the 2-byte length.
        /// </summary>
        internal ushort Write(DicomStreamBase stream, ProcessPhase direction)
        {
            if (direction == ProcessPhase.Pending)
            {
                stream.ReadByteValue(direction, ref ItemType, WorkflowState.Paused);
            }
            stream.WriteUInt16Value(direction, (ushort)1, WorkflowState.Paused);
            stream.ReadStructValue<ushort>(direction, ref Length, WorkflowState.Paused, 2u);
            return 4;
        }
    }

    internal abstract class ItemBase
    {
        /// <summary>
        /// Item type codes for association PDU items; the subclasses return the same values from
        /// GetItemType.
        /// </summary>
        internal const byte ApplicationContextItemType = 16;
        internal const byte PresentationContextRqItemType = 32;
        internal const byte PresentationContextAcItemType = 33;
        internal const byte AbstractSyntaxItemType = 48;
        internal const byte TransferSyntaxItemType = 64;
        internal const byte UserInformationItemType = 80;
        internal const byte MaxLengthItemType = 81;
        internal const byte ImplementationClassUidItemType = 82;
        internal const byte RoleSelectionItemType = 84;
        internal const byte ImplementationVersionItemType = 85;
        internal const byte AsyncOperationsItemType = 86;

        internal DicomUid Value;

        internal abstract byte GetItemType();

        protected ItemBase(string value)
        {
            Value = DicomUid.FromString(value);
        }

        protected ItemBase()
        {
        }

        /// <summary>
        /// When writing, a measuring pass gives the full size and the stored length excludes the
        /// 4-byte header. When reading, the header length says how many value bytes to read into
        /// Value.
        /// </summary>
        internal ushort Write(DicomStreamBase stream, ProcessPhase direction)
        {
            ItemHeader header = new ItemHeader { ItemType = GetItemType() };
            if (direction == ProcessPhase.Pending)
            {
                header.Length = (ushort)(Write(stream, ProcessPhase.Active) - 4);
            }
            header.Write(stream, direction);
            return (ushort)(stream.ReadEncodedValue(direction, ref Value, header.Length, WorkflowState.Paused) + 4u);
        }
    }

    internal abstract class MaxLengthItemBase
    {
        internal uint MaxLength;

        internal abstract byte GetItemType();

        /// <summary>
        /// Same framing as ItemBase around a single 4-byte value, making the item 8 bytes.
        /// </summary>
        internal ushort Write(DicomStreamBase stream, ProcessPhase direction)
        {
            ItemHeader header = new ItemHeader { ItemType = GetItemType() };
            if (direction == ProcessPhase.Pending)
            {
                header.Length = (ushort)(Write(stream, ProcessPhase.Active) - 4);
            }
            header.Write(stream, direction);
            return (ushort)(stream.ReadStructValue<uint>(direction, ref MaxLength, WorkflowState.Paused, 4u) + 4u);
        }
    }

    internal class UnknownItem
    {
        /// <summary>
        /// Reads the header of an unrecognised sub-item and discards its Length bytes so parsing
        /// continues with the next one; the type byte was already taken by the caller.
        /// </summary>
        internal ushort SkipData(DicomStreamBase stream, ProcessPhase direction)
        {
            ItemHeader header = new ItemHeader();
            header.Write(stream, direction);
            byte[] skipped = new byte[header.Length];
            int offset = 0;
            return (ushort)(stream.TransferValue(direction, skipped, ref offset, header.Length, WorkflowState.Paused, 1u) + 4u);
        }
    }

    internal class AbstractSyntaxItem : ItemBase
    {
        internal AbstractSyntaxItem(string value) : base(value)
        {
        }

        internal AbstractSyntaxItem()
        {
        }

        internal override byte GetItemType()
        {
            return 48;
        }

        /// <summary>
        /// Compares the stored UID with the argument after passing the argument through
        /// DicomMediaUtilities.MapWorklistUid, so this is not plain equality on the caller's UID.
        /// </summary>
        internal bool Matches(DicomUid uid)
        {
            return DicomUid.AreEqual(Value, DicomMediaUtilities.MapWorklistUid(uid));
        }
    }

    internal class ImplementationVersionItem : ItemBase
    {
        internal ImplementationVersionItem(string value) : base(value)
        {
        }

        internal ImplementationVersionItem()
        {
        }

        internal override byte GetItemType()
        {
            return 85;
        }
    }

    internal class ImplementationClassUidItem : ItemBase
    {
        /// <summary>
        /// Passes the text through DicomMediaUtilities.TrimTrailingChar before storing it, unlike
        /// the other item constructors.
        /// </summary>
        internal ImplementationClassUidItem(string value)
        {
            Value = DicomUid.FromString(DicomMediaUtilities.TrimTrailingChar(value));
        }

        internal ImplementationClassUidItem()
        {
        }

        internal override byte GetItemType()
        {
            return 82;
        }
    }

    internal class MaxLengthItem : MaxLengthItemBase
    {
        internal override byte GetItemType()
        {
            return 81;
        }
    }

    internal class TransferSyntaxItem : ItemBase
    {
        internal TransferSyntaxItem(string value) : base(value)
        {
        }

        internal TransferSyntaxItem()
        {
        }

        internal override byte GetItemType()
        {
            return 64;
        }
    }

    internal class ApplicationContextItem : ItemBase
    {
        internal ApplicationContextItem(string value) : base(value)
        {
        }

        internal ApplicationContextItem()
        {
        }

        internal override byte GetItemType()
        {
            return 16;
        }
    }

    internal class UserInformation
    {
        internal bool IsValid;
        internal List<ExtendedNegotiationItem> ExtendedNegotiations;
        internal DicomUserIdentity Identity;
        internal ImplementationVersionItem ImplementationVersion;
        internal ImplementationClassUidItem ImplementationClassUid;
        internal MaxLengthItem MaxLength;
        internal List<RoleSelectionItem> RoleSelections;

        internal UserInformation()
        {
            MaxLength = new MaxLengthItem();
            ImplementationClassUid = new ImplementationClassUidItem();
            ImplementationVersion = new ImplementationVersionItem();
            RoleSelections = new List<RoleSelectionItem>();
            ExtendedNegotiations = new List<ExtendedNegotiationItem>();
            IsValid = true;
        }

        /// <summary>
        /// The copy is shallow but gets fresh lists, so adding or removing role selections or
        /// negotiations on the clone leaves the original's lists unchanged. The list items,
        /// MaxLength and the implementation items stay shared.
        /// </summary>
        internal UserInformation Clone()
        {
            UserInformation clone = MemberwiseClone() as UserInformation;
            clone.RoleSelections = new List<RoleSelectionItem>(RoleSelections);
            clone.ExtendedNegotiations = new List<ExtendedNegotiationItem>(ExtendedNegotiations);
            return clone;
        }

        /// <summary>
        /// Reading loops over sub-items until the bytes consumed reach the header length,
        /// dispatching on each type byte and skipping unknown types. Writing emits the sub-items in
        /// a fixed order and leaves out empty or disabled ones. The returned size adds the 4-byte
        /// item header.
        /// </summary>
        internal uint Write(AssociationBase association, ProcessPhase direction)
        {
            uint length = 0u;
            ItemHeader header = new ItemHeader
            {
                ItemType = 80
            };
            if (direction == ProcessPhase.Pending)
            {
                header.Length = (ushort)(Write(association, ProcessPhase.Active) - 4u);
            }
            header.Write(association, direction);
            DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "  User information");

            if (direction == ProcessPhase.Unset)
            {
                while (length < header.Length)
                {
                    byte itemType = 0;
                    association.ReadByteValue(direction, ref itemType, WorkflowState.Paused);
                    switch ((ResponseCode)itemType)
                    {
                        case ResponseCode.Code81:
                            length += MaxLength.Write(association, direction);
                            DicomLogger.LogFormattedInt(association, direction, LogLevel.DETAILED, "    Max length= {0:D}", (int)MaxLength.MaxLength);
                            break;
                        case ResponseCode.Code82:
                            length += ImplementationClassUid.Write(association, direction);
                            DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "    Imp UID= " + DicomUid.ToUidString(ImplementationClassUid.Value));
                            break;
                        case ResponseCode.Code84:
                            // Each role selection and extended negotiation received is appended,
                            // so repeated sub-items for one SOP class are all kept.
                            RoleSelectionItem role = new RoleSelectionItem();
                            RoleSelections.Add(role);
                            length += role.Write(association, direction);
                            DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "    SCU/SCP: " + DicomUid.ToUidString(role.SopClassUid) + " SCU=" + (role.ScuRole ? "1" : "0") + " SCP=" + (role.ScpRole ? "1" : "0"));
                            break;
                        case ResponseCode.Code85:
                            length += ImplementationVersion.Write(association, direction);
                            DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "    Imp Name= " + DicomUid.ToUidString(ImplementationVersion.Value));
                            break;
                        case ResponseCode.Code86:
                            ExtendedNegotiationItem negotiation = new ExtendedNegotiationItem();
                            ExtendedNegotiations.Add(negotiation);
                            length += negotiation.Write(association, direction);
                            DicomLogger.LogBytes(association, direction, LogLevel.DETAILED, "    Extended Negotiation: " + DicomUid.ToUidString(negotiation.Uid) + " : ", negotiation.Data, (uint)negotiation.Data.Length);
                            break;
                        case ResponseCode.Code88:
                        case ResponseCode.Code89:
                            // Both identity codes decode into a new identity stored on the
                            // association, not on this object.
                            DicomUserIdentity dicomUserIdentity = new DicomUserIdentity();
                            length += dicomUserIdentity.WriteUserIdentity(association, direction);
                            association.UserIdentity = dicomUserIdentity;
                            DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "    User Identity Present - not logged ");
                            break;
                        default:
                            UnknownItem unknown = new UnknownItem();
                            length += unknown.SkipData(association, direction);
                            DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, string.Format("    Unknown item type = {0:X2} - ignored", itemType));
                            break;
                    }
                }
                return length + 4u;
            }

            length += MaxLength.Write(association, direction);
            DicomLogger.LogFormattedInt(association, direction, LogLevel.DETAILED, "    Max length= {0:D}", (int)MaxLength.MaxLength);

            if (!DicomUid.AreEqual(ImplementationClassUid.Value, ""))
            {
                length += ImplementationClassUid.Write(association, direction);
                DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "    Imp UID= " + DicomUid.ToUidString(ImplementationClassUid.Value));
            }

            // A non-zero DisableRoleSelection setting suppresses every role selection sub-item.
            if (DicomGlobal.GetRegWord("DisableRoleSelection", 0) == 0)
            {
                foreach (RoleSelectionItem role in RoleSelections)
                {
                    DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "    SCU/SCP: " + DicomUid.ToUidString(role.SopClassUid) + " SCU=" + (role.ScuRole ? "1" : "0") + " SCP=" + (role.ScpRole ? "1" : "0"));
                    length += role.Write(association, direction);
                }
            }

            if (!DicomUid.AreEqual(ImplementationVersion.Value, ""))
            {
                length += ImplementationVersion.Write(association, direction);
                DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "    Imp Name= " + DicomUid.ToUidString(ImplementationVersion.Value));
            }

            // IsValid gates only the extended negotiation sub-items.
            if (IsValid)
            {
                foreach (ExtendedNegotiationItem negotiation in ExtendedNegotiations)
                {
                    DicomLogger.LogBytes(association, direction, LogLevel.DETAILED, "    Extended Negotiation: " + DicomUid.ToUidString(negotiation.Uid) + " : ", negotiation.Data, (uint)((negotiation.Data != null) ? negotiation.Data.Length : 0));
                    length += negotiation.Write(association, direction);
                }
            }

            if (association.UserIdentity != null)
            {
                // The identity sent comes from the association and is assigned to Identity here.
                Identity = association.UserIdentity;
                DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "    User Identity Present - not logged ");
                length += Identity.WriteUserIdentity(association, direction);
            }

            return length + 4u;
        }
    }

    internal class AssociationPdu
    {
        internal byte PduType;

        internal AssociationPdu(byte pduType)
        {
            PduType = pduType;
        }

        /// <summary>
        /// Encodes or decodes an associate request or accept body under the directional lock. Fixed
        /// fields come first: header values, reserved bytes, the called then the calling AE title,
        /// and 32 bytes handled as two 16-byte halves. The application context, the presentation
        /// context items and user information follow. WriteSegmentValue then flushes the PDU,
        /// writing its header. Any failure aborts the association and rethrows.
        /// </summary>
        internal uint Write(AssociationBase association, ProcessPhase direction)
        {
            uint result;
            lock (association.GetLock(direction))
            {
                try
                {
                    // Set first so CloseSegment stamps the right type on the flushed PDU.
                    association.CurrentPduType = PduType;
                    uint length = 0u;
                    int offset = 0;
                    ushort[] header = new ushort[]
                    {
                        256,
                        2
                    };
                    length += association.TransferValue(direction, header, ref offset, 2u, WorkflowState.Paused, 0u);
                    length += association.WriteUInt16Value(direction, (ushort)2, WorkflowState.Paused);
                    length += association.WriteAeTitle(direction, ref association.Parameters.applicationEntityTitle, WorkflowState.Paused);
                    length += association.WriteAeTitle(direction, ref association.Parameters.callingApplicationEntityTitle, WorkflowState.Paused);
                    // Only an accept PDU with IgnoreTrailingBytes carries a responding AE title in
                    // the first 16 of the 32 trailing bytes; otherwise both halves are reserved
                    // bytes.
                    if (PduType == 2 && association.IgnoreTrailingBytes)
                    {
                        length += association.WriteAeTitle(direction, ref association.Parameters.respondingApplicationEntityTitle, WorkflowState.Paused);
                    }
                    else
                    {
                        length += association.WriteUInt16Value(direction, (ushort)16, WorkflowState.Paused);
                    }
                    length += association.WriteUInt16Value(direction, (ushort)16, WorkflowState.Paused);

                    DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "Association " + (PduType == 1 ? "request" : "acceptance"));
                    DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "  Initiating AET=" + (string)association.Parameters.callingApplicationEntityTitle);
                    DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "  Called AET=" + (string)association.Parameters.applicationEntityTitle);

                    // On reading, the application context's type byte is taken here because
                    // ItemHeader does not read it; a wrong type is only logged.
                    if (direction == ProcessPhase.Unset)
                    {
                        byte contextType = 0;
                        association.ReadByteValue(ProcessPhase.Unset, ref contextType, WorkflowState.Paused);
                        if (contextType != 16)
                        {
                            DicomLogger.LogEntry(association, direction, LogLevel.WARNING, "Incorrect Type! - not app cxt: " + contextType.ToString());
                        }
                    }

                    length += association.ApplicationContext.Write(association, direction);
                    DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "  Application Context=" + DicomUid.ToUidString(association.ApplicationContext.Value));

                    if (direction == ProcessPhase.Unset)
                    {
                        byte itemType = 0;
                        association.ReadByteValue(ProcessPhase.Unset, ref itemType, WorkflowState.Paused);
                        // Types 32 and 33 are request and accept presentation context items. The
                        // loop ends at the first other type byte, which should be user information
                        // (80); that byte is already consumed when UserInformation reads its body.
                        while (itemType == 32 || itemType == 33)
                        {
                            DicomContext context = new DicomContext(itemType, BufferMode.Medium, association.PresentationContexts.Syntaxes);
                            length += context.Serialize(association, direction);
                            if (itemType == 32)
                            {
                                association.PresentationContexts.Add(context);
                            }
                            else
                            {
                                // An accepted context must answer an offered ID, else error 88. A
                                // rejected one is dropped, and an accepted transfer syntax must be
                                // one that was offered, else error 445.
                                DicomContext offered = association.PresentationContexts[context.ContextIdentifier];
                                if (offered == null)
                                {
                                    throw new DicomException(association, 88);
                                }
                                if (context.RejectReason != 0)
                                {
                                    association.PresentationContexts.Remove(context.ContextIdentifier);
                                }
                                else
                                {
                                    bool found = false;
                                    foreach (TransferSyntaxItem syntax in offered.OfferedSyntaxItems)
                                    {
                                        found |= DicomUid.AreEqual(syntax.Value, context.AcceptedSyntaxItem.Value);
                                    }
                                    if (!found)
                                    {
                                        throw new DicomException(association, 445);
                                    }
                                    offered.AcceptedSyntaxItem = context.AcceptedSyntaxItem;
                                }
                            }
                            association.ReadByteValue(ProcessPhase.Unset, ref itemType, WorkflowState.Paused);
                        }
                        if (itemType != 80)
                        {
                            DicomLogger.LogEntry(association, direction, LogLevel.ERROR, "Incorrect Type! - not user info\n");
                        }
                    }
                    else
                    {
                        // Writes contexts in ascending ID order. Rejected contexts are still
                        // written, so the peer sees the rejection, and are then removed locally.
                        for (int id = 1; id <= 255; id++)
                        {
                            if (association.PresentationContexts.Contains((byte)id))
                            {
                                DicomContext context = association.PresentationContexts[(byte)id];
                                length += context.Serialize(association, direction);
                                if (context.RejectReason != 0)
                                {
                                    association.PresentationContexts.Remove((byte)id);
                                }
                            }
                        }
                    }

                    if (direction == ProcessPhase.Pending)
                    {
                        association.PresentationContexts.Syntaxes.MaxLength.MaxLength = association.MaxPduLength;
                    }
                    length += association.PresentationContexts.Syntaxes.Write(association, direction);
                    // On reading, the value buffer is sized to the smaller of the peer's and the
                    // own maximum, minus 12; a peer value below 12, such as 0, leaves it
                    // unchanged. Example: peer 16384 and own 32768 give 16372.
                    if (association.PresentationContexts.Syntaxes.MaxLength.MaxLength >= PdvOverhead && direction == ProcessPhase.Unset)
                    {
                        uint size = Math.Min(association.PresentationContexts.Syntaxes.MaxLength.MaxLength, association.MaxPduLength) - 12u;
                        association.Buffers.EnsureBuffer(size);
                    }

                    association.WriteSegmentValue(WorkflowState.Running, direction, false);
                    // The returned size adds the 6-byte PDU header.
                    result = length + 6u;
                }
                catch (Exception exception)
                {
                    DicomLogger.LogExceptionChain((ILogTarget)null, exception, "Error Location 1: ");
                    association.WritePadding(0, 0);
                    if (exception is DicomException)
                    {
                        (exception as DicomException).CausedAbort = true;
                    }
                    throw;
                }
            }

            return result;
        }
    }

    internal class AssociationRejectPdu
    {
        internal byte Reason;
        internal byte Result;
        internal byte Source;

        /// <summary>
        /// Reject body: one reserved byte, then result, source and reason. It locks the association
        /// object itself rather than a directional lock.
        /// </summary>
        internal uint Write(AssociationBase association, ProcessPhase direction)
        {
            uint result;
            lock (association)
            {
                association.CurrentPduType = 3;
                uint length = 0u + association.WriteUInt16Value(direction, (ushort)1, WorkflowState.Paused) + association.ReadByteValue(direction, ref Result, WorkflowState.Paused) + association.ReadByteValue(direction, ref Source, WorkflowState.Paused) + association.ReadByteValue(direction, ref Reason, WorkflowState.Paused);
                association.WriteSegmentValue(WorkflowState.Running, direction, false);
                DicomLogger.LogFormattedThreeInts(association, direction, LogLevel.DETAILED, "Association Rejected - result={0:D}, source={1:D}, reason={2:D}", Result, Source, Reason);
                result = length + 6u;
            }

            return result;
        }
    }

    internal class ReleasePdu
    {
        internal byte PduType;

        /// <summary>
        /// Release request and response share one body of 4 reserved bytes; PduType selects which
        /// one is written, and callers set 5 or 6.
        /// </summary>
        internal uint Write(AssociationBase association, ProcessPhase direction)
        {
            uint result;
            lock (association.GetLock(direction))
            {
                association.CurrentPduType = PduType;
                uint length = 0u + association.WriteUInt16Value(direction, (ushort)4, WorkflowState.Paused);
                association.WriteSegmentValue(WorkflowState.Running, direction, false);
                DicomLogger.LogEntry(association, direction, LogLevel.DETAILED, "Association Closed Normally");
                result = length + 6u;
            }

            return result;
        }
    }

    internal class AbortPdu
    {
        internal byte Reason;

        internal byte Source;

        /// <summary>
        /// Two reserved bytes, then source and reason; the type is always 7.
        /// </summary>
        internal uint Write(AssociationBase association, ProcessPhase direction)
        {
            uint result;
            lock (association.GetLock(direction))
            {
                association.CurrentPduType = 7;
                uint length = 0u + association.WriteUInt16Value(direction, (ushort)1, WorkflowState.Paused) + association.WriteUInt16Value(direction, (ushort)1, WorkflowState.Paused) + association.ReadByteValue(direction, ref Source, WorkflowState.Paused) + association.ReadByteValue(direction, ref Reason, WorkflowState.Paused);
                association.WriteSegmentValue(WorkflowState.Running, direction, false);
                DicomLogger.LogFormattedTwoInts(association, direction, LogLevel.DETAILED, "Association Aborted source={0:D}, reason={1:D}", Source, Reason);
                result = length + 6u;
            }

            return result;
        }
    }

    internal class PdvHeader
    {
        internal bool IsLastFragment;

        internal bool IsCommand;

        internal uint Length;

        internal byte Flags;

        internal byte PresentationContextId;

        internal PdvHeader()
        {
            IsLastFragment = false;
            IsCommand = false;
            Length = 0u;
            PresentationContextId = 255;
            Flags = 0;
        }

        /// <summary>
        /// Six bytes: a 4-byte length that counts the next two bytes, the context ID and the flags.
        /// The flag byte is built from the booleans before the transfer and the booleans are
        /// rebuilt after it, so one path serves writing and reading. Bit 1 means command and bit 0
        /// last fragment, so 3 is a final command fragment and 0 a non-final data fragment.
        /// </summary>
        internal uint Write(DicomStreamBase stream, ProcessPhase direction)
        {
            stream.ReadStructValue<uint>(direction, ref Length, WorkflowState.Starting, 4u);
            stream.ReadByteValue(direction, ref PresentationContextId, WorkflowState.Starting);
            Flags = (byte)((IsCommand ? 2 : 0) + (IsLastFragment ? 1 : 0));
            stream.ReadByteValue(direction, ref Flags, WorkflowState.Starting);
            IsCommand = (Flags & 2) > 0;
            IsLastFragment = (Flags & 1) > 0;
            return 6u;
        }
    }
}
