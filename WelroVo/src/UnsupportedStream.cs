/*
 * Stands in as a StreamBase that holds no data and is fixed to explicit VR little endian. Its
 * length is 0, reads add nothing and writes discard the buffer. Stream access, seeking and
 * positioning throw NotSupportedException.
 */
using System;
using System.IO;

internal class UnsupportedStream : StreamBase
{
    internal UnsupportedStream() : base(TransferSyntax.ExplicitLittleEndian)
    {
        this.IsExplicit = true;
        this.TransferSyntaxUid = WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian;
    }

    internal override long GetLength()
    {
        return 0L;
    }

    internal override void ReadInto(ReadBuffer buffer, uint length)
    {
    }

    internal override void WriteFrom(ReadBuffer buffer)
    {
        // The count is reset to 0 so callers see the buffer as drained.
        StreamHelper.SetCount(buffer, 0u);
    }

    internal override Stream GetStream()
    {
        throw new NotSupportedException("Internal Error - StreamCopy");
    }

    internal override void Seek(long offset, TransferSyntax syntax)
    {
        throw new NotSupportedException("Internal Error - Seek");
    }

    internal override void SetPosition(long position)
    {
        throw new NotSupportedException();
    }
}
