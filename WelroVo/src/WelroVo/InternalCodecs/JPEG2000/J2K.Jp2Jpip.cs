/*
 * Extends J2K with an in-place inverse reversible 5/3 wavelet step, helpers that redirect or patch
 * its shared output stream, a JPIP packetiser and a JP2 header writer. MakeJPIP repeatedly points
 * the shared stream field at per-header memory buffers, so whatever each layer writes becomes one
 * JPIPPacket tagged with component, layer, level, area, bin and offset. WriteJP2Header emits the
 * signature, file-type and header boxes, then opens a codestream box either with length 0 or
 * inside a placeholder box whose zeroed fields can later be overwritten with WriteIntAt.
 */
using System;
using System.IO;
using System.Collections.Generic;
using WelroVo.InternalCodecs.JPIP;

namespace WelroVo.InternalCodecs.JPEG2000;

partial class J2K
{
    /// <summary>
    /// Undoes one level of 5/3 lifting, first along the first index and then along the second,
    /// writing the reconstructed samples back into v. On entry the first (n+1)/2 entries on each
    /// axis are low-pass and the rest high-pass; for example, xmax=5 gives 3 low and 2 high. At the
    /// edges, the missing neighbour is replaced by its mirror.
    /// </summary>
    public void ReversibleIDWT_HV(int[,] v, int xmax, int ymax)
    {
        // Scratch space for the horizontal result; v is only read during that pass, so the
        // vertical pass may overwrite it.
        int[,] x = new int[xmax, ymax];
        int xmax2 = xmax / 2;
        int ymax2 = ymax / 2;
        int xborrow = (xmax + 1) / 2;
        int yborrow = (ymax + 1) / 2;

        for (int x1 = 0; x1 < xborrow; x1++)
        {
            int x1a = x1 + xborrow; int x1am1 = x1a - 1; int x12 = x1 * 2;
            for (int y1 = 0; y1 < ymax; y1++)
            {
                int left = x1 >= 1 ? v[x1am1, y1] : v[x1a, y1];
                int right = x1a < xmax ? v[x1a, y1] : v[x1am1, y1];
                // Even sample = low - floor((left+right+2)/4). The 2^29 bias keeps the dividend
                // non-negative for sums above about -2^29, so truncating division acts as floor;
                // for example, left+right=-3 yields low+1.
                x[x12, y1] = v[x1, y1] - ((left + right + 2 + (0x01 << 29) - 4) / 4) + (0x01 << 27) - 1;
            }
        }

        for (int x1 = 0; x1 < xmax2; x1++)
        {
            int x12p1 = x1 * 2 + 1; int xa1 = x1 + xborrow;
            for (int y1 = 0; y1 < ymax; y1++)
            {
                int right = x1 * 2 + 2 < xmax ? x[x1 * 2 + 2, y1] : x[x1 * 2, y1];
                // Odd sample = high + floor((even left + even right)/2). The bias cancels exactly,
                // and this needs every even sample from the previous loop.
                x[x12p1, y1] = v[xa1, y1] + ((x[x1 * 2, y1] + right + (0x01 << 29) - 4) / 2) - (0x01 << 28) + 2;
            }
        }

        for (int x1 = 0; x1 < xmax; x1++)
        {
            for (int y1 = 0; y1 < yborrow; y1++)
            {
                int y1a = y1 + yborrow; int y1am1 = y1a - 1;
                int above = y1 >= 1 ? x[x1, y1am1] : x[x1, y1a];
                int below = y1a < ymax ? x[x1, y1a] : x[x1, y1am1];
                v[x1, y1 * 2] = x[x1, y1] - ((above + below + 2 + (0x01 << 29) - 4) / 4) + (0x01 << 27) - 1;
            }
            // Must run after the even rows of this column, because it reads them back from v.
            for (int y1 = 0; y1 < ymax2; y1++)
            {
                int below = y1 * 2 + 2 < ymax ? v[x1, y1 * 2 + 2] : v[x1, y1 * 2];
                v[x1, y1 * 2 + 1] = x[x1, y1 + yborrow] + ((v[x1, y1 * 2] + below + (0x01 << 29) - 4) / 2) - (0x01 << 28) + 2;
            }
        }
    }
    internal void SetStream(Stream s)
    {
        stream = s;
    }
    /// <summary>
    /// Needs a seekable stream; the position is restored so that sequential writing carries on
    /// where it was.
    /// </summary>
    internal void WriteIntAt(long pos, uint value)
    {
        long saved = stream.Position;
        stream.Position = pos;
        WriteInt(value);
        stream.Position = saved;
    }
    public long Length => stream.Length;
    /// <summary>
    /// Creates one packet for each present layer of every packet header and sorts the list by
    /// JPIPPacket's own ordering; the result is never null.
    /// </summary>
    internal List<JPIPPacket>? MakeJPIP()
    {
        List<JPIPPacket> result = new List<JPIPPacket>();
        PacketHeader[,][] a = CurrentTile.headers;
        int d1 = a.GetUpperBound(0);
        int d2 = a.GetUpperBound(1);
        int l1 = a.GetLowerBound(0);
        for (int i = l1; i <= d1; i++)
        {
            int l2 = a.GetLowerBound(1);
            for (int j = l2; j <= d2; j++)
            {
                PacketHeader[] b = a[i, j];
                for (int k = 0; k < b.Length; k++)
                {
                    PacketHeader ph = b[k];
                    int count = ph.layers.Length;
                    int offset = 0;
                    MemoryStream data = new MemoryStream();
                    JPIPPacket? previous = null;
                    for (int q = 0; q < count; q++)
                    {
                        PacketHeaderLayer pl = ph.layers[q];
                        // WritePacket writes through the shared stream field, so the field is
                        // pointed at this header's buffer.
                        SetStream(data);
                        pl.WritePacket();
                        // An absent layer adds no packet and bumps the next layer's empty-layer
                        // count; the buffer is kept, so any bytes written here become part of the
                        // next present packet's data.
                        if (!pl.present)
                        {
                            if (q < count - 1)
                                pl.header.layers[q + 1].PrecedingEmptyLayers += 1;
                            continue;
                        }
                        JPIPPacket p = new JPIPPacket();
                        // Flush runs before ToArray, so anything it writes lands in this packet.
                        Flush();
                        p.Data = data.ToArray();
                        data = new MemoryStream();
                        p.Component = ph.i;
                        p.Layer = pl.l;
                        p.Level = ph.r;
                        p.Area = ph.ImageArea;
                        p.BinID = ph.Index;
                        // Byte position within this header's bin, summed from earlier present
                        // packets; for example, lengths 40 and 25 give offsets 0, 40 and 65.
                        p.Offset = offset;
                        offset += p.Length;
                        previous = p;
                        result.Add(p);
                    }
                    if (previous != null)
                        previous.Last = true;
                    // The stream field is left on a scratch buffer, so callers must SetStream
                    // again before writing elsewhere.
                    Flush();
                }
            }
        }

        result.Sort();
        return result;
    }
    internal void WriteJP2Header(bool jpip)
    {
        WriteJP2Header(stream, jpip);
    }
    internal void WriteJP2Header(Stream s, bool jpip)
    {
        // save signature and filetype boxes
        byte[] b = { 0x00, 0x00, 0x00, 0x0c, 0x6a, 0x50, 0x20, 0x20, 0x0d, 0x0a, 0x87, 0x0a };
        s.Write(b, 0, b.Length);

        WriteInt(s, 20); // box length
        Write4CC(s, "ftyp");
        Write4CC(s, "jp2 ");
        WriteInt(s, 0);
        Write4CC(s, "jp2 ");

        // 45 = 8 (jp2h header) + 22 (ihdr) + 15 (colr).
        int length = 8 + 22 + 15;
        WriteInt(s, (uint)length);
        Write4CC(s, "jp2h");
        WriteInt(s, 22); // header box: length=22
        Write4CC(s, "ihdr");

        // ihdr stores height before width.
        WriteInt(s, siz.Ysiz);
        WriteInt(s, siz.Xsiz);
        WriteShort(s, siz.Csiz);
        // Only component 0's depth is recorded, minus one.
        s.WriteByte((byte)(siz.BitDepth(0) - 1));
        s.WriteByte(7); // compression type
        s.WriteByte(1); // colourspace unknown
        s.WriteByte(0); // no IP

        WriteInt(s, 15);
        Write4CC(s, "colr"); // colourspec box: length=15
        s.WriteByte(1); // enumerated colourspace method
        s.WriteByte(0); // priority
        s.WriteByte(0); // must be 0
        WriteInt(s, (uint)(siz.Csiz == 1 ? 17 : 16)); // enumerated: 16 sRGB, 17 greyscale
        if (jpip)
        {
            // 52 = 8 header bytes + four words + the jp2c type + six zero words, which are left to
            // be patched later.
            WriteInt(s, 52); // placeholder box length
            Write4CC(s, "phld"); // placeholder box identifier
            WriteInt(s, 4);  // word size
            WriteInt(s, 0);
            WriteInt(s, 0);
            WriteInt(s, 0);
            Write4CC(s, "jp2c"); // contiguous codestream box
            WriteInt(s, 0); // patch up later
            WriteInt(s, 0);
            WriteInt(s, 0);
            WriteInt(s, 0);
            WriteInt(s, 0);
            WriteInt(s, 0);
        }
        else
        {
            // A length of 0 means the codestream box runs to the end of the file.
            WriteInt(s, 0);
            Write4CC(s, "jp2c"); // contiguous codestream box
        }
    }
    static J2K()
    {
        baseline = DateTime.Now; // Does not need to be precise
    }
    public enum Direction
    {
        READ,
        WRITE
    }
}
