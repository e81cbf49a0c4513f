/*
 * Takes a clear-text stream, remote address and remote port, and returns the stream to use
 * instead.
 */
using System.IO;

namespace WelroVo.Delegates
{
    public delegate Stream TlsInitiator(Stream ClearTextStream, string RemoteAddress, int RemotePort);
}
