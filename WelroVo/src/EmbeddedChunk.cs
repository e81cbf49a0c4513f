/*
 * Exposes a block of bytes as a Stream, built from an array, from an offset and length within
 * another stream, or from an item header read at a position. The header form reads a 16-bit
 * element at position+2 and a 32-bit length at position+4, then views only the bytes after the
 * 8-byte header.
 */
using System;
using System.IO;
using WelroVo;

internal class EmbeddedChunk
{
    // Ivar(s) ...
    private readonly Stream stream;

    // Constructor(s) ...
    public EmbeddedChunk(byte[] data)
    {
        this.stream = new MemoryStream(data);
    }

    public EmbeddedChunk(Stream source, long offset, long length)
    {
        this.stream = new StreamWrapper(source, offset, length);
    }

    public EmbeddedChunk(Stream source, ref long position, ref bool notItem)
    {
        ushort element = BitConverter.ToUInt16(DicomMediaUtilities.ReadBytes(source, position + 2L, 2u), 0);
        uint length = BitConverter.ToUInt32(DicomMediaUtilities.ReadBytes(source, position + 4L, 4u), 0);
        long remaining = source.Length - (position + 8L);
        if (length > remaining)
        {
            throw new InvalidDataException("Item length exceeds the remaining stream data.");
        }
        this.stream = new StreamWrapper(source, position + 8L, length);
        notItem = element != 57344;
        // Moves position past header and data, e.g. from 100 with length 10 to 118.
        position += (8u + length);
    }
    // Method(s) ...
    public long Length()
    {
        return this.BaseStream().Length;
    }
    // Property accessor(s) ...
    public Stream BaseStream()
    {
        return this.stream;
    }

    public EmbeddedChunk Clone()
    {
        return this.MemberwiseClone() as EmbeddedChunk;
    }
}
