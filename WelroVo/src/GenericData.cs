/*
 * Runs both ends of a socket-based association. An IncomingAssociation adds itself to its server's
 * association list when it is built, then runs ControllingFunction on its own worker thread. That
 * function optionally wraps the stream through the TLS acceptor and requires a first byte of 1. It
 * then builds the association object, raises the request event, and either answers with a reject
 * PDU or negotiates contexts and dispatches received events until one ends the association, after
 * which it leaves the list and closes. OutgoingAssociation opens or adopts a socket or stream,
 * registers the transport, writes a request PDU and interprets the single response type byte.
 */
#nullable disable
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Enums;

/// <summary>
/// One instance per accepted connection; its membership in Server.associations lasts from
/// construction until ControllingFunction removes it, under that list's own lock.
/// </summary>
internal class IncomingAssociation : AssociationBase
{
    internal DicomServer Server;
    /// <summary>
    /// Ends the receive loop in Associate once an event ends the association; the error path in
    /// ControllingFunction also sets it.
    /// </summary>
    internal bool IsAccepted;
    public Thread WorkerThread;
    /// <summary>
    /// When non-null it is invoked once, after StartAssociation and before any PDU byte is read,
    /// and the stream it returns replaces Transport.Stream.
    /// </summary>
    internal WelroVo.Delegates.TlsAcceptor SecureAcceptor;

    public IncomingAssociation(SocketConnection connection, DicomServer dicomServer, WelroVo.Delegates.TlsAcceptor InboundTlsAcceptor)
    {
        IsAccepted = false;
        Transport = connection;
        WorkerThread = null;

        Server = dicomServer;
        SecureAcceptor = InboundTlsAcceptor;

        // The list object itself is the lock, the same one ControllingFunction takes when removing
        // this instance.
        List<AssociationBase> l = Server.associations;
        lock (l)
        {
            l.Add(this);
        }
    }

    /// <summary>
    /// Thread entry point set by StartIncomingWorker; errors escaping Associate are logged and
    /// reported to the server with RaiseInfoMessage code 1 and RaiseErrorReceived, then cleanup
    /// runs either way.
    /// </summary>
    public void ControllingFunction()
    {
        DicomServer s;

        try
        {
            Associate();
        }
        catch (Exception E)
        {
            DicomLogger.LogMessage(this, LogLevel.ERROR, "Error Location 2: " + E.Message);
            s = GetServer();
            if (s != null)
            {
                s.RaiseInfoMessage(1, E.Message, AssociationInfo);
                s.RaiseErrorReceived(E, AssociationInfo);
            }
            if (Transport.Socket != null)
            {
                WritePadding(0, 0);
            }
            IsAccepted = true;
        }

        try
        {
            // Cleanup sits in its own try so that a failure here, such as a null server, is only
            // logged, and finally makes Dispose run in every case.
            List<AssociationBase> l = GetServer().associations;

            lock (l)
            {
                l.Remove(this);
            }

            GetConnection().Close2();
        }
        catch (Exception E)
        {
            DicomLogger.LogExceptionChain(null, E, "Error in ControllingFunction");
        }
        finally
        {
            Dispose();
        }
    }

