/*
 * Wraps a socket with the stream used to read and write it, and exposes the socket's receive and
 * send timeouts as integer properties backed by socket options.
 */
using System.IO;
using System.Net.Sockets;

internal class SocketConnection
{
    private Stream stream;
    private Socket socket;

    internal SocketConnection(Socket socket)
    {
        Socket = socket;

        // Passing true makes the stream own the socket, so closing the stream closes the socket
        // too.
        Stream = new NetworkStream(Socket, true);
    }

    internal SocketConnection(Socket socket, Stream stream)
    {
        Stream = stream;

        Socket = socket;
    }

    internal Stream Stream
    {
        get => stream;
        set => stream = value;
    }

    internal Socket Socket
    {
        get => socket;
        private set => socket = value;
    }

    public int ReceiveTimeout
    {
        get => SocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);
        set => Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, value);
    }

    public int SendTimeout
    {
        get => SocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);
        set => Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, value);
    }

    /// <summary>
    /// Closes the stream, then the socket if still set, nulling it so a repeated call skips that
    /// step.
    /// </summary>
    public void Close2()
    {
        Stream.Close();
        if (Socket != null)
        {
            Socket.Close();
            Socket = null;
        }
    }

    public bool TryClose()
    {
        try
        {
            return false;
        }
        catch
        {
            return true;
        }
    }

    public void Shutdown()
    {
        // Any exception from switching to non-blocking mode or from Close2 is caught and dropped,
        // so Shutdown never throws.
        try
        {
            if (Socket != null)
            {
                Socket.Blocking = false;
            }
            Close2();
        }
        catch
        {
        }
    }

    private int SocketOption(SocketOptionLevel level, SocketOptionName name)
    {
        return (int)Socket.GetSocketOption(level, name);
    }
}
