/*
 * Listens for TCP connections on one endpoint and starts an incoming association for each. A
 * background thread polls the socket, accepts ready connections and hands them to OnAccept; Close
 * only raises ShuttingDown, and the thread closes the socket itself after its next poll.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

namespace WelroVo
{
	class ServerListener : TcpListener, IDisposable
	{
		internal DicomServer parent;
		internal WelroVo.Delegates.TlsAcceptor security;

        /// <summary>
        /// Volatile because Close sets it on one thread while the listen thread reads it.
        /// </summary>
        public volatile bool ShuttingDown;

		readonly Thread thread;

		public bool Valid;

		public ServerListener(IPEndPoint address,DicomServer p,WelroVo.Delegates.TlsAcceptor s) : base(address)
		{
			security = s;
			Start();
			// Must be set before the thread starts, since OnAccept passes it to each association.
			parent = p;
			Valid = true;
			thread = new Thread(ThreadFunction);
			thread.IsBackground = true;
            Utils.SetThreadName(thread, "DICOM Listen Thread: " + address);
			thread.Start();
        }


        public void M_ObjectDispose()
        {
            Close();
        }

        public void Dispose()
        {
            Close();
        }


        public void Close()
		{
			ShuttingDown = true;
		}

		public virtual void OnAccept(SocketConnection s1)
		{
			DicomLogger.LogEntry(null, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "New TCP Connection received");
			IncomingAssociation ass = new IncomingAssociation(s1, parent, security);
			ass.StartIncomingWorker();
		}

		void ThreadFunction()
		{
			bool valid = true;
			do
			{
				try
				{
					// process likely socket events
					List<Socket> listenSocket1 = new List<Socket> { Server };
					List<Socket> listenSocket2 = null;
					List<Socket> listenSocket3 = new List<Socket> { Server };
					// Waits up to 100000 microseconds (0.1 s), which bounds how long a shutdown
					// request goes unnoticed.
					Socket.Select(listenSocket1, listenSocket2, listenSocket3, 100000);
					if (listenSocket1.Count > 0)
					{
						// A failed accept or set-up loses only that connection; the loop listens on.
						try { OnAccept(new SocketConnection(AcceptSocket())); } catch { }
					}
				}
				catch { Valid = valid = false; }
			}
			while (valid && !ShuttingDown);
			Server.Close();
			Stop();
		}
	}
}