    private void Associate()
    {
        try
        {
            Socket s = Transport.Socket;
            WelroVo.EventArguments.AssociationRequestArgs associationRequestArgs;
            AssociationEvent associationEvent;
            AssociationPdu requestPdu;
            AssociationPdu acceptPdu;
            byte pduType;
            string ss;

            if (s.RemoteEndPoint != null)
            {
                Parameters.sRemoteHost = ((IPEndPoint)s.RemoteEndPoint).Address.ToString();
                Parameters.iRemotePort = ((IPEndPoint)s.RemoteEndPoint).Port;
            }

            if (s.LocalEndPoint != null)
            {
                Parameters.sLocalHost = ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                Parameters.iLocalPort = ((IPEndPoint)s.LocalEndPoint).Port;
            }

            ss = "TCP connection from " + Parameters.sRemoteHost + string.Format(", Port : {0:D}  to local port : {1:D}", Parameters.iRemotePort, Parameters.iLocalPort);

            DicomLogger.LogEntry(this, ProcessPhase.Unset, LogLevel.LOG, ss);
            StartAssociation();

            // now handle the certificate delegate if it exists - customer supplied value
            if (SecureAcceptor != null)
            {
                Transport.Stream = SecureAcceptor.Invoke(Transport.Stream, Parameters.sRemoteHost, Parameters.iLocalPort);
            }

            pduType = 0;
            requestPdu = new AssociationPdu(1);
            acceptPdu = new AssociationPdu(2);
            // Only a leading byte of 1 is accepted; any other value, such as 7, throws
            // DicomException code 9 carrying that byte.
            ReadByteValue(ProcessPhase.Unset, ref pduType, WorkflowState.Stopping);

            if (pduType != 1)
            {
                throw new DicomException(this, 9, pduType);
            }

            requestPdu.Write(this, ProcessPhase.Unset);

            // When the server disallows extended negotiation, entries taken from the request are
            // dropped before the request event sees them.
            if (!GetServer().AllowExtendedNegotiation)
            {
                PresentationContexts.Syntaxes.ExtendedNegotiations.Clear();
            }

            // The server's newAssociationType must have a public parameterless constructor and
            // derive from DicomAssociation, since the result is used immediately through
            // SetParent.
            AssociationInfo = GetServer().newAssociationType.GetConstructor(Type.EmptyTypes).Invoke(null) as DicomAssociation;
            AssociationInfo.SetParent(GetServer(), this);
            AssociationInfo.Identity = UserIdentity;
            // Event handlers reject by setting Rejected; their Result, Source and Reason are
            // copied unchanged into the reject PDU.
            associationRequestArgs = GetServer().RaiseAssociationRequest(AssociationInfo);

            if (associationRequestArgs.Rejected)
            {
                DicomLogger.LogEntry(this, ProcessPhase.Pending, LogLevel.LOG, "Association Rejected");

                new AssociationRejectPdu()
                {
                    Result = associationRequestArgs.Result,
                    Source = associationRequestArgs.Source,
                    Reason = associationRequestArgs.Reason
                }
                .Write(this, ProcessPhase.Pending);
            }
            else
            {
                PrepareAcceptedContexts();
                acceptPdu.Write(this, ProcessPhase.Pending);

                // Every event that does not end the association goes to HandleCommand; the ending
                // event is not dispatched and stops the loop.
                while (!IsAccepted)
                {
                    associationEvent = ReceiveData();
                    if (!associationEvent.EndsAssociation)
                    {
                        GetServer().HandleCommand(AssociationInfo, associationEvent);
                    }
                    IsAccepted = associationEvent.EndsAssociation;
                }

                Faulted = true;
                GetServer().RaiseAssociationClosed(AssociationInfo);
            }

            // Both the reject and accept paths dispose AssociationInfo and close here, and
            // ControllingFunction calls Close2 again afterwards.
            AssociationInfo.Dispose();
            GetConnection().Close2();
        }
        catch (Exception E)
        {
            // Every exception leaving this method is a DicomException: ones already tied to an
            // association pass through unchanged, others are wrapped with this association.
            if ((E is DicomException) && ((E as DicomException).Association != null))
            {
                throw;
            }
            else
            {
                throw new DicomException(this, E);
            }
        }
    }

