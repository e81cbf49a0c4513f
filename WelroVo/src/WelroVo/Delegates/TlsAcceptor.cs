/*
 * Takes an encrypted stream, remote address and local port, and returns the stream to use instead.
 */
using System.IO;

namespace WelroVo.Delegates
{
    public delegate Stream TlsAcceptor(Stream EncryptedStream, string RemoteAddress, int LocalPort);
}
