/*
 * Wraps a caller-supplied Stream as a source reader. Reads pull bytes from the wrapped stream into
 * an item, and seeks set the stream's Position directly. A read that yields zero bytes, or a seek
 * landing on the end, sets m.
 */
using System;
using System.IO;
using System.IO.Compression;

internal class StreamSourceReader : j
{
    internal StreamSourceReader(Stream stream, bool flag, q mode, bool knownLength, Func<int, Stream> streamFactory = null, long offset = 0) : base(mode)
    {
        yd = stream;
        qh = knownLength;
        this.ad.a(streamFactory);
        qg = offset;
    }

    internal bool a() { return ye; }
    internal void a(bool value) { ye = value; }

    internal override long b6()
    {
        // Length is queried only when knownLength was true, since non-seekable streams throw from
        // Length.
        if (qh) return yd.Length;
        return 0;
    }

    internal override Stream e()
    {
        return bi.b(yd);
    }

    internal override void b7(long position, q mode)
    {
        f(global::p.a, mode, true);
        yd.Position = position;
        // Seeking exactly to the end sets m, for example Position 100 on a 100-byte stream.
        if (yd.Position == yd.Length)
        {
            ((gd)this).m = true;
        }
    }

    internal override void p(long position)
    {
        yd.Position = position;
    }

    internal override ulong b8(q mode)
    {
        f(global::p.a, mode, true);
        return (ulong)yd.Position;
    }

    internal override bool b9()
    {
        // True only for a seekable FileStream that is kept open after reading and whose w() is
        // zero.
        if (yd is FileStream && yd.CanSeek && !b().CloseFilesAfterReading)
        {
            return w() == 0;
        }
        return false;
    }

    internal override void j(p item, uint length)
    {
        // A length of UInt32.MaxValue is replaced by gd.a() before the read.
        if (length == UInt32.MaxValue)
        {
            length = gd.a();
        }
        pg.a(yd, length, item, false);
        if (pg.g(item) == 0)
        {
            ((gd)this).m = true;
        }
    }

    internal override void k(p item)
    {
        pg.a(yd, (int)pg.d(item));
        pg.b(item, 0);
    }

    public bool i()
    {
        return yd is DeflateStream;
    }      
}
