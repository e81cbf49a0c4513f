/*
 * Exposes a piece of data as a Stream, either from a byte array, from a window of a larger stream,
 * or from a header read out of a stream that gives the window's length and whether the run has
 * ended.
 */
using System;
using System.IO;

namespace WelroVo
{
    internal class Fragment
    {
        Stream Data;

        public Fragment(byte[] data)
        {
            Data = new MemoryStream(data);
        }

        public Fragment(Stream Stream, long Start, long Length)
        {
            Data = new StreamWrapper(Stream, Start, Length);
        }

        /// <summary>
        /// Reads a header at pos: a 16-bit value at pos+2 and a 32-bit length at pos+4, both in
        /// machine byte order. Data starts at pos+8. end is false only when the 16-bit value is
        /// 0xE000. With pos=100 and length 50, data spans 108 to 157 and pos becomes 158, ready for
        /// the next call.
        /// </summary>
        public Fragment(Stream Stream, ref long pos, ref bool end)
        {
            ushort gr=BitConverter.ToUInt16(Utils.BytesAt(Stream, pos+2, 2), 0);
            uint Length = BitConverter.ToUInt32(Utils.BytesAt(Stream, pos + 4, 4), 0);
            Data = new StreamWrapper(Stream, pos + 8, Length);
            end = (gr == 0xE000) ? false : true;
            pos = pos+8 + Length;
        }

        public long Length
        {
            get { return Data.Length; }
        }

        public Stream Stream
        {
            get { return Data; }
        }

        /// <summary>
        /// The copy is shallow, so it shares the same Data stream and its position with the
        /// original.
        /// </summary>
        public Fragment Clone()
        {
            return MemberwiseClone() as Fragment;
        }
    }
}
