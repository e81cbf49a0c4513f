/*
 * Runs the accepting side of one incoming association on its own thread. Construction registers
 * the object in the server's association list, and StartIncomingWorker starts ControllingFunction,
 * which calls OnConnect. OnConnect records endpoint details and optionally wraps the stream with
 * the TLS acceptor. It then reads the request and asks the server whether to reject it; if not, it
 * sends an accept built by MakeAccept and keeps receiving data until the peer closes. When
 * OnConnect throws, ControllingFunction reports the error to the server and aborts, then removes
 * the list entry, closes the socket and disposes the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WelroVo.EventArguments;


namespace WelroVo
{
	/// <summary>
	/// Internal class. Not Documented.
	/// </summary>
	internal class CAssociationSocketIn : CAssociationSocket
	{
		/// <summary>
		/// GetServer returns this server, so every server callback and the shared association list
		/// are reached through it.
		/// </summary>
		internal DicomServer m_Server;
		/// <summary>
		/// Ends the receive loop in OnConnect; ControllingFunction also sets it when OnConnect
		/// fails.
		/// </summary>
		internal bool shutdown;
		public Thread thread;
        /// <summary>
        /// Optional; when not null, OnConnect swaps the session stream for whatever it returns
        /// before any PDU byte is read.
        /// </summary>
        internal Delegates.TlsAcceptor tlsAcceptor;

		public CAssociationSocketIn(MyTcpClient s1, DicomServer Server, Delegates.TlsAcceptor dec)
		{
			shutdown = false;
			session = s1;
			thread = null;
			m_Server = Server;
            tlsAcceptor = dec;
            // The entry added here under the list's lock stays until ControllingFunction removes
            // it, so the worker must run for the entry to go away.
            List<CAssociationSocket> list = m_Server.AssociationList;
			lock(list){list.Add(this);}
		}

        /// <summary>
        /// Thread entry point. The first try turns a failure in OnConnect into server notifications
        /// and, if a socket exists, an outgoing abort. The second step then runs in either case to
        /// drop the list entry and close the socket, and the finally disposes the object even if
        /// that cleanup throws.
        /// </summary>
        public void ControllingFunction()
        {
            try
            {
                OnConnect();
            }
            catch (Exception e)
            {
                CLogger.Log(this, Enums.LogLevel.ERROR, "Error Location 2: " + e.Message);
                DicomServer s = GetServer();
                if (s != null)
                {
                    s.OnInfoMessage((int) CDcmServerInfoCode.CONNECTION_ERROR, e.Message, association);
                    s.OnErrorReceived(e, association);
                }
                if (session.Socket != null)
                {
                    OutgoingAbort(0, 0);
                }

                shutdown = true;
            }
            try
            {
                List<CAssociationSocket> l = GetServer().AssociationList;
                lock (l)
                    l.Remove(this);
                Socket().Close();
                return;
            }
            catch (Exception z)
            {
                CLogger.LogException(null, z, "Error in ControllingFunction");
                return;
            }
            finally
            {
                Dispose();
            }
        }

        private void OnConnect() 
		{
			byte pduType;
			// The type 1 object reads the rest of the peer's request, and the type 2 object is
			// written back only if the request is accepted.
			CAssocStartPdu started_working = new(1);
            CAssocStartPdu finished_ok = new(2);
			AssociationRequestArgs args = null;
			ReceivedData rd = null;
			try
			{
				System.Net.Sockets.Socket ss = session.Socket;
				if (ss.RemoteEndPoint != null)
				{
					details.RemoteIP = ((IPEndPoint) ss.RemoteEndPoint).Address.ToString();
					details.RemotePort = ((IPEndPoint) ss.RemoteEndPoint).Port;
				}
				if (ss.LocalEndPoint != null)
				{
					details.LocalIP = ((IPEndPoint) ss.LocalEndPoint).Address.ToString();
					details.LocalPort =  ((IPEndPoint) ss.LocalEndPoint).Port;
				}
				string s = "TCP connection from " + details.RemoteIP + String.Format(", Port : {0:D}  to local port : {1:D}", details.RemotePort, details.LocalPort);
				CLogger.Log(this, Direction.READ, Enums.LogLevel.LOG, s);
				SetSocketOptions();
				// Wrapping has to happen before the first exchange, because every later read and
				// write goes through session.Stream.
				if (tlsAcceptor != null)
					session.Stream = tlsAcceptor(session.Stream, details.RemoteIP, details.LocalPort);
				pduType = 0;
				// Only the type byte is read here; any value other than 1 ends the connection
				// through the exception, and started_working reads the remainder.
				ExchangeByte(Direction.READ, ref pduType, DataType.PDUTYPE);
				if (pduType != 1)
					throw new DicomException(this, Messages.INVALID_MESSAGE_ERROR, pduType);
				started_working.Transfer(this, Direction.READ);
				// With extended negotiation off, the peer's extended items are cleared, so none of
				// them are echoed back in the accept.
				if (!GetServer().AllowExtendedNegotiation)
					presCxtList.userInfo.extendlist.Clear();
				// The association is created from the server's configured type through its public
				// parameterless constructor.
				var con = GetServer().m_newAssociationType.GetConstructor(Type.EmptyTypes);
				association = con.Invoke(null) as DicomAssociation; 
                association.InternalCreate(GetServer(), this);
				association.Identity = this.Identity;
				association.ConnectionDateTime = DateTime.Now;
				// The server's handler decides; a rejection sends a reject PDU carrying the
				// handler's result, source and reason, and no data loop runs.
				args = GetServer().OnAssociationRequest(association);
				if (args.Rejected)
				{
					CLogger.Log(this, Direction.WRITE, Enums.LogLevel.LOG, "Association Rejected");
					var rj = new CAssocRejectPdu{result=args.Result, source=args.Source, reason=args.Reason};
					rj.Transfer(this, Direction.WRITE);
				}
				else
				{
					MakeAccept();
					finished_ok.Transfer(this, Direction.WRITE);
					// Each received unit goes to the server until ReceiveData reports the
					// connection closed; that closing unit is not dispatched.
					while (!shutdown)
					{
						rd = ReceiveData();
						if (!rd.closed)
							GetServer().OnCommand(association, rd);
						shutdown = rd.closed;
					}
					IsClosed = true;
					GetServer().OnAssociationClosed(association);
				}
				association.Dispose();
				Socket().Close();
			}
			catch (Exception t)
			{
				// A DicomException already tied to an association passes through unchanged;
				// anything else is wrapped with this socket as context.
				if (t is DicomException && (((DicomException)t).Association != null))
					throw;
				else
					throw new DicomException(this, t);
			}
		}

        /// <summary>
        /// Turns the requested presentation contexts into the accept reply in place. For each
        /// context with no chosen transfer syntax and no reason yet, the locally accepted syntaxes
        /// are tried in their own order, and the first one the peer also proposed wins. Example:
        /// local [A, B], peer [B, A] gives A. If nothing matches, the name stays empty and reason
        /// becomes 4.
        /// </summary>
        private void MakeAccept()
		{
			DicomContext c=null;
			details.RespondingAE = details.CalledAE;
            var contexts = presCxtList.GetEnumerator();
            try
            {
                while (contexts.MoveNext())
                {
                    c = contexts.Current;
                    c.type = 0x21;
                    if (c.transCxt.name == "" && c.reason == 0)
                    {
                        bool found = false;
                        var tcontexts = AcceptedTransferSyntaxes(c.abstCxt.name, (UIDString)"").GetEnumerator();
                        try
                        {
                            while (!found && tcontexts.MoveNext())
                            {
                                UIDString s = (UIDString)tcontexts.Current;
                                var linklist = c.transCxtList.GetEnumerator();
                                try
                                {
                                    while (linklist.MoveNext())
                                    {
                                        var y = linklist.Current;
                                        if (y.name == s) {
                                            c.transCxt = y;
                                            found = true;
                                            break;
                                        }
                                    }
                                } finally { linklist.Dispose(); }
                            }
                        } finally { tcontexts.Dispose(); }
                    }
                    // The list is cut to one entry even for unmatched contexts, so that entry may
                    // carry an empty name.
                    c.transCxtList.Clear();
                    CTransCxt tx = new() { name = c.transCxt.name};
                    c.transCxtList.Add(tx);
                    if (c.transCxt.name == "" && c.reason == 0)
                        c.reason = 4;
                }
            } finally { if (contexts != null) contexts.Dispose(); }
			
			// The local implementation identity and maximum length replace the peer's values in
			// the user info sent back.
			presCxtList.userInfo.impUID.name = (UIDString)DicomGlobal.ImplementationUID;
			presCxtList.userInfo.impName.name = (UIDString)DicomGlobal.ImplementationName;
			presCxtList.userInfo.maxLength.number = Maxbuf;
		}

		internal override DicomServer GetServer()
		{
			return m_Server;
		}

        internal override void Jump(long offset)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The pixel data callback fires only at Depth 0, so nested data sets do not trigger it.
        /// </summary>
        internal override void StartOfPixels(DicomDataSet dataset)
        {
            if (Depth == 0)
            {
                GetServer().OnReceivingPixelData(association, dataset);
            }
        }

        public void StartIncomingWorker()
        {
            this.thread = new Thread(ControllingFunction);
            // AssocNum in the name tells the association threads apart.
            Utils.SetThreadName(thread, $"Incoming Association Thread: {AssocNum}");
            this.thread.Start();
        }

        /// <summary>
        /// Interrupts a live worker and drops the reference; a thread that has already ended stays
        /// referenced.
        /// </summary>
        public void StopIncomingWorker()
        {
            if (thread != null)
			{
                if (thread.IsAlive)
                {
                    thread.Interrupt();
                    thread = null;
                }
			}
        }
			
	}
}