    /// <summary>
    /// Picks each context's transfer syntax by local preference rather than by offer order. With
    /// preferences [A, B] and offers [B, A], A wins because the outer loop walks preferences and
    /// the first offered match breaks both loops.
    /// </summary>
    private void PrepareAcceptedContexts()
    {
        // The responding title is set to the called title taken from the request.
        Parameters.respondingApplicationEntityTitle = Parameters.applicationEntityTitle;

        foreach (DicomContext context in PresentationContexts)
        {
            context.ItemType = 33;

            if (DicomUid.AreEqual(context.AcceptedSyntaxItem.Value, "") && context.RejectReason == 0)
            {
                bool found = false;

                foreach (string syntax in GetAcceptedTransferSyntaxes(context.AbstractSyntaxItem.Value, DicomUid.FromString("")))
                {
                    DicomUid uid = DicomUid.FromString(syntax);

                    foreach (TransferSyntaxItem offered in context.OfferedSyntaxItems)
                    {
                        if (DicomUid.AreEqual(offered.Value, uid))
                        {
                            context.AcceptedSyntaxItem = offered;
                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        break;
                    }
                }
            }

            // The offered list is reduced to the single accepted value, which is empty when
            // nothing matched, so the accept PDU carries one syntax per context.
            context.OfferedSyntaxItems.Clear();
            context.OfferedSyntaxItems.Add(new TransferSyntaxItem() { Value = context.AcceptedSyntaxItem.Value });

            // A context left without a syntax and not already rejected gets reason 4; an existing
            // nonzero reason is kept.
            if (DicomUid.AreEqual(context.AcceptedSyntaxItem.Value, "") && context.RejectReason == 0)
            {
                context.RejectReason = 4;
            }
        }

        // Local implementation identity and the maximum PDU length overwrite the requester's
        // values before acceptPdu is written.
        PresentationContexts.Syntaxes.ImplementationClassUid.Value = DicomUid.FromString(DicomGlobal.ImplementationUID);
        PresentationContexts.Syntaxes.ImplementationVersion.Value = DicomUid.FromString(DicomGlobal.ImplementationName);
        PresentationContexts.Syntaxes.MaxLength.MaxLength = MaxPduLength;
    }

    internal override DicomServer GetServer()
    {
        return Server;
    }

    internal override void ProcessDataSet(DicomDataSet dataSet)
    {
        // Pixel-data notification is raised only while Stage() returns 0; otherwise the data set
        // is ignored here.
        if (Stage() == 0)
        {
            GetServer().RaiseReceivingPixelData(AssociationInfo, dataSet);
        }
    }

    public void StartIncomingWorker()
    {
        // Each association gets a dedicated thread named with its InstanceId.
        WorkerThread = new Thread(ControllingFunction);
        DicomMediaUtilities.SetThreadName(WorkerThread, $"Incoming Association Thread: {InstanceId}");
        WorkerThread.Start();
    }

    public void StopIncomingWorker()
    {
        if (WorkerThread != null)
        {
            // The reference is cleared only for a live thread; a finished thread's reference stays
            // set.
            if (WorkerThread.IsAlive)
            {
                WorkerThread.Interrupt();
                WorkerThread = null;
            }
        }
    }
}

/// <summary>
/// Initiator side; it has no owning server, so GetServer returns null.
/// </summary>
internal sealed class OutgoingAssociation : AssociationBase, System.IDisposable
{
    /// <summary>
    /// Caller-supplied contexts, used only when AnyPresent is true; otherwise defaults are built
    /// from the requested transfer syntax.
    /// </summary>
    internal DicomContextCollection Contexts;

    internal OutgoingAssociation(DicomAssociation dicomAssociation)
    {
        AssociationInfo = dicomAssociation;
    }

    /// <summary>
    /// Failures while disposing or closing are logged and swallowed, so Dispose does not throw from
    /// these calls.
    /// </summary>
    public override void Dispose()
    {
        try
        {
            base.Dispose();
            GetConnection().Close2();
        }
        catch (Exception e)
        {
            DicomLogger.LogExceptionChain(null, e, "Error Disposing Socket");
        }
    }

    internal static DicomContextCollection CreateContexts(DicomUid transferSyntax)
    {
        DicomContextCollection tac = new DicomContextCollection();
        tac.AddDefaults(DicomUid.ToUidString(transferSyntax));

        return tac;
    }

    public bool Connect(string host, int port, string applicationEntityTitle, string callingApplicationEntityTitle, DicomUid transferSyntax)
    {
        // Uses no pre-connected socket or stream, the global default address family and
        // AssociationInfo.CreateDicomTlsStream as the TLS initiator.
        return Connect(host, port, null, null, applicationEntityTitle, callingApplicationEntityTitle, transferSyntax, DicomGlobal.DefaultIpAddressFamily, AssociationInfo.CreateDicomTlsStream);
    }

    public bool Connect(string host, int port, Socket connectedSocket, Stream connectedStream, string applicationEntityTitle, string callingApplicationEntityTitle, DicomUid transferSyntax, AddressFamily ipAddressFamily, WelroVo.Delegates.TlsInitiator TlsInitiator)
    {
        // The licence check guards the public path only; internal callers can go straight to
        // ConnectBehindCheck.
        LicenceChecks.CheckInitiatorLicence();
        return ConnectBehindCheck(host, port, connectedSocket, connectedStream, applicationEntityTitle, callingApplicationEntityTitle, transferSyntax, ipAddressFamily, TlsInitiator);
    }

