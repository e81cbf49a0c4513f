/*
 * Holds a Socket and the Stream used to read and write it, exposes the socket's send and receive
 * timeouts, and closes the stream and socket together.
 */
using System.Net.Sockets;
using System.IO;
using Network = System.Net.Sockets.NetworkStream;

namespace WelroVo
{
	class MyTcpClient
    {
		internal MyTcpClient(Socket socket)
		{
			Socket = socket;
			// Passing true makes the NetworkStream own the socket, so closing the stream also
			// closes the socket.
			Stream = new NetworkStream(Socket, true);
		}
		internal MyTcpClient(Socket socket, Stream stream)
		{
			Stream = stream;
			Socket = socket;
		}
		internal Stream Stream { get; set; }
		internal Socket Socket { get; private set; }

		public int ReceiveTimeout
        { 
			get => NumericOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);
			set => Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, value); 
		}
		public int SendTimeout
		{
			get => NumericOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);
			set => Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, value);
		}
		public void Close()
        {
			Stream.Close();
			if(Socket != null)
            {
				Socket.Close();
				// Clearing Socket keeps a second Close from closing the socket again.
				Socket = null;
			}
        }
		public bool Closed()
        {
			try
			{
				return false;
			}
			catch { }
			return true;
		}
		public void ForceClose() 
		{
			try
			{
				// Any exception from here or from Close is swallowed, so ForceClose does not
				// throw.
				if(Socket != null)
					Socket.Blocking = false;
				Close();
			}
			catch { }
		}
		private int NumericOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
		{
			return (int)Socket.GetSocketOption(optionLevel, optionName);
		}
	}
}
