/*
 * Reads and writes integers packed seven bits per byte, most significant group first, with the
 * high bit set on every byte but the last. WriteMessage uses them for a message header: a bin ID
 * carrying the last flag, the class doubled with a low bit for a trailing completion count, a
 * zero, the offset, the length and, when given, that count. The data bytes follow the header.
 */
using System.IO;

namespace WelroVo.InternalCodecs.JPEG2000
{
    internal class VBAS
    {
        public int length;
        public long value;

        public static VBAS Read(Stream s)
        {
            var t = new VBAS {length = 0};
            bool c;
            do
            {
                var b = s.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                // Bytes 0x81 0x05 give (1 << 7) + 5 = 133, with length 14.
                t.value = (t.value << 7) + (b & 0x7f);
                t.length += 7;
                c = (b & 0x80) == 0;
            } while (!c);

            return t;
        }


        internal static void WriteMessage(MemoryStream JPIPHeaderStream,
            MessageClassType messageClassType, MemoryStream InputStream)
        {
            var l = (int) InputStream.Length;
            // Writes the whole stream as one last message: bin 0, offset 0, no completion count.
            WriteMessage(JPIPHeaderStream, messageClassType, 0, true, 0, l, InputStream.ToArray(), 0, null);
        }

        public static void WriteMessage(Stream s, MessageClassType type, int BinID, bool last, int offset, int Length,
            byte[] data, int DataOffset, int? LayersComplete)
        {
            var completeHeader = LayersComplete != null;
            WriteBinIDVBAS(s, last, BinID);
            WriteBasicVBAS(s, (int) type * 2 + (completeHeader ? 1 : 0));
            WriteBasicVBAS(s, 0);
            WriteBasicVBAS(s, offset);
            WriteBasicVBAS(s, Length);
            if (completeHeader)
                WriteBasicVBAS(s, LayersComplete.Value);
            s.Write(data, DataOffset, Length);
        }

        public static void WriteBasicVBAS(Stream s, long v)
        {
            int b;
            int l;
            l = Utils.Log2(v) + 1;
            // b is the shift of the top seven-bit group: for l = 10, (16 / 7 - 1) * 7 = 7.
            b = (((l + 6) / 7) - 1) * 7;
            // Each group but the last goes out with the continuation bit set.
            while (l > 7)
            {
                s.WriteByte((byte) (0x80 | ((v >> b) & 0x7f)));
                l -= 7;
                b -= 7;
            }

            s.WriteByte((byte) ((v >> b) & 0x7f));
        }

        public static void WriteBinIDVBAS(Stream s, bool last, long v)
        {
            // A Log2 result of 2 gives l = 12 / 7 * 7 - 3 = 4.
            var l = (((Utils.Log2(v)) + 10) / 7 * 7) - 3;
            // The addition binds before the shift, so 6 or 7 is shifted: with l = 4 this adds
            // 0x60, or 0x70 when last.
            v = v + (6 + (last ? 1 : 0) << l);
            WriteBasicVBAS(s, v);
        }
    }
}