    internal bool ConnectBehindCheck(string host, int port, Socket connectedSocket, Stream connectedStream, string applicationEntityTitle, string callingApplicationEntityTitle, DicomUid transferSyntax, AddressFamily ipAddressFamily, WelroVo.Delegates.TlsInitiator TlsInitiator)
    {
        bool result = false;

        try
        {
            AssociationPdu requestPdu;

            Parameters.sRemoteHost = host;
            Parameters.sLocalHost = "";
            Parameters.iLocalPort = 0;

            DicomLogger.LogEntry(this, ProcessPhase.Pending, LogLevel.DETAILED, "About to create socket");

            DicomLogger.LogFormattedInt(this, ProcessPhase.Pending, LogLevel.DETAILED, "Connecting to  " + host + ", Port : {0:D}", port);

            // A supplied stream is used as is and TlsInitiator is skipped; a supplied socket is
            // wrapped; with neither, a new TCP socket connects to the resolved addresses. With a
            // stream and no socket, Transport.Socket stays null, StartAssociation is skipped and
            // the logged port is 0.
            if (connectedStream == null)
            {
                if (connectedSocket == null)
                {
                    connectedSocket = new Socket(ipAddressFamily, SocketType.Stream, ProtocolType.Tcp);

                    IPAddress[] addresses = DicomMediaUtilities.ResolveHostAddresses(host, ipAddressFamily);

                    connectedSocket.Connect(addresses, port);
                }

                // ownsSocket true means closing the stream, or the TLS stream built on it, also
                // closes the socket.
                NetworkStream networkStream = new NetworkStream(connectedSocket, ownsSocket: true);
                connectedStream = TlsInitiator(networkStream, host, port);
            }

            Transport = new SocketConnection(connectedSocket, connectedStream);

            // The list returned by GetActiveAssociations is locked and extended with the
            // transport, not with this association.
            lock (GetActiveAssociations())
            {
                GetActiveAssociations().Add(Transport);
            }

            int sourcePort = Transport.Socket != null ? ((IPEndPoint)Transport.Socket.LocalEndPoint).Port : 0;
            DicomLogger.LogFormattedInt(this, ProcessPhase.Pending, LogLevel.DETAILED, "Socket connected, outgoing Port : {0:D}", sourcePort);

            if (Transport.Socket != null)
            {
                StartAssociation();
            }

            requestPdu = new AssociationPdu(1);

            if (Contexts != null && Contexts.AnyPresent)
            {
                PresentationContexts = Contexts;
            }
            else
            {
                PresentationContexts = CreateContexts(transferSyntax);
            }

            // Titles pass through AeTitleCodec before the request PDU is written, together with
            // the local implementation identity and maximum length.
            Parameters.applicationEntityTitle = AssociationParameters.AeTitleCodec.Encode(applicationEntityTitle);
            Parameters.callingApplicationEntityTitle = AssociationParameters.AeTitleCodec.Encode(callingApplicationEntityTitle);

            PresentationContexts.Syntaxes.ImplementationClassUid.Value = DicomUid.FromString(DicomGlobal.ImplementationUID);
            PresentationContexts.Syntaxes.ImplementationVersion.Value = DicomUid.FromString(DicomGlobal.ImplementationName);
            PresentationContexts.Syntaxes.MaxLength.MaxLength = MaxPduLength;

            requestPdu.Write(this, ProcessPhase.Pending);

            byte responseType = 0;
            ReadByteValue(ProcessPhase.Unset, ref responseType, WorkflowState.Stopping);

            // A reply of 2 is processed as an accept and returns true; 3 is described, closed and
            // thrown as DicomException code 49; any other byte returns false with the transport
            // left open.
            if (responseType == 2)
            {
                AssociationPdu acceptPdu = new AssociationPdu(responseType);
                acceptPdu.Write(this, ProcessPhase.Unset);
                Connected = true;
                result = true;
            }
            else if (responseType == 3)
            {
                AssociationRejectPdu rejectPdu = new AssociationRejectPdu();
                rejectPdu.Write(this, ProcessPhase.Unset);
                string reason = DescribeRejectReason(rejectPdu.Result, rejectPdu.Source, rejectPdu.Reason);
                Transport.Close2();
                throw new DicomException(this, 49, reason);
            }
            else
            {
                result = false;
            }
        }
        catch (Exception E)
        {
            // Failures are logged, the transport is closed if one was created (a second Close2 in
            // the reject case), and the original exception is rethrown.
            DicomLogger.LogEntry(this, ProcessPhase.Pending, LogLevel.ERROR, "Connect Failed - message=" + E.Message);

            if (Transport != null)
            {
                Transport.Close2();
            }

            throw;
        }

        return result;
    }

    /// <summary>
    /// Always null for outgoing associations, so shared base code must tolerate a missing server.
    /// </summary>
    internal override DicomServer GetServer()
    {
        return null;
    }
}
