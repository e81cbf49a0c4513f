/*
 * Frames and unframes DICOM upper-layer PDUs over one TCP connection: association request, accept
 * and reject, P-DATA-TF data, release and abort. Outgoing bytes are staged in a buffer laid out as
 * a 6-byte PDU header, then a 6-byte PDV header, then data. WriteBlock fills those headers in and
 * sends, and SetupOutputPositions resets the layout after every send. Incoming data is parsed by
 * ReadBlock and MoreMessage, which track the unread bytes of the current PDU and PDV in PduIn.len
 * and PdvIn.len. Transfer moves a command set and its optional data set under a per-direction
 * lock. The nested classes serialise one PDU or sub-item each, and their Transfer methods run in
 * READ, WRITE or GETLEN mode.
 */
using WelroVo.EventArguments;
using WelroVo.Internal;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace WelroVo
{
    /// <summary>
    /// Subclasses supply GetServer. Dispose sends an abort only while NeedsAbort is set.
    /// </summary>
    abstract class CAssociationSocket : CAssociationBase, IDisposable
    {
        /// <summary>
        /// Bytes reserved before the data in the outgoing buffer: 6 for the PDU header plus 6 for
        /// the PDV header. The send buffer is sized Maxbuf minus this, so with Maxbuf 16384 it
        /// holds 16372 bytes.
        /// </summary>
        const uint BufferSafetyMargin = 12;

        /// <summary>
        /// PDU type codes from the DICOM upper-layer protocol, matched against the first byte of
        /// each PDU.
        /// </summary>
        protected const byte A_ASSOC_RQ = 0x01;
        protected const byte A_ASSOC_AC = 0x02;
        protected const byte A_ASSOC_RJ = 0x03;
        protected const byte P_DATA_TF = 0x04;
        protected const byte A_REL_RQ = 0x05;
        protected const byte A_REL_RP = 0x06;
        protected const byte A_ABORT_RQ = 0x07;

        /// <summary>
        /// Shared by every instance and bumped atomically by GetMessageCounter, so message IDs are
        /// unique across associations in the process.
        /// </summary>
        protected static int MessageCounter;
        /// <summary>
        /// Backing list for TcpClients. Release removes a closing client from it while holding a
        /// lock on the list itself.
        /// </summary>
        static List<MyTcpClient> vd = new List<MyTcpClient>();

        protected static List<MyTcpClient> TcpClients
        {
            get { return vd; }
            set { vd = value; }
        }

        /// <summary>
        /// Reads and writes take separate locks, so one thread can wait for incoming data while
        /// another sends.
        /// </summary>
        readonly object ReadLock = new object();
        readonly object WriteLock = new object();

        internal bool aborted;
        internal CAppCxt appCxt;
        protected DicomAssociation association;
        internal CConnectionDetails details;
        internal DicomUserIdentity Identity;
        protected bool IsClosed = false;
        /// <summary>
        /// Set by Flush so the next PDV written carries the last-fragment bit. WriteBlock clears it
        /// after each block.
        /// </summary>
        bool isLast = false;
        /// <summary>
        /// Sets the command bit of outgoing PDVs. Transfer sets it while moving the command set,
        /// and ReadBlock copies it from each incoming PDV.
        /// </summary>
        bool isCommand = false;
        /// <summary>
        /// Largest PDU this side accepts. It sizes both socket buffers and is offered to the peer
        /// as the user-info max length.
        /// </summary>
        internal uint Maxbuf;
        protected bool NeedsAbort;
        /// <summary>
        /// Presentation context ID for the current message. SetPresCxt chooses it for sending, and
        /// ReadBlock overwrites it from each PDV received.
        /// </summary>
        internal byte PCID;
        /// <summary>
        /// PduIn.len and PdvIn.len count the bytes of the current incoming PDU and PDV that are
        /// still unread, so they act as the parser's cursor.
        /// </summary>
        protected CpduHdr PduIn;
        protected CpduHdr PduOut;
        internal byte PduType;
        protected CpdvHdr PdvIn;
        protected CpdvHdr PdvOut;
        internal DicomContextCollection presCxtList;
        protected MyTcpClient session = null;
        internal Stream ssl;

        /// <summary>
        /// Starts unconnected with presentation context 1 and the DICOM application context.
        /// Buffers are allocated at once from the global maximum PDU size.
        /// </summary>
        protected CAssociationSocket()
        {
            session = null;
            PCID = 1;
            aborted = false;
            NeedsAbort = false;
            Maxbuf = (uint)DicomGlobal.MaximumPDUSize;
            appCxt = new CAppCxt((string)WelroVo.UIDs.ApplicationContexts.DICOM30);
            presCxtList = new DicomContextCollection();
            details = new CConnectionDetails()
            {
                RemoteIP = "",
                LocalIP = "",
                LocalPort = 0,
                RemotePort = 0
            };
            PdvIn = new CpdvHdr();
            PduIn = new CpduHdr(0);
            PdvOut = new CpdvHdr();
            PduOut = new CpduHdr(0);
            AllocateAllBuffers();
        }

        /// <summary>
        /// Falls back to a Clone of the global default when the association has no behaviour of its
        /// own.
        /// </summary>
        internal override ReadBehaviours ReadBehaviour
        {
            get { return association.ReadBehaviour ?? ReadBehaviours.Clone(DicomGlobal.DefaultReadBehaviour); }
        }

        internal override WriteBehaviours WriteBehaviour
        {
            get { return association.WriteBehaviour ?? WriteBehaviours.Clone(DicomGlobal.DefaultWriteBehaviour); }
        }

        // aborts the association if an abort is still needed
        public virtual void Dispose()
        {
            // OutgoingAbort and a completed Release both clear NeedsAbort, so disposing after
            // either one sends nothing.
            if (NeedsAbort)
                OutgoingAbort(0, 0);
        }

        internal abstract DicomServer GetServer();

        internal MyTcpClient Socket()
        {
            return session;
        }

        /// <summary>
        /// Interlocked.Increment returns an int, and the cast keeps its low 16 bits. After 65535
        /// the next ID is therefore 0, then 1 again.
        /// </summary>
        internal static ushort GetMessageCounter()
        {
            return (ushort)Interlocked.Increment(ref MessageCounter);
        }

        /// <summary>
        /// All three must hold: a socket exists, no abort has happened in either direction, and no
        /// release or failed transfer has closed it.
        /// </summary>
        internal bool IsOpen
        {
            get
            {
                return (Socket() != null) && (aborted == false) && (!IsClosed);
            }
        }

        /// <summary>
        /// AE titles are exchanged as fixed 16-byte fields. When writing, the title is space-padded
        /// on the right, so "PACS" goes out followed by 12 spaces. When reading, the text starts as
        /// 16 spaces, ExchangeString fills it, and the result replaces the title.
        /// </summary>
        internal uint Exchange(Direction d, ref CConnectionDetails.AET data, DataType t)
        {
            string text = "";
            if (d != Direction.READ)
            {
                text = (string)data;
            }

            text = text.PadRight(16);

            uint ret = ExchangeString(d, ref text, 16, 32, t);
            if (d == Direction.READ)
            {
                data = (CConnectionDetails.AET)text;
            }
            return ret;
        }

        /// <summary>
        /// Reports whether the current message has more data. Bytes already buffered are checked
        /// first. Otherwise PDV headers are read until one carries data or the stream is marked
        /// last.
        /// </summary>
        internal override bool MoreMessage()
        {
            if (buffers.RemainIn(DataType.DATA) > 0)
                return true;

            while (true)
            {
                // A PDV length counts the context ID and control bytes, so 2 means an empty PDV
                // and only a length above 2 carries data.
                if (PdvIn.len > 2)
                    return true;

                if (PdvIn.last)
                    return false;

                PdvIn.Transfer(this, Direction.READ);
            }
        }

        internal override System.IO.Stream StreamCopy()
        {
            throw new System.NotImplementedException("Internal Error - StreamCopy");
        }

        /// <summary>
        /// Poll with a zero wait returns at once. With SelectRead it is also true when the peer has
        /// closed the connection.
        /// </summary>
        internal bool DataWaiting()
        {
            return Socket().Socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead);
        }

        /// <summary>
        /// Builds a small command set echoing the given message ID and writes it through Transfer,
        /// so it takes the write lock like any other message.
        /// </summary>
        internal void SendCancel(ushort messageid)
        {
            DicomDataSet msg = new DicomDataSet();
            msg.Add(Enums.Keyword.CommandField, 0xfff);
            msg.Add(Enums.Keyword.MessageIDBeingRespondedTo, messageid);
            msg.Add(Enums.Keyword.CommandDataSetType, 257);
            Transfer(msg, Direction.WRITE);
        }

        /// <summary>
        /// Splits on spaces, colons and semicolons, trims each piece and skips empty ones. For
        /// example, "1.2 ;1.3" adds "1.2" and "1.3".
        /// </summary>
        static void AddKeyToUIDList(List<string> List, UIDString UIDs)
        {
            string b;
            char[] delimiters = new char[] { ' ', ':', ';' };
            string[] sourceArray = ((string)UIDs).Split(delimiters);
            for (int i = 0; ; i++)
            {
                if (i >= sourceArray.Length)
                    break;
                b = sourceArray[i].Trim();
                if (b != "")
                {
                    List.Add(b);
                }
            }
        }

        internal static List<string> AbstractSyntaxes()
        {
            string s;
            List<string> li = new List<string>();
            // The default is the built-in SOP class list joined by spaces. The registry value can
            // replace it in the same space-separated form.
            s = DicomGlobal.GetRegString("AbstractSyntax", string.Join(" ", DicomGlobal.m_DefaultSOPClasses.ToArray()) + " ");
            AddKeyToUIDList(li, s);
            return li;
        }

        /// <summary>
        /// Sends A-RELEASE-RQ and waits for the reply type byte. A release response has its body
        /// read; any other byte is only logged. Errors are logged and swallowed, and the finally
        /// block always drops the socket from TcpClients and marks the association closed.
        /// </summary>
        internal void Release()
        {
            CAssocEndPdu releaseRq;
            byte resp;
            lock (this)
            {
                // A socket that is already closed is treated as aborted, which skips the exchange
                // but still runs the cleanup in finally.
                if (Socket().Closed())
                    aborted = true;

                try
                {
                    if (aborted == false && IsClosed == false)
                    {
                        releaseRq = new CAssocEndPdu() { type = 5 };
                        releaseRq.Transfer(this, Direction.WRITE);
                        resp = 0;
                        // Reads only the type byte. The rest of the PDU is read by
                        // releaseRq.Transfer, and only when the type is 6.
                        ExchangeByte(Direction.READ, ref resp, DataType.PDUTYPE);
                        switch (resp)
                        {
                            default:
                                CLogger.LogN(this, Direction.READ, Enums.LogLevel.WARNING, "Release responses wrong - {0:D}\n", resp);
                                break;

                            case 6:
                                releaseRq.type = resp;
                                releaseRq.Transfer(this, Direction.READ);
                                break;
                        }
                        // Cleared before closing so a later Dispose does not send an abort on a
                        // connection that was released normally.
                        NeedsAbort = false;
                        Socket().Close();
                    }
                }
                catch (DicomException e)
                {
                    CLogger.Log(this, Direction.READ, Enums.LogLevel.LOG, "Caught DO exception: " + e.Message);
                    return;
                }
                catch (Exception ex)
                {
                    CLogger.Log(this, Direction.READ, Enums.LogLevel.LOG, "Caught generic exception: " + ex.Message);
                    return;
                }
                finally
                {
                    lock (TcpClients)
                    {
                        TcpClients.Remove(Socket());
                    }
                    IsClosed = true;
                }
            }
        }
        internal static List<string> OfferedTransferSyntaxes(UIDString Abst, UIDString Trans)
        {
            return BothTransferSyntaxes(Abst, Trans, true);
        }

        internal static List<string> AcceptedTransferSyntaxes(UIDString Abst, UIDString Trans)
        {
            return BothTransferSyntaxes(Abst, Trans, false);
        }

        /// <summary>
        /// Order of precedence: an explicit Trans list, then a registry list for this abstract
        /// syntax, then the general registry list. If none of these gives a value, the group
        /// defaults for the SOP class are used, offered or accepted. A list from any of the first
        /// three is split by AddKeyToUIDList.
        /// </summary>
        internal static List<string> BothTransferSyntaxes(UIDString Abst, UIDString Trans, bool offered)
        {
            string p = "";
            Enums.SOPClassGroups g;

            List<string> li = new List<string>();

            if (Trans != "")
            {
                p = (string)Trans;
            }
            else
            {
                p = DicomGlobal.GetRegString("TransferSyntax\\" + (string)Abst, "");
                if (p == "")
                {
                    p = DicomGlobal.GetRegString("TransferSyntax\\", "");
                }
            }

            if (p != null && p != "")   // user-defined transfer syntax list
            {
                AddKeyToUIDList(li, (UIDString)p);
                return li;
            }

            g = DicomGlobal.FindGroup((string)Abst);
            if (offered)
            {
                return DicomGlobal.OfferedTransferSyntaxes(g);
            }
            else
            {
                return DicomGlobal.AcceptedTransferSyntaxes(g);
            }
        }

        /// <summary>
        /// Input holds a whole PDU. Output is smaller by BufferSafetyMargin, matching the headers
        /// that SetupOutputPositions reserves.
        /// </summary>
        void AllocateAllBuffers()
        {
            buffers.AllocateSocketIn(Maxbuf);
            buffers.AllocateSocketOut(Maxbuf - BufferSafetyMargin);
            SetupOutputPositions();
        }

        /// <summary>
        /// Layout: PDU header at 0, PDU body and first PDV header at 6, data at 12. Clearing
        /// PduOut.len starts the next PDU from scratch.
        /// </summary>
        void SetupOutputPositions()
        {
            buffers.SetPositionOut(DataType.PDUHDR, 0);
            buffers.SetPositionOut(DataType.PDUDATA, 6);
            buffers.SetPositionOut(DataType.PDV, 6);
            buffers.SetPositionOut(DataType.DATA, CAssociationSocket.BufferSafetyMargin);
            PduOut.len = 0;
        }

        /// <summary>
        /// Marks the pending PDV as last before the base flush writes it. For reads, the buffers
        /// are then reset so the next block starts clean.
        /// </summary>
        internal override void Flush(DataType t, Direction d, bool Continuation)
        {
            isLast = true;
            base.Flush(t, d, Continuation);

            if (d == Direction.READ)
            {
                // After only a PDU type byte has been read, the PDU body is still unread, so the
                // input buffer must keep its state.
                if (LastDataType != DataType.PDUTYPE)
                {
                    buffers.AllocateSocketIn(Maxbuf);

                    // Resets position and size for the first four DataType values.
                    for (int i = 0; ; i++)
                    {
                        if (i >= 4)
                            break;

                        buffers.SetPositionIn((DataType)i, 0);
                        buffers.SetSizeIn((DataType)i, 0);
                    }

                    PdvIn.len = 0;
                    // With Continuation set, the rest of the current PDU stays counted, so the
                    // next PDVs can be read from the same PDU. Without it, the next read starts a
                    // new PDU.
                    if (!Continuation)
                        PduIn.len = 0;
                }

                PdvIn.last = false;
                // A fresh PDV header ensures the next read does not see the previous PDV's last or
                // command flags.
                PdvIn = new CpdvHdr();
            }

            // Writing a whole PDU leaves the output buffer empty, so its layout is rebuilt for the
            // next message.
            if (d == Direction.WRITE && t == DataType.PDUHDR)
                SetupOutputPositions();
        }

        internal object RelevantLock(Direction d)
        {
            if (d == Direction.READ)
            {
                return ReadLock;
            }

            return WriteLock;
        }

        internal override uint Transfer(DicomDataSet msg, Direction d)
        {
            return Transfer(msg, d, false);
        }

        /// <summary>
        /// Moves the command set in Implicit VR Little Endian and then, if one is flagged present,
        /// the data set in the transfer syntax of the current presentation context. Holds only the
        /// lock for direction d. Any failure closes the session and marks it closed. Exceptions
        /// that are not DicomException are wrapped with code 50. A failure during the data set also
        /// sends an abort first.
        /// </summary>
        internal uint Transfer(DicomDataSet msg, Direction d, bool AcceptNEventreport)
        {
            object @lock = RelevantLock(d);
            lock (@lock)
            {
                uint ret = 0;

                try
                {
                    // The command set always uses this syntax, whatever was negotiated. The data
                    // set switches to the context's syntax further down.
                    SetTransferSyntax((string)WelroVo.UIDs.TransferSyntaxes.ImplicitVRLittleEndian);
                    isCommand = true;

                    if (d == Direction.WRITE)
                    {
                        // The group length is recomputed with a GETLEN pass over the command set,
                        // so a stale value from the caller is never sent.
                        msg.Remove(Enums.Keyword.CommandGroupLength);
                        msg.Add(new DicomAttribute(Enums.Keyword.CommandGroupLength, msg.TransferRaw(this, Direction.GETLEN), msg));
                    }

                    msg.TransferRaw(this, d);
                    // Closes the command stream as its own last PDV. Continuation keeps the
                    // current incoming PDU open so the data set PDVs can follow in it.
                    Flush(DataType.PDV, d, true);

                    if (msg.DataSetPresent)
                    {
                        try
                        {
                            if (d == Direction.READ)
                            {
                                msg.dataSet = new DicomDataSet(Validation.ValidationOptions.None);
                                msg.implementationUID = (string)presCxtList.userInfo.impUID.name;
                            }
                            else
                            {
                                // Adds one placeholder element with value 0 so an empty data set
                                // still produces at least one PDV.
                                if (msg.dataSet.Count == 0)
                                    msg.dataSet.Add(new DicomAttribute((Enums.Keyword)0x00080000, 0u, msg.dataSet));

                                // Unless PDVs may be combined, the command goes out in its own PDU
                                // before any data set bytes are written.
                                if (!DicomGlobal.CombinePDVs)
                                    Flush(DataType.PDUHDR, d, false);
                            }

                            isCommand = false;

                            // PCID came from SetPresCxt when sending or from the last PDV when
                            // receiving. An unknown ID cannot give a transfer syntax, so the
                            // transfer fails here.
                            if (presCxtList[PCID] == null)
                                throw new DicomException(this, 472);

                            SetTransferSyntax((string)presCxtList[PCID].transCxt.name);

                            // When an incoming command field equals 1, several command elements
                            // are read into locals and passed to the server's OnCStoreReceived
                            // before the data set is read.
                            if (d == Direction.READ
                                && msg[0x0000, 0x0100].ExistsWithValue
                                && msg[0x0000, 0x0100].Value.ToString().Equals("1"))
                            {
                                string strAffectedClass = msg[0x0000, 0x0002]?.Value?.ToString();
                                ushort CommandField = Convert.ToUInt16(msg[0x0000, 0x0100]?.Value);
                                ushort MessageID = Convert.ToUInt16(msg[0x0000, 0x0110]?.Value);
                                ushort Priority = Convert.ToUInt16(msg[0x0000, 0x0700]?.Value);
                                ushort DataSetType = Convert.ToUInt16(msg[0x0000, 0x0800]?.Value);
                                string SOPInstance = msg[0x0000, 0x1000]?.Value?.ToString();
                                string MoveOriginatorAE = msg[0x0000, 0x1030]?.Value?.ToString();
                                ushort MoveOriginatorID = Convert.ToUInt16(msg[0x0000, 0x1031]?.Value);

                                DicomServer server = GetServer();
                                if (server != null)
                                {
                                    server.OnCStoreReceived(association, strAffectedClass, CommandField, MessageID, Priority, DataSetType,
                                        SOPInstance, MoveOriginatorAE, MoveOriginatorID);
                                }
                            }

                            // Reads or writes the data set itself. For reads, its command link is
                            // then set to msg unless one already exists.
                            msg.dataSet.TransferRaw(this, d);

                            if (msg.dataSet.m_command == null && d == Direction.READ)
                                msg.dataSet.m_command = msg;

                            msg.dataSet.FinishedReceiving();
                            Flush(DataType.PDV, d, false);
                        }
                        catch (Exception ex)
                        {
                            CLogger.Log(this, Enums.LogLevel.ERROR, "Error during transfer:" + ex.Message);
                            if (ex as DicomException != null)
                            {
                                (ex as DicomException).CausedAbort = true;
                            }
                            // OutgoingAbort clears NeedsAbort, so the base Dispose right after it
                            // does not send a second abort.
                            OutgoingAbort(0, 0);
                            Dispose();
                            throw;
                        }
                    }

                    // Ends the message by sending the pending PDU for writes, or by resetting
                    // input state for reads.
                    Flush(DataType.PDUHDR, d, false);
                }
                catch (DicomException e)
                {
                    // The exception is tagged with this association before the session is closed,
                    // so callers can tell which connection failed.
                    e.Association = this;
                    try
                    {
                        session.Close();
                    }
                    catch (Exception ex1)
                    {
                        CLogger.LogException(null, ex1, "Error in Transfer");
                    }
                    IsClosed = true;
                    throw;
                }
                catch (Exception ex2)
                {
                    string extext = ex2.ToString();
                    try
                    {
                        session.Close();
                    }
                    catch (Exception ex5)
                    {
                        CLogger.LogException(null, ex5, "Error in Transfer");
                    }
                    IsClosed = true;
                    throw new DicomException(this, 50, extext, ex2);
                }

                return ret;
            }
        }

        /// <summary>
        /// Reads the body of an incoming A-ABORT and always throws, carrying the peer's source and
        /// reason.
        /// </summary>
        internal override void IncomingAbort()
        {
            aborted = true;
            CAssocAbortPdu abortRq = new CAssocAbortPdu();

            abortRq.Transfer(this, Direction.READ);
            throw new DicomException(this, 94, (int)abortRq.source, (int)abortRq.reason);
        }

        /// <summary>
        /// Best effort: failures while sending the abort or closing are ignored, and the
        /// association is marked aborted either way.
        /// </summary>
        internal override void OutgoingAbort(byte abortreason, byte abortsource)
        {
            CAssocAbortPdu abortRq;
            try
            {
                abortRq = new CAssocAbortPdu()
                {
                    reason = abortreason,
                    source = abortsource
                };
                abortRq.Transfer(this, Direction.WRITE);
                Socket().ForceClose();
            }
            catch { }
            aborted = true;
            NeedsAbort = false;
        }

        /// <summary>
        /// Decides how many bytes the next block holds, checks it against the PDU and PDV counters,
        /// and fills the input buffer with exactly that many bytes. For DATA it skips empty PDVs
        /// and takes the payload of the current one. For PDV it takes the 6-byte PDV header,
        /// reading a new PDU header first if the last PDU is used up.
        /// </summary>
        internal override void ReadBlock(DataType d, uint Len)
        {
            uint count = 0;

            buffers.SetPositionIn(d, 0);

            switch (d)
            {
                case DataType.DATA:
                    // Reads PDV headers until one carries data or is marked last.
                    while (PdvIn.len <= 2 && !PdvIn.last)
                        PdvIn.Transfer(this, Direction.READ);

                    if (PduIn.len == 0)
                        throw new DicomException(this, 444);

                    isCommand = PdvIn.command;
                    if (PCID != PdvIn.pcID)
                        CLogger.LogN(this, Direction.READ, Enums.LogLevel.DETAILED, "PCID = {0:D}", PdvIn.pcID);

                    PCID = PdvIn.pcID;
                    // The length must cover the 2 control bytes and fit in what is left of the
                    // PDU. For example, a PDU of length 1000 holding one PDV of length 996 leaves
                    // PduIn.len at 994 after the PDV header. The 994 data bytes then fit exactly,
                    // leaving 0.
                    if (PdvIn.len < 2 || PdvIn.len - 2 > PduIn.len)
                        throw new DicomException(this, 444);

                    uint diff = PdvIn.len - 2;
                    PdvIn.len = 0;
                    PduIn.len -= diff;
                    count = diff;
                    break;

                case DataType.PDV:
                    // A new PDU header is read only when the previous PDU is used up. Several PDVs
                    // can share one PDU.
                    if (PduIn.len == 0)
                        PduIn.Transfer(this, Direction.READ);

                    if (PduIn.type != P_DATA_TF)
                        throw new DicomException(this, 12, (int)PduIn.type);

                    if (PduIn.len < 6)
                        throw new DicomException(this, 444);

                    // Charges the PDV header to the PDU, so later DATA checks compare against the
                    // bytes that really remain.
                    PduIn.len -= 6;
                    count = 6;
                    break;

                case DataType.PDUHDR:
                    count = 6;
                    break;

                case DataType.PDUDATA:
                    // Non-data PDUs are read whole: the header supplies the length, and all of it
                    // is buffered for the item parsers.
                    PduIn.Transfer(this, Direction.READ);
                    count = PduIn.len;
                    break;
            }

            // The last argument to Fill is passed as true.
            buffers.Fill(Socket().Stream, count, d, true);

            Enums.LogLevel level = (d == DataType.DATA) ? Enums.LogLevel.ALLBYTESIN : Enums.LogLevel.LIMITEDBYTESIN;
            buffers.LogIn(this, level, d);
        }

        /// <summary>
        /// Completes the headers for whatever is staged and sends the PDU. DATA and PDUHDR both
        /// send the whole PDU. PDV only closes off the current PDV and leaves room for another in
        /// the same buffer. Does nothing once aborted.
        /// </summary>
        internal override void WriteBlock(DataType d)
        {
            if (aborted)
            {
                return;
            }

            uint Len = 0;
            uint RemainOut;
            switch (d)
            {
                case DataType.DATA:
                    WriteBlock(DataType.PDUHDR);
                    break;

                case DataType.PDV:
                    // An empty data region writes no PDV header, so no zero-length PDV is sent.
                    if (buffers.Lenout(DataType.DATA) > 0)
                    {
                        RemainOut = buffers.Posout(DataType.DATA);
                        PdvOut.len = buffers.Lenout(DataType.DATA) + 2;
                        PdvOut.pcID = PCID;
                        PdvOut.last = isLast;
                        PdvOut.command = isCommand;
                        PdvOut.Transfer(this, Direction.WRITE);
                        // The next PDV header starts where this PDV's data ended, and its data
                        // starts 6 bytes later. This lets several PDVs share one PDU.
                        buffers.SetPositionOut(DataType.PDV, RemainOut);
                        buffers.SetPositionOut(DataType.DATA, RemainOut + 6);
                    }
                    break;

                case DataType.PDUHDR:
                    // Staged PDU-body bytes mean a non-data PDU such as an association request,
                    // sent with the type recorded in PduType. Otherwise the pending PDV is closed,
                    // and the PDU is a P-DATA-TF spanning everything up to the next PDV position.
                    if (buffers.Lenout(DataType.PDUDATA) > 0)
                    {
                        Len = buffers.Lenout(DataType.PDUDATA) + 6;
                        PduOut.type = PduType;
                    }
                    else
                    {
                        WriteBlock(DataType.PDV);
                        Len = buffers.Posout(DataType.PDV);
                        PduOut.type = 0x04;
                    }

                    // The PDU length field excludes its own 6-byte header. For example, 1012
                    // staged bytes give a length of 1006.
                    PduOut.len = Len - 6;
                    PduOut.Transfer(this, Direction.WRITE);
                    buffers.LogOut(this, Enums.LogLevel.LIMITEDBYTESOUT, d);
                    buffers.LogOut(this, Enums.LogLevel.ALLBYTESOUT, DataType.PDUDATA);
                    buffers.Send(Socket().Stream, (int)Len);
                    // Resets the layout so the next PDU is built from offset 0.
                    SetupOutputPositions();
                    break;
            }

            // The last flag applies only to the block just written.
            isLast = false;
        }

        /// <summary>
        /// Picks a presentation context in this order: PrefID if it matches Abstract (or always
        /// when Abstract is "REPLY"), a context with PrefTS, a context with the first matching
        /// syntax from PrefTSList, then any context for Abstract. Returns 0 when nothing matches.
        /// </summary>
        internal byte GetPresCxt(UIDString Abstract, byte PrefID, UIDString PrefTS, IEnumerable<string> PrefTSList)
        {
            if (presCxtList.Contains(PrefID))
            {
                if (presCxtList[PrefID].abstCxt.Matches(Abstract))
                    return PrefID;

                // Replies reuse the caller's context ID without checking the abstract syntax.
                if (Abstract == "REPLY")
                    return PrefID;
            }

            if (PrefTS != "")
            {
                foreach (DicomContext thisContext in presCxtList)
                {
                    if (thisContext.abstCxt.Matches(Abstract))
                    {
                        if (thisContext.transCxt.name == PrefTS)
                            return thisContext.presID;
                    }
                }
            }

            // The outer loop runs over the preferred list, so its order wins over the order of the
            // contexts.
            if (PrefTSList != null)
            {
                foreach (string thisTransfer in PrefTSList)
                {
                    foreach (DicomContext thisContext in presCxtList)
                    {
                        if (thisContext.abstCxt.Matches(Abstract))
                        {
                            if (thisContext.transCxt.name == thisTransfer)
                                return thisContext.presID;
                        }
                    }
                }
            }

            foreach (DicomContext thisContext in presCxtList)
            {
                if (thisContext.abstCxt.Matches(Abstract))
                {
                    return thisContext.presID;
                }
            }

            return 0;
        }

        /// <summary>
        /// Stores the chosen ID in PCID for later writes. A zero result throws, so PCID is never
        /// left as 0 after this call succeeds.
        /// </summary>
        internal void SetPresCxt(UIDString Abstract, byte PrefID, UIDString PrefTS, IEnumerable<string> PrefTSList)
        {
            PCID = GetPresCxt(Abstract, PrefID, PrefTS, PrefTSList);
            if (PCID == 0)
                throw new DicomException(this, 15, (string)Abstract);

            CLogger.LogN(this, Direction.WRITE, Enums.LogLevel.DETAILED, "PCID = {0:D}", PCID);
        }

        /// <summary>
        /// The same args object goes to the association's handler and then to the server's. The
        /// object is returned so the caller sees any changes the handlers made. Status starts at 0.
        /// </summary>
        internal N_Event_ReportArgs HandleEventReport(ReceivedData incoming, DicomAssociation r, DicomServer s)
        {
            N_Event_ReportArgs nargs;
            int status = 0;

            nargs = new N_Event_ReportArgs(r, incoming.msg.Element(Enums.Keyword.EventTypeID).ToUshort(), incoming, status);

            if (r != null)
                r.OnEventReport(nargs);

            if (s != null)
                s.OnEventReport(nargs);

            return nargs;
        }

        internal void SetSocketOptions()
        {
            SetTimeOuts(true, true);
        }

        /// <summary>
        /// DicomGlobal.Timeout is in seconds, and timeouts are never set below 20 seconds. For
        /// example, 5 gives 20000 ms and 30 gives 30000 ms. A direction passed as false gets 0
        /// instead.
        /// </summary>
        internal void SetTimeOuts(bool recv, bool send)
        {
            int recv_t, send_t;

            recv_t = DicomGlobal.Timeout * 1000;
            if (recv_t < 20000)
                recv_t = 20000;
            send_t = recv_t;

            if (recv == false)
                recv_t = 0;

            if (send == false)
                send_t = 0;

            session.ReceiveTimeout = recv_t;
            session.SendTimeout = send_t;
        }

        /// <summary>
        /// Builds a readable reject message from the numeric fields. Reason codes are decoded only
        /// for sources 1 to 3. Any other value in any field is reported as an illegal code.
        /// </summary>
        protected internal string RejectReason(int result, int source, int reason)
        {
            string text = string.Format("Result={0:D}, Source={1:D}, Reason={2:D} ", result, source, reason);

            switch (result) { default: text += "Result = [illegal code], "; break; case 1: text += "Result = Permanent rejection, "; break; case 2: text += "Result = Transient rejection, "; break; }

            switch (source)
            {
                default:
                    text += "Source = [illegal code], ";
                    break;

                case 1:
                    text += "Source = Service-user, ";
                    switch (reason)
                    {
                        default: text += "Reason = [illegal code]"; break;
                        case 1: text += "Reason = no-reason-given"; break;
                        case 2: text += "Reason = application-context-name-not-supported"; break;
                        case 3: text += "Reason = calling-AE-title-not-recognized"; break;
                        case 4:
                        case 5:
                        case 6: text += "Reason = reserved"; break;
                        case 7: text += "Reason = called-AE-title-not-recognized"; break;
                        case 8:
                        case 9:
                        case 10: text += "Reason = reserved"; break;
                    }
                    break;

                case 2:
                    text += "Source = Service-provider (ACSE related function), ";
                    switch (reason)
                    {
                        default: text += "Reason = [illegal code]"; break;
                        case 1: text += "Reason = no-reason-given"; break;
                        case 2: text += "Reason = protocol-version-not-supported"; break;
                    }
                    break;

                case 3:
                    text += "Source = Service-provider (Presentation related function), ";
                    switch (reason)
                    {
                        default: text += "Reason = [illegal code]"; break;
                        case 0: text += "Reason = reserved"; break;
                        case 1: text += "Reason = temporary-congestion"; break;
                        case 2: text += "Reason = local-limit-exceeded"; break;
                        case 3:
                        case 4:
                        case 5:
                        case 6:
                        case 7: text += "Reason = reserved"; break;
                    }
                    break;
            }

            return text;
        }

        /// <summary>
        /// Waits for the next PDU and handles it. A release request is answered with a release
        /// response and reported as closed. A P-DATA PDU is read as a full message with its context
        /// ID. Any other type throws.
        /// </summary>
        protected ReceivedData ReceiveData()
        {
            ReceivedData ret = new ReceivedData();
            DicomDataSet msg;
            byte resp;

            resp = 0;
            msg = new DicomDataSet(Validation.ValidationOptions.None);

            // The receive timeout is off while waiting for the type byte and is restored before
            // the rest of the PDU is read.
            SetTimeOuts(false, true);
            ExchangeByte(Direction.READ, ref resp, DataType.PDUTYPE);
            SetTimeOuts(true, true);

            switch (resp)
            {
                // Reuses one PDU object: it reads the request body, then switches to type 6 and
                // writes the response.
                case 5:
                    CAssocEndPdu releaseRq = new CAssocEndPdu() { type = 5 };
                    releaseRq.Transfer(this, Direction.READ);
                    releaseRq.type = 6;
                    releaseRq.Transfer(this, Direction.WRITE);
                    ret.closed = true;
                    break;

                default:
                    throw new DicomException(this, 78, resp);

                case 4:
                    finished = false;
                    Transfer(msg, Direction.READ, true);
                    ret.msg = msg;
                    ret.PCID = PCID;
                    ret.closed = false;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Extended negotiation sub-item: a header, a 2-byte UID length, the UID, then opaque data
        /// filling the rest of the item.
        /// </summary>
        internal class CExtendedNegotiationItem
        {
            internal UIDString AbstractSyntax;
            internal byte[] data = null;

            internal uint Transfer(CAssociationSocket a, Direction d)
            {
                ushort i1 = 0, NLength = 0;
                int cursor = 0;
                uint ret;

                if (d != Direction.READ)
                {
                    NLength = (ushort)AbstractSyntax.Length;
                }

                if (d == Direction.WRITE)
                {
                    int typeCursor = 0;
                    byte[] itemType = new byte[] { 0x56 };

                    // A GETLEN pass measures the whole item, and the 4 header bytes are removed to
                    // get the length field. The type byte is written only when writing, because on
                    // READ the caller has already consumed it.
                    i1 = (UInt16)(Transfer(a, Direction.GETLEN) - 4);
                    a.Exchange(d, itemType, ref typeCursor, 1, DataType.PDUDATA, 0);
                }

                // The leading 1 counts the type byte in the returned size in every mode.
                ret = 1 + a.ExchangeReservedLE(d, 1, DataType.PDUDATA) + a.Exchange(d, ref i1, DataType.PDUDATA, 2) + a.Exchange(d, ref NLength, DataType.PDUDATA, 2) + a.ExchangeUid(d, ref AbstractSyntax, NLength, DataType.PDUDATA);

                if (d == Direction.READ)
                {
                    // The item must hold at least the 2-byte UID length and the UID itself. For
                    // example, i1 = 30 with NLength = 20 leaves 8 bytes of data.
                    if (i1 < NLength + 2)
                        throw new DicomException(a, 444);

                    data = Utils.NewByte((UInt16)(i1 - NLength - 2));
                }

                // data must be set before writing or measuring, because its Length decides how
                // many bytes are exchanged.
                return ret + a.Exchange(d, data, ref cursor, (uint)data.Length, DataType.PDUDATA, 0);
            }
        }

        /// <summary>
        /// SCP/SCU role selection sub-item: a UID and two one-byte flags.
        /// </summary>
        internal class CRoleItem
        {
            internal UIDString AbstractSyntax;
            internal bool scu, scp;

            internal uint Transfer(CAssociationSocket a, Direction d)
            {
                ushort i1 = 0, NLength = 0;
                byte val;
                byte v;

                if (d != Direction.READ)
                {
                    NLength = (ushort)AbstractSyntax.Length;
                }

                if (d == Direction.WRITE)
                {
                    // Like the other sub-items, the length field comes from a GETLEN pass minus
                    // the 4 header bytes.
                    i1 = (ushort)(Transfer(a, Direction.GETLEN) - 4);
                    int cursor = 0;
                    ushort[] itemType = new ushort[] { 0x54 };
                    a.Exchange(d, itemType, ref cursor, 1, DataType.PDUDATA, 0);
                }

                a.ExchangeReservedLE(d, 1, DataType.PDUDATA);
                a.Exchange(d, ref i1, DataType.PDUDATA, 2);
                a.Exchange(d, ref NLength, DataType.PDUDATA, 2);
                a.ExchangeUid(d, ref AbstractSyntax, NLength, DataType.PDUDATA);
                // Each flag is sent as 1 or 0. On reading, only bit 0 of each byte decides it.
                val = (byte)(scu ? 1 : 0);
                v = (byte)(scp ? 1 : 0);
                a.ExchangeByte(d, ref val, DataType.PDUDATA);
                a.ExchangeByte(d, ref v, DataType.PDUDATA);
                scu = (val & 1) > 0;
                scp = (v & 1) > 0;
                // Size is 4 header bytes plus the 2-byte UID length, the UID, and the 2 flag
                // bytes, so a 20-byte UID gives 28.
                return (uint)(NLength + 8);
            }
        }

        /// <summary>
        /// The 6-byte PDU header: a type byte, a reserved byte and a 4-byte length that excludes
        /// the header.
        /// </summary>
        internal class CpduHdr
        {
            internal uint len;
            internal byte type;

            internal CpduHdr(byte t)
            {
                type = t;
                len = 0;
            }

            /// <summary>
            /// The type goes through the PDUTYPE stream, and the reserved byte and length go
            /// through PDUHDR.
            /// </summary>
            internal uint Transfer(CAssociationBase a, Direction d)
            {
                a.ExchangeByte(d, ref type, DataType.PDUTYPE);
                a.ExchangeReservedLE(d, 1, DataType.PDUHDR);
                a.Exchange(d, ref len, DataType.PDUHDR, 4);
                return 6;
            }
        }

        /// <summary>
        /// The 4-byte header of a variable item: type, reserved byte and 2-byte length.
        /// </summary>
        internal class CShortHdr
        {
            internal ushort len;
            internal byte type;

            internal ushort Transfer(CAssociationBase a, Direction d)
            {
                // On READ the type byte has already been read by the caller to choose the item
                // class, so only the reserved byte and length follow.
                if (d == Direction.WRITE)
                {
                    a.ExchangeByte(d, ref type, DataType.PDUDATA);
                }

                a.ExchangeReservedLE(d, 1, DataType.PDUDATA);
                a.Exchange(d, ref len, DataType.PDUDATA, 2);
                return 4;
            }
        }

        /// <summary>
        /// Item holding one UID or name, with the item type given by the subclass. Shared by the
        /// application context, abstract syntax, transfer syntax, implementation UID and
        /// implementation name items.
        /// </summary>
        internal abstract class CSingleName
        {
            internal const byte A_APP_CXT = 0x10;
            internal const byte A_PRES_CXT_RQ = 0x20;
            internal const byte A_PRES_CXT_AC = 0x21;
            internal const byte A_ABST_CXT = 0x30;
            internal const byte A_TRANS_CXT = 0x40;
            internal const byte A_USER_INFO = 0x50;
            internal const byte A_MAX_LENGTH = 0x51;
            internal const byte A_IMP_UID = 0x52;
            internal const byte A_ASYNC_OP = 0x53;
            internal const byte A_SCUSCP_ROLE = 0x54;
            internal const byte A_IMP_NAME = 0x55;
            internal const byte A_EXTENDED_NEGOTIATION = 0x56;

            internal UIDString name;

            protected CSingleName(string s)
            {
                name = (UIDString)s;
            }

            protected CSingleName()
            {
            }

            internal abstract byte TYPE { get; }

            internal ushort Transfer(CAssociationBase a, Direction d)
            {
                CShortHdr hdr = new CShortHdr() { type = TYPE };

                if (d == Direction.WRITE)
                {
                    // Measures first with GETLEN so the header can carry the body length before
                    // the body is written.
                    hdr.len = (ushort)(Transfer(a, Direction.GETLEN) - 4);
                }

                hdr.Transfer(a, d);
                return (ushort)(a.ExchangeUid(d, ref name, hdr.len, DataType.PDUDATA) + 4);
            }
        }

        /// <summary>
        /// Item whose body is one 4-byte number, used for the maximum length item.
        /// </summary>
        internal abstract class CSingleLong
        {
            internal uint number;

            internal abstract byte TYPE { get; }

            internal ushort Transfer(CAssociationBase a, Direction d)
            {
                CShortHdr hdr = new CShortHdr() { type = TYPE };

                if (d == Direction.WRITE)
                {
                    hdr.len = (ushort)(Transfer(a, Direction.GETLEN) - 4);
                }

                hdr.Transfer(a, d);
                return (ushort)(a.Exchange(d, ref number, DataType.PDUDATA, 4) + 4);
            }
        }

        /// <summary>
        /// Item whose body is two 2-byte counts, used for the asynchronous operations window.
        /// </summary>
        internal abstract class CDoubleByte
        {
            internal ushort MaxNumberOpsInvoked;
            internal ushort MaxNumberOpsPerformed;

            protected abstract byte TYPE { get; }

            internal ushort Transfer(CAssociationBase a, Direction d)
            {
                CShortHdr hdr = new CShortHdr() { type = TYPE };

                if (d == Direction.WRITE)
                {
                    hdr.len = (ushort)(Transfer(a, Direction.GETLEN) - 4);
                }

                hdr.Transfer(a, d);
                // Returns 4 header bytes plus both 2-byte fields, which is 8 when the exchanges
                // report 2 bytes each.
                return (ushort)((ushort)(a.Exchange(d, ref MaxNumberOpsInvoked, DataType.PDUDATA, 2) + 4) +
                    (ushort)a.Exchange(d, ref MaxNumberOpsPerformed, DataType.PDUDATA, 2));
            }
        }

        /// <summary>
        /// Skips a user-info sub-item of unknown type by reading its header and the number of bytes
        /// it announces.
        /// </summary>
        internal class CShortUnknown
        {
            internal ushort Transfer(CAssociationBase a, Direction d)
            {
                CShortHdr hdr = new CShortHdr();
                byte[] local = null;
                int cursor;

                // The type byte was read by the caller, so this header read takes only the
                // reserved byte and length.
                hdr.Transfer(a, d);
                local = new byte[hdr.len];
                cursor = 0;
                return (ushort)(a.Exchange(d, local, ref cursor, hdr.len, DataType.PDUDATA, 1) + 4);
            }
        }

        internal class CAbstCxt : CSingleName
        {
            internal CAbstCxt(string s) : base(s) { }
            internal CAbstCxt() : base() { }

            internal override byte TYPE => 0x30;

            /// <summary>
            /// The stored name is compared with the UID after Utils.SOP2Meta has processed it, not
            /// with the UID as given.
            /// </summary>
            internal bool Matches(UIDString uid)
            {
                return name == Utils.SOP2Meta(uid);
            }
        }

        internal class CImpName : CSingleName
        {
            internal CImpName(string s) : base(s) { }
            internal CImpName() : base() { }

            internal override byte TYPE => 0x55;
        }

        internal class CImpUid : CSingleName
        {
            internal CImpUid(string s)
            {
                // The name passes through Utils.ShortenUntilValidUID before it is stored.
                name = (UIDString)Utils.ShortenUntilValidUID(s);
            }

            internal CImpUid() { }

            internal override byte TYPE => 0x52;
        }

        internal class CMaxLength : CSingleLong
        {
            internal override byte TYPE => 0x51;
        }

        internal class CAsyncOpsWindow : CDoubleByte
        {
            protected override byte TYPE => 0x53;
        }

        internal class CTransCxt : CSingleName
        {
            internal CTransCxt(string s) : base(s) { }
            internal CTransCxt() : base() { }

            internal override byte TYPE => 0x40;
        }

        internal class CAppCxt : CSingleName
        {
            internal CAppCxt(string s) : base(s) { }
            internal CAppCxt() : base() { }

            internal override byte TYPE => 0x10;
        }

        /// <summary>
        /// Holds the user-information item: max length, implementation UID and name, async window,
        /// role and extended negotiation lists, and an optional user identity.
        /// </summary>
        internal class CUserInfo
        {
            internal bool EnableExtendedNegotiation;
            internal List<CExtendedNegotiationItem> extendlist;
            internal DicomUserIdentity identity;
            internal CImpName impName;
            internal CAsyncOpsWindow asyncOpsWindow;
            internal CImpUid impUID;
            internal CMaxLength maxLength;
            internal List<CRoleItem> rolelist;

            internal CUserInfo()
            {
                maxLength = new CMaxLength();
                impUID = new CImpUid();
                impName = new CImpName();
                rolelist = new List<CRoleItem>();
                extendlist = new List<CExtendedNegotiationItem>();
                EnableExtendedNegotiation = true;
            }

            /// <summary>
            /// MemberwiseClone shares every field. Only the two lists are replaced, so adding to
            /// the clone's lists leaves the original's lists alone, while the items in them are
            /// still shared.
            /// </summary>
            internal CUserInfo Clone()
            {
                var ret = MemberwiseClone() as CUserInfo;
                ret.rolelist = new List<CRoleItem>(rolelist);
                ret.extendlist = new List<CExtendedNegotiationItem>(extendlist);
                return ret;
            }

            /// <summary>
            /// On READ, dispatches on each sub-item's type until the bytes consumed reach the
            /// header length, and skips unknown types. On WRITE, emits the max length, then
            /// whichever optional items are set. The returned size includes the 4-byte header.
            /// </summary>
            internal uint Transfer(CAssociationSocket a, Direction d)
            {
                uint NLength = 0;
                CShortHdr hdr = new CShortHdr() { type = 0x50 };
                byte type = 0;
                CRoleItem RoleItem;
                CShortUnknown UnknownItem;
                CExtendedNegotiationItem ExtendedItem;
                DicomUserIdentity ident;

                if (d == Direction.WRITE)
                {
                    hdr.len = (ushort)(Transfer(a, Direction.GETLEN) - 4);
                }

                hdr.Transfer(a, d);
                CLogger.Log(a, d, Enums.LogLevel.DETAILED, "  User information");

                if (d == Direction.READ)
                {
                    // Each sub-item returns its full size including its type byte, so the loop
                    // stops once the announced length is used up.
                    while (NLength < hdr.len)
                    {
                        type = 0;
                        a.ExchangeByte(d, ref type, DataType.PDUDATA);

                        switch ((HdrType)type)
                        {
                            case HdrType.A_MAX_LENGTH:
                                NLength += maxLength.Transfer(a, d);
                                CLogger.LogN(a, d, Enums.LogLevel.DETAILED, "    Max length= {0:D}", (int)maxLength.number);
                                break;

                            case HdrType.A_IMP_UID:
                                NLength += impUID.Transfer(a, d);
                                CLogger.Log(a, d, Enums.LogLevel.DETAILED, "    Imp UID= " + (String)impUID.name);
                                break;

                            case HdrType.A_ASYNC_OPERATIONS_WINDOW:
                                asyncOpsWindow = new CAsyncOpsWindow();
                                NLength += asyncOpsWindow.Transfer(a, d);
                                CLogger.Log(a, d, Enums.LogLevel.DETAILED, string.Format("    Async Operations Window: MaxInvoked={0}, MaxPerformed={1}", asyncOpsWindow.MaxNumberOpsInvoked, asyncOpsWindow.MaxNumberOpsPerformed));
                                break;

                            case HdrType.A_SCUSCP_ROLE:
                                RoleItem = new CRoleItem();
                                rolelist.Add(RoleItem);
                                NLength += RoleItem.Transfer(a, d);
                                CLogger.Log(a, d, Enums.LogLevel.DETAILED, "    SCU/SCP: " + (string)RoleItem.AbstractSyntax + " SCU=" + (RoleItem.scu ? "1" : "0") + " SCP=" + (RoleItem.scp ? "1" : "0"));
                                break;

                            case HdrType.A_IMP_NAME:
                                NLength += impName.Transfer(a, d);
                                CLogger.Log(a, d, Enums.LogLevel.DETAILED, "    Imp Name= " + (String)impName.name);
                                break;

                            case HdrType.A_EXTENDED_NEGOTIATION:
                                ExtendedItem = new CExtendedNegotiationItem();
                                extendlist.Add(ExtendedItem);
                                NLength += ExtendedItem.Transfer(a, d);
                                CLogger.LogBinary(a, d, Enums.LogLevel.DETAILED, "    Extended Negotiation: " + (string)ExtendedItem.AbstractSyntax + " : ", ExtendedItem.data, (uint)ExtendedItem.data.Length);
                                break;

                            case HdrType.A_USER_IDENTITY_RQ:
                            case HdrType.A_USER_IDENTITY_RP:
                                ident = new DicomUserIdentity();
                                NLength += ident.Transfer(a, d);
                                a.Identity = ident;
                                CLogger.Log(a, d, Enums.LogLevel.DETAILED, "    User Identity Present - not logged for security reason");
                                break;

                            default:
                                UnknownItem = new CShortUnknown();
                                NLength += UnknownItem.Transfer(a, d);
                                CLogger.Log(a, d, Enums.LogLevel.DETAILED, string.Format("    Unknown item type = {0:X2} - ignored", type));
                                break;
                        }
                    }
                }
                else
                {
                    // The max length item is written every time. The other items are written only
                    // when set.
                    NLength += maxLength.Transfer(a, d);
                    CLogger.LogN(a, d, Enums.LogLevel.DETAILED, "    Max length= {0:D}", (int)maxLength.number);

                    if (impUID.name != "")
                    {
                        NLength += impUID.Transfer(a, d);
                        CLogger.Log(a, d, Enums.LogLevel.DETAILED, "    Imp UID= " + (String)impUID.name);
                    }

                    // A nonzero DisableRoleSelection registry value leaves role items out even
                    // when rolelist has entries.
                    if (DicomGlobal.GetRegWord("DisableRoleSelection", 0) == 0)
                    {
                        foreach (CRoleItem thisRole in rolelist)
                        {
                            CLogger.Log(a, d, Enums.LogLevel.DETAILED, "    SCU/SCP: " + (string)thisRole.AbstractSyntax + " SCU=" + (thisRole.scu ? "1" : "0") + " SCP=" + (thisRole.scp ? "1" : "0"));
                            NLength += thisRole.Transfer(a, d);
                        }
                    }

                    if (impName.name != "")
                    {
                        NLength += impName.Transfer(a, d);
                        CLogger.Log(a, d, Enums.LogLevel.DETAILED, "    Imp Name= " + (String)impName.name);
                    }

                    if (EnableExtendedNegotiation)
                    {
                        foreach (CExtendedNegotiationItem thisItem in extendlist)
                        {
                            CLogger.LogBinary(a, d, Enums.LogLevel.DETAILED, "    Extended Negotiation: " + (string)thisItem.AbstractSyntax + " : ", thisItem.data, (uint)(thisItem.data?.Length ?? 0));
                            NLength += thisItem.Transfer(a, d);
                        }
                    }

                    // The identity comes from the association, not from this object, and is copied
                    // into the identity field before it is written.
                    if (a.Identity != null)
                    {
                        identity = a.Identity;
                        CLogger.Log(a, d, Enums.LogLevel.DETAILED, "    User Identity Present - not logged  for security reason");
                        NLength += identity.Transfer(a, d);
                    }
                }

                return NLength + 4;
            }
        }

        /// <summary>
        /// Body of A-ASSOCIATE-RQ and A-ASSOCIATE-AC, using the type stored in the type field. The
        /// body is the fixed fields and AE titles, then the application context, the presentation
        /// context items and the user information. The PDU is flushed at the end.
        /// </summary>
        internal class CAssocStartPdu
        {
            internal byte type;

            internal CAssocStartPdu(byte t)
            {
                type = t;
            }

            internal uint Transfer(CAssociationSocket a, Direction d)
            {
                uint len = 0;
                int cursor = 0;
                ushort[] t2 = { 0x100, 2 };

                // Holds the direction's lock for the whole PDU so no message can be interleaved
                // with it. Any failure sends an abort and rethrows.
                lock (a.RelevantLock(d))
                {
                    try
                    {
                        a.PduType = type;
                        len += a.Exchange(d, t2, ref cursor, 2, DataType.PDUDATA, 0);
                        len += a.ExchangeReservedLE(d, 2, DataType.PDUDATA);
                        len += a.Exchange(d, ref a.details.CalledAE, DataType.PDUDATA);
                        len += a.Exchange(d, ref a.details.CallingAE, DataType.PDUDATA);

                        // In an acceptance with tolerant_responder set, the first 16-byte field
                        // carries RespondingAE. Otherwise it is reserved bytes.
                        if (type == A_ASSOC_AC && a.tolerant_responder)
                            len += a.Exchange(d, ref a.details.RespondingAE, DataType.PDUDATA);
                        else
                            len += a.ExchangeReservedLE(d, 16, DataType.PDUDATA);
                        len += a.ExchangeReservedLE(d, 16, DataType.PDUDATA);

                        CLogger.Log(a, d, Enums.LogLevel.DETAILED, "Association " + (type == A_ASSOC_RQ ? "request" : "acceptance"));
                        CLogger.Log(a, d, Enums.LogLevel.DETAILED, "  Initiating AET=" + (string)a.details.CallingAE);
                        CLogger.Log(a, d, Enums.LogLevel.DETAILED, "  Called AET=" + (string)a.details.CalledAE);

                        // On READ the item type byte is read here because the item classes skip
                        // it. A wrong type is only logged.
                        if (d == Direction.READ)
                        {
                            byte appType = 0;
                            a.ExchangeByte(Direction.READ, ref appType, DataType.PDUDATA);
                            if (appType != CSingleName.A_APP_CXT)
                                CLogger.Log(a, d, Enums.LogLevel.WARNING, "Incorrect Type! - not app cxt: " + appType.ToString());
                        }

                        len += a.appCxt.Transfer(a, d);
                        CLogger.Log(a, d, Enums.LogLevel.DETAILED, "  Application Context=" + (String)a.appCxt.name);

                        if (d == Direction.READ)
                        {
                            byte itemType = 0;
                            a.ExchangeByte(Direction.READ, ref itemType, DataType.PDUDATA);

                            // Reads presentation context items until another item type appears.
                            // That last byte is already consumed, which is why the user info read
                            // that follows starts after its type.
                            while (itemType == CSingleName.A_PRES_CXT_RQ || itemType == CSingleName.A_PRES_CXT_AC)
                            {
                                DicomContext context = new DicomContext(itemType, AssociationMode.SCP, a.presCxtList.userInfo);
                                len += context.Transfer(a, d);

                                if (itemType == CSingleName.A_PRES_CXT_RQ)
                                {
                                    a.presCxtList.Add(context);
                                }
                                else
                                {
                                    // An acceptance item must answer a context this side proposed.
                                    // Otherwise the read fails.
                                    DicomContext existing = a.presCxtList[context.presID];
                                    if (existing == null)
                                        throw new DicomException(a, 88);

                                    // A nonzero reason means the context was rejected, so it is
                                    // removed from the list.
                                    if (context.reason != 0)
                                    {
                                        a.presCxtList.Remove(context.presID);
                                    }
                                    else
                                    {
                                        // The accepted transfer syntax must be one of those
                                        // proposed for that context. It then becomes the context's
                                        // syntax.
                                        bool foundTransfer = false;
                                        foreach (CTransCxt thisTrans in existing.transCxtList)
                                        {
                                            foundTransfer |= thisTrans.name == context.transCxt.name;
                                        }

                                        if (!foundTransfer)
                                            throw new DicomException(a, 445);

                                        existing.transCxt = context.transCxt;
                                    }
                                }

                                a.ExchangeByte(Direction.READ, ref itemType, DataType.PDUDATA);
                            }

                            if (itemType != CSingleName.A_USER_INFO)
                                CLogger.Log(a, d, Enums.LogLevel.ERROR, "Incorrect Type! - not user info\n");
                        }
                        else
                        {
                            // Contexts are written in ascending ID order, 1 to 255. Those with a
                            // nonzero reason are written and then dropped from the local list.
                            for (int q = 1; q <= 255; q++)
                            {
                                if (!a.presCxtList.Contains((byte)q))
                                    continue;

                                DicomContext thisContext = a.presCxtList[(byte)q];
                                len += thisContext.Transfer(a, d);
                                if (thisContext.reason != 0)
                                    a.presCxtList.Remove((byte)q);
                            }
                        }

                        // Always advertises this side's own buffer size as the max length.
                        if (d == Direction.WRITE)
                            a.presCxtList.userInfo.maxLength.number = a.Maxbuf;

                        len += a.presCxtList.userInfo.Transfer(a, d);

                        // The peer's limit caps outgoing PDUs. For example, a peer limit of 16384
                        // with Maxbuf 65536 gives an out buffer of 16372. A limit below 12,
                        // including 0, leaves the current buffer unchanged.
                        if (a.presCxtList.userInfo.maxLength.number >= BufferSafetyMargin && d == Direction.READ)
                        {
                            uint outSize = Math.Min(a.presCxtList.userInfo.maxLength.number, a.Maxbuf) - BufferSafetyMargin;
                            a.buffers.AllocateSocketOut(outSize);
                        }

                        // Sends the assembled PDU when writing, or resets the input state when
                        // reading.
                        a.Flush(DataType.PDUHDR, d, false);
                        return len + 6;
                    }
                    catch (Exception ex)
                    {
                        CLogger.LogException(null, ex, "Error Location 1: ");
                        a.OutgoingAbort(0, 0);
                        if (ex as DicomException != null)
                        {
                            (ex as DicomException).CausedAbort = true;
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// A-ASSOCIATE-RJ body: a reserved byte, then result, source and reason. It locks the
        /// association object rather than a direction lock.
        /// </summary>
        internal class CAssocRejectPdu
        {
            internal byte reason, result, source;

            internal uint Transfer(CAssociationSocket a, Direction d)
            {
                uint len = 0;

                lock (a)
                {
                    a.PduType = 3;
                    len += a.ExchangeReservedLE(d, 1, DataType.PDUDATA);
                    len += a.ExchangeByte(d, ref result, DataType.PDUDATA);
                    len += a.ExchangeByte(d, ref source, DataType.PDUDATA);
                    len += a.ExchangeByte(d, ref reason, DataType.PDUDATA);
                    a.Flush(DataType.PDUHDR, d, false);
                    CLogger.LogNNN(a, d, Enums.LogLevel.DETAILED, "Association Rejected - result={0:D}, source={1:D}, reason={2:D}", result, source, reason);
                }

                return len + 6;
            }
        }

        /// <summary>
        /// Body of a release request or response. The caller sets the type, and the body is 4
        /// reserved bytes.
        /// </summary>
        internal class CAssocEndPdu
        {
            internal byte type;

            internal uint Transfer(CAssociationSocket a, Direction d)
            {
                uint len = 0;
                object lck = a.RelevantLock(d);

                lock (lck)
                {
                    a.PduType = type;
                    len += a.ExchangeReservedLE(d, 4, DataType.PDUDATA);
                    a.Flush(DataType.PDUHDR, d, false);
                    CLogger.Log(a, d, Enums.LogLevel.DETAILED, "Association Closed Normally");
                }

                return len + 6;
            }
        }

        /// <summary>
        /// A-ABORT body: two reserved bytes, then source and reason.
        /// </summary>
        internal class CAssocAbortPdu
        {
            internal byte reason, source;

            internal uint Transfer(CAssociationSocket a, Direction d)
            {
                uint len = 0;
                object lck = a.RelevantLock(d);

                lock (lck)
                {
                    a.PduType = 7;
                    len += a.ExchangeReservedLE(d, 1, DataType.PDUDATA);
                    len += a.ExchangeReservedLE(d, 1, DataType.PDUDATA);
                    len += a.ExchangeByte(d, ref source, DataType.PDUDATA);
                    len += a.ExchangeByte(d, ref reason, DataType.PDUDATA);
                    a.Flush(DataType.PDUHDR, d, false);
                    CLogger.LogNN(a, d, Enums.LogLevel.DETAILED, "Association Aborted source={0:D}, reason={1:D}", source, reason);
                }

                return len + 6;
            }
        }

        /// <summary>
        /// The 6-byte PDV header: a 4-byte length that counts the following 2 bytes, the
        /// presentation context ID, and a control byte.
        /// </summary>
        internal class CpdvHdr  // presentation data value
        {
            internal bool command;
            internal bool last;
            internal uint len;
            internal byte mch;
            internal byte pcID;

            /// <summary>
            /// A pcID of 0xff marks a header with no context read yet.
            /// </summary>
            internal CpdvHdr()
            {
                command = false;
                last = false;
                len = 0;
                pcID = 0xff;
                mch = 0;
            }

            internal uint Transfer(CAssociationBase a, Direction d)
            {
                a.Exchange(d, ref len, DataType.PDV, 4);
                a.ExchangeByte(d, ref pcID, DataType.PDV);
                // Bit 1 of the control byte marks the last fragment and bit 0 marks a command, so
                // a final command fragment sends 3. After the exchange, both flags are decoded
                // again from the byte, which updates them on reads.
                mch = (byte)((last ? 2 : 0) + (command ? 1 : 0));
                a.ExchangeByte(d, ref mch, DataType.PDV);
                last = (mch & 2) > 0;
                command = (mch & 1) > 0;
                return 6;
            }
        }
    }
}
