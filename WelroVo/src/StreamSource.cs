/*
 * Wraps a caller-supplied Stream as a StreamBase. Reads fill a ReadBuffer from the stream, and
 * writes flush the buffer's counted bytes back to it. Seek and GetPosition first apply the
 * requested transfer syntax with an empty buffer, then work on the stream's Position directly.
 */
using System;
using System.IO;
using System.IO.Compression;

internal class StreamSource : StreamBase
{
    private readonly Stream _stream;
    private readonly bool _lengthAvailable;

    internal StreamSource(Stream stream, bool ownsStream, TransferSyntax syntax, bool lengthAvailable, Func<int, Stream> factory = null) : base(syntax)
    {
        _stream = stream;
        _lengthAvailable = lengthAvailable;
        this.StreamFactory.Set(factory);
    }

    internal bool IsOpen { get; set; }

    internal override long GetLength()
    {
        // When the length is flagged as unavailable, 0 is returned without touching Stream.Length,
        // which throws on non-seekable streams.
        if (!_lengthAvailable)
        {
            return 0L;
        }
        return _stream.Length;
    }

    internal override Stream GetStream()
    {
        return StreamUtilities.Wrap(_stream);
    }

    internal override void Seek(long offset, TransferSyntax syntax)
    {
        this.SetTransferSyntax(ReadBuffer.Empty, syntax, true);
        _stream.Position = offset;
    }

    internal override void SetPosition(long position)
    {
        _stream.Position = position;
    }

    internal override ulong GetPosition(TransferSyntax syntax)
    {
        this.SetTransferSyntax(ReadBuffer.Empty, syntax, true);
        return (ulong)_stream.Position;
    }

    /// <summary>
    /// Reopening is allowed only for a seekable FileStream, when the settings keep files open after
    /// reading and no reader is open.
    /// </summary>
    internal override bool CanReopen()
    {
        if (!(_stream is FileStream))
        {
            return false;
        }
        if (!_stream.CanSeek)
        {
            return false;
        }
        if (this.GetSettings().CloseFilesAfterReading)
        {
            return false;
        }
        return this.GetOpenReaderCount() == 0;
    }

    internal override void ReadInto(ReadBuffer buffer, uint length)
    {
        // uint.MaxValue means no explicit length, so the default length from ParseState is used.
        if (length == uint.MaxValue)
        {
            length = ParseState.GetDefaultLength();
        }
        StreamHelper.Fill(_stream, length, buffer, false);
        // No bytes available after the fill marks the end of input.
        if (StreamHelper.GetAvailable(buffer) == 0u)
        {
            ((ParseState)this).AtEnd = true;
        }
    }

    internal override void WriteFrom(ReadBuffer buffer)
    {
        StreamHelper.Flush(_stream, (int)StreamHelper.GetCount(buffer));
        // The count is reset to 0 after flushing, so the same buffer starts empty for the next
        // write.
        StreamHelper.SetCount(buffer, 0u);
    }

    public bool IsDeflated()
    {
        return _stream is DeflateStream;
    }
}
