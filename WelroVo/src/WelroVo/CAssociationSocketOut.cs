/*
 * Opens the requesting side of an association and reads the peer's answer. Request connects a new
 * socket or uses a given socket or stream, passes socket-based streams through the TLS initiator,
 * and adds the session to the shared client list. It then sends a request PDU with presentation
 * contexts and user info. The contexts come from ExtPresCxtList when it is set and has any
 * present, otherwise from defaults for the default transfer syntax. An accept returns true, a
 * reject throws with a readable reason, any other reply returns false, and any exception closes
 * the session before being rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using WelroVo.Licensing;

namespace WelroVo
{
    /// <summary>
    /// Internal class. Do not use this.
    /// </summary>
    internal sealed class CAssociationSocketOut : CAssociationSocket, IDisposable
	{
        /// <summary>
        /// Optional caller-supplied contexts, used by Request only when AnyPresent is true.
        /// </summary>
        internal DicomContextCollection ExtPresCxtList;

        /// <summary>
        /// Constructor - internal
        /// </summary>
        /// <param name="assoc"></param>
        internal CAssociationSocketOut(DicomAssociation assoc)
        {
            association = assoc;
        }

        /// <summary>
        /// Dispose member.
        /// </summary>
        public override void Dispose()
        {
            // Closes the socket after base disposal; a failure in either step is logged and not
            // rethrown.
            try
            {
                base.Dispose();
                Socket().Close();
            }
            catch (Exception ex)
            {
                CLogger.LogException(null, ex, "Error Disposing Socket");
            }
        }


        /// <summary>
        /// Internal method. Do not use.
        /// </summary>
        /// <param name="Trans"></param>
        /// <returns></returns>
        internal static DicomContextCollection Contexts(UIDString Trans)
        {
            // A fresh collection is built on each call, so each request gets its own defaults
            // rather than a shared list.
            DicomContextCollection lc = new DicomContextCollection();
            lc.AddDefaults(Trans);
            return lc;
        }

        /// <summary>
        /// Internal method. Do not use.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="CallingAE"></param>
        /// <param name="CalledAE"></param>
        /// <param name="DefaultTS"></param>
        /// <returns></returns>
        public bool Request(string address, int port, string CallingAE, string CalledAE,
			UIDString DefaultTS)
        {
            // Shorthand: no socket or stream is supplied, so a new socket is created using the
            // global default address family and the association's TLS initiator.
            return Request(address, port, null, null, CallingAE, CalledAE, DefaultTS,
				DicomGlobal.DefaultIpAddressFamily, association.OnInitiateTls);
        }

        /// <summary>
        /// Internal method. Do not use.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="socket"></param>
        /// <param name="stream"></param>
        /// <param name="CallingAE"></param>
        /// <param name="CalledAE"></param>
        /// <param name="DefaultTS"></param>
        /// <param name="IpAddressfamily"></param>
        /// <param name="tlsInitiator"></param>
        /// <returns></returns>
        public bool Request(string address, int port, Socket socket, Stream stream, string CallingAE, string CalledAE,
            UIDString DefaultTS, AddressFamily IpAddressfamily, Delegates.TlsInitiator tlsInitiator)
        {
            // Runs before any logging or connecting, so a failed check leaves no session to close.
            Permissions.CheckInitiator();
            byte b = 0;
            bool success = false;
            try
            {
				details.RemoteIP = address;
				details.LocalIP = "";
				details.LocalPort = 0;
				CLogger.Log(this, Direction.WRITE, Enums.LogLevel.DETAILED, "About to create socket");

				CLogger.LogN(this, Direction.WRITE, Enums.LogLevel.DETAILED, "Connecting to  " + address + ", Port : {0:D}", port);
				// A supplied stream is used as is and the TLS step is skipped; otherwise a given
				// socket, or a new one connected to the resolved addresses, is wrapped and handed
				// to tlsInitiator. The socket can be null when only a stream is given, hence the
				// null checks below.
				if (stream == null)
				{
					if (socket == null)
					{
						socket = new Socket(IpAddressfamily, SocketType.Stream, ProtocolType.Tcp);
						IPAddress[] addresses = Utils.SuitableIPAddreses(address, IpAddressfamily);
						socket.Connect(addresses, port);
					}
					// The stream owns the socket, so closing the stream also closes the socket.
					var fakeStream = new NetworkStream(socket, true);
					stream = tlsInitiator(fakeStream, address, port);
				}
				session = new MyTcpClient(socket, stream);
                var v = CAssociationSocket.TcpClients;
                lock (v) { v.Add(session); }
				int a = session.Socket != null ? ((IPEndPoint)session.Socket.LocalEndPoint).Port : 0;
				CLogger.LogN(this, Direction.WRITE, Enums.LogLevel.DETAILED, "Socket connected, outgoing Port : {0:D}", a);
				if (session.Socket != null)
					SetSocketOptions();
				var f1 = new CAssocStartPdu(1);
				if (ExtPresCxtList == null)
				{
					presCxtList = Contexts(DefaultTS);
				}
				else
                    if (ExtPresCxtList.AnyPresent) 
				{
					// This is the caller's own collection, so the user info written below changes
					// it directly.
					presCxtList = ExtPresCxtList;
				}
				else
				{
					presCxtList = Contexts(DefaultTS);
				}
				details.CallingAE = CallingAE;
				details.CalledAE = CalledAE;
				presCxtList.userInfo.impUID.name = DicomGlobal.ImplementationUID;
				presCxtList.userInfo.impName.name = DicomGlobal.ImplementationName;
				presCxtList.userInfo.maxLength.number = Maxbuf;
				f1.Transfer(this, Direction.WRITE);
				b = 0;
				// Only the type byte is read first. For type 2, the accept object reads the rest
				// and NeedsAbort is set; type 3 is read as a reject and thrown with its reason;
				// any other value returns false without reading more.
				ExchangeByte(Direction.READ, ref b, DataType.PDUTYPE);
				if (b == 2)
				{
					var st0 = new CAssocStartPdu(b);
					st0.Transfer(this, Direction.READ);
					NeedsAbort = true;
					success = true;
				}
				else if (b == 3)
				{
					var rj = new CAssocRejectPdu();
					rj.Transfer(this, Direction.READ);
					string reason = RejectReason(rj.result, rj.source, rj.reason); 
					session.Close();
					throw new DicomException(this, Messages.CONNECTION_REJECTED, reason);
				}
				else
				{
					success = false;
				}
            }
            catch (Exception e)
            {
                CLogger.Log(this, Direction.WRITE, Enums.LogLevel.ERROR, "Connect Failed - message=" + e.Message);
                if (session != null)
                    session.Close();
                throw;
            }
			return success;
        }

        internal override DicomServer GetServer()
        {
            return null;
            // NB As it's a client it doesn't have a server
        }

        /// <summary>
        /// Seeking is not available on this connection; every call throws.
        /// </summary>
        internal override void Jump(long offset)
        {
            throw new NotSupportedException();
        }
    }
}
