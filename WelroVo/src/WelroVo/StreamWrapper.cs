/*
 * Presents a read-only window of a base stream as a seekable stream of its own, starting at a
 * fixed offset and running for a set length. The wrapper keeps its own position. On each read it
 * moves the base stream to the offset plus that position, under a lock on the base, so several
 * wrappers over one base can read without disturbing each other's place. The constructor shortens
 * the window when the base ends early but an 8-byte end tag closes the data, and otherwise rejects
 * the short window.
 */
using System;
using System.IO;
using System.Linq;

// ReSharper disable InconsistentNaming

namespace WelroVo
{
    internal class StreamWrapper : Stream
    {
        private readonly Stream _baseStreamStream;
        private readonly long m_offset;
        private long m_position;
        private readonly long m_length;

        public StreamWrapper(Stream baseStream,
                             long   Offset,
                             long   Length)
        {
            _baseStreamStream = baseStream;
            m_offset = Offset;
            m_length = Length;

            // These are the bytes the base holds past the offset; if there are none, or at least
            // Length, the given length is kept unchanged.
            var restDataLength = _baseStreamStream.Length - m_offset;

            if (restDataLength <= 0)
                return;

            if (restDataLength >= Length)
                return;

            var endtag = new byte[] {0xfe, 0xff, 0xdd, 0xe0, 0, 0, 0, 0};
            // Test to see if this is a  encapsulated  RLE PixelData element  with it's 
            // particular structure which is different from other encapsulated data
            //
            // refering to section A.4 in the 2011 DICOM standard 
            // the encapsulation of RLE compressed data is NOT compliant as the last fragment 
            // (with fragment length 0 ) is NOT followed by a sequence delimiter tag but immediatly 
            // by the next data element.
            long pos = baseStream.Position;
            var last16 = new byte[8];
            // The 8 bytes ending restDataLength past the base's current position are read, then
            // the position is restored so the caller's place in the base is undisturbed.
            var buffer_pos = pos + restDataLength - endtag.Length;
            baseStream.Position = buffer_pos;
            baseStream.Read(last16, 0, 8);
            baseStream.Position = pos;

            if (last16.SequenceEqual(endtag))
            {
                // For example, with base length 1000, offset 900 and Length 200, the rest is 100,
                // so a matching tag makes the window 100 bytes.
                m_length = restDataLength;
                return;
            }

            throw new DicomException(999, "Data is shorter than expected");
        }

        public override bool CanWrite => default;

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override long Length => m_length;

        public override long Position
        {
            get => m_position;
            set => m_position = value;
        }

        public override int Read(byte[] buffer,
                                 int    offset,
                                 int    count)
        {
            int x;
            // The request is clipped to what is left in the window: with Length 100, Position 90
            // and count 50, only 10 bytes are read, and at the end of the window the count becomes
            // 0.
            count = (int) Math.Min(count, Length - Position);

            lock (_baseStreamStream)
            {
                // Setting the base position on every read is what lets the wrapper's own position
                // stay independent of other users of the base stream.
                _baseStreamStream.Position = Position + m_offset;
                x = _baseStreamStream.Read(buffer, offset, count);
            }

            Position += x;
            return x;
        }

        public override void Flush()
        {
            _baseStreamStream.Flush();
        }

        public override long Seek(long   offset,
                                  SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Current:
                    m_position += offset;
                    break;
                case SeekOrigin.Begin:
                    m_position = offset;
                    break;
                case SeekOrigin.End:
                    m_position = Length + offset;
                    break;
            }

            return m_position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer,
                                   int    offset,
                                   int    count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Closing the wrapper also closes the base stream it shares.
        /// </summary>
        public override void Close()
        {
            _baseStreamStream.Close();
        }
    }
}
