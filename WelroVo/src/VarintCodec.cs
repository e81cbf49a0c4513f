/*
 * Reads and writes integers as big-endian groups of seven bits, where a set high bit means more
 * bytes follow. It also builds records from these integers: a tagged header, a format word,
 * several length fields and then the raw bytes.
 */
using System.IO;

internal class VarintCodec
{
    public int BitsRead;
    public long Value;

    /// <summary>
    /// This method parses a variable-length integer out of the supplied <see cref="System.IO.Stream"/>.
    /// </summary>
    /// <param name="stream"><see cref="System.IO.Stream"/></param>
    /// <returns>Returns the next integer from the supplied <see cref="System.IO.Stream"/>, with the number of bits read</returns>
    public static VarintCodec ReadVarint(Stream stream)
    {
        VarintCodec result = new VarintCodec();
        result.BitsRead = 0;
        bool done;
        do
        {
            int value = stream.ReadByte();
            if (value < 0) break;
            // The bytes 0x81 0x00 give 1 and then 128, with BitsRead 14. At the end of the stream,
            // the value built so far is returned.
            result.Value = (result.Value << 7) + (value & 0x7f);
            result.BitsRead += 7;
            done = (value & 0x80) == 0;
        }
        while (!done);
        return result;
    }

    internal static void WriteBlock(MemoryStream target, SampleFormat format, MemoryStream source)
    {
        int length = (int)source.Length;
        WriteRecord(target, format, 0, true, 0, length, source.ToArray(), 0, null);
    }

    public static void WriteRecord(Stream stream, SampleFormat format, int id, bool flag, int field, int count, byte[] buffer, int offset, int? extra)
    {
        bool hasExtra = extra.HasValue;
        WriteVarintHeader(stream, flag, id);
        // The low bit tells the reader whether an extra field follows the count.
        WriteVarint(stream, (int)format * 2 + (hasExtra ? 1 : 0));
        WriteVarint(stream, 0);
        WriteVarint(stream, field);
        WriteVarint(stream, count);
        if (hasExtra) WriteVarint(stream, extra.Value);
        stream.Write(buffer, offset, count);
    }

    public static void WriteVarint(Stream stream, long value)
    {
        int bits = DicomMediaUtilities.Log2Floor(value) + 1;
        // If Log2Floor(300) is 8, then bits is 9 and shift is 7, so 0x82 and then 0x2C are
        // written, which ReadVarint turns back into 300.
        int shift = ((bits + 6) / 7 - 1) * 7;
        while (bits > 7)
        {
            stream.WriteByte((byte)(0x80 | (value >> shift) & 0x07f));
            bits -= 7;
            shift -= 7;
        }

        stream.WriteByte((byte)((value >> shift) & 0x07f));
    }

    public static void WriteVarintHeader(Stream stream, bool flag, long value)
    {
        int shift = (((DicomMediaUtilities.Log2Floor(value) + 10) / 7) * 7) - 3;
        // Places the bits 110, or 111 when flag is set, just above the value. If Log2Floor(5) is 2
        // and Log2Floor(101) is 6, then 5 gives shift 4 and 5 + 96 = 101, which is written as the
        // single byte 0x65.
        value = value + ((6 + (flag ? 1 : 0)) << shift);
        WriteVarint(stream, value);
    }
}
