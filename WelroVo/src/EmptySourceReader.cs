/*
 * Provides a source reader with no content: it reports a length of zero, its read override does
 * nothing, and its stream-copy and both seek overrides throw NotImplementedException, so callers
 * must not use those.
 */
using System;
using System.IO;

internal class EmptySourceReader : j
{
    internal EmptySourceReader() : base(global::q.d)
    {
        f = true;
        // The transfer syntax is fixed to Explicit VR Little Endian.
        m = WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian;
    }
    
    internal override long b6()
    {
        return 0;
    }

    internal override void j(p item, uint length)
    {
    }

    internal override void k(p item)
    {
        pg.b(item, 0);
    }

    internal override Stream e()
    {
        throw new NotImplementedException("Internal Error - StreamCopy");
    }

    internal override void b7(long position, q mode)
    {
        throw new NotImplementedException("Internal Error - Seek");
    }

    internal override void p(long position)
    {
        throw new NotImplementedException();
    }
}
