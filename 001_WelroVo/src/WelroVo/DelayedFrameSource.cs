using System;
using System.IO;
using WelroVo.Internal;
using WelroVo.IO;

namespace WelroVo
{
    /// <summary>
    /// Serves uncompressed frames by reading them from a shared stream each time they are needed,
    /// rather than holding all pixel data in memory.
    /// </summary>
    internal class CPixelDataUncompressedSeekableMemory : CPixelDataUncompressedMemoryBase
    {
        CRefCountedStream DelayedStream;
        long MappedFrameOffset;
        long MappedStartOffset;
        bool isBigEndian;

        public CPixelDataUncompressedSeekableMemory(CAssociationBase a)
        {
            isBigEndian = a.IsBigEndian;
        }

        internal override PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, PixelRequest request, bool Cache)
        {
            Array da;
            Utils.CheckFrame(frame, parent);

            if (Cached(frame, out PixelContent r, request, parent))
                return r;

            // A zero frame stride means none was set, so frames are taken as packed back to back
            // at the native frame length.
            if (MappedFrameOffset == 0)
                MappedFrameOffset = parent.NativeFrameLength;

            if (parent.BitsAllocated <= 8)
            {
                // Frame numbers are 1-based, so frame 3 with a 1000-byte stride starts at
                // MappedStartOffset + 2000.
                da = Utils.BytesAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, parent.NativeFrameLength);
            }
            else if (parent.BitsAllocated <= 16)
            {
                // Words are read as half the frame's byte length. The final argument is 2 only for
                // big-endian sources.
                da = 
                    isBigEndian ?
                    Utils.ShortsAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, (uint)parent.NativeFrameLength / 2, 2) :
                    Utils.ShortsAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, (uint)parent.NativeFrameLength / 2, 0);
            }
            else
            {
                da = 
                    isBigEndian ?
                    Utils.IntsAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, (uint)parent.NativeFrameLength / 4, 4) :
                    Utils.IntsAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, (uint)parent.NativeFrameLength / 4, 0);
            }

            // Only 8-bit data can be expanded from 4:2:2. Wider samples in this layout are
            // rejected.
            if (parent.ShouldBe422)
            {
                if ((object)da is byte[])
                    da = CPixelDataUncompressed.Expand422(da as byte[], parent);
                else
                    throw new DicomException(DicomExceptionCode.NotSupported, parent.EffectivePhotometricInterpretation);
            }

            PixelContent pc = new PixelContent(da, parent);

            CacheResult(pc, frame, parent.FrameCount, parent, request, Cache);
            return pc;
        }

        internal override CPixelData Clone(bool deep)
        {
            CPixelDataUncompressedSeekableMemory p = MemberwiseClone() as CPixelDataUncompressedSeekableMemory;
            if (deep)
            {
                // A deep clone shares the same underlying stream but takes its own reference, so
                // the file stays open until both copies close it.
                if (DelayedStream != null && p != null)
                    p.DelayedStream = DelayedStream.Copy();

                CPixelData.ClearCacheForClone(p);
            }

            return p;
        }

        internal override long ActualFrameCount(DicomDataSet Parent)
        {
            // Any trailing bytes that do not fill a whole frame are not counted.
            return (DelayedStream.Length - MappedStartOffset) / Parent.NativeFrameLength;
        }

        internal override uint Transfer(CAssociationBase a, Direction d, DicomDataSet parent, uint len)
        {
            CAssociationStore s = null;
            uint totalBytes = 0;

            // Odd lengths are padded to the next even byte, so 7 is handled as 8.
            if ((len & 1) != 0)
                len++;

            switch (d)
            {
                case Direction.READ:
                    s = a as CAssociationStore;
                    if (s == null)
                        break;

                    // The parent's open file is used when present. Otherwise a copy of the
                    // association stream is taken so it can be read later.
                    System.IO.Stream t = parent.OurFileStream;

                    if (t == null)
                        t = s.StreamCopy();

                    // The pixel data begins at the current input position. A stride of 0 defers
                    // the stride to the first frame read.
                    SetDelayedStream(t, s.totalin, 0);
                    var l=len;
                    s.totalin += l;

                    if (s.MoreMessage())
                    {
                        // The pixel bytes are skipped rather than read, and reading resumes just
                        // past them.
                        s.Seek(MappedStartOffset + l, d);
                        s.ReadBlock(DataType.DATA, 16);
                    }

                    totalBytes += l;
                    break;

                case Direction.WRITE:
                case Direction.MOCKWRITE:
                   totalBytes += WriteUncompressed(a, d, parent);
                    break;

                default:
                    totalBytes += len;
                    break;
            }

            return totalBytes;
        }

        void SetDelayedStream(Stream s, long StartOffset, long FrameOffset)
        {
            DelayedStream = new CRefCountedStream(s);
            MappedStartOffset = StartOffset;
            MappedFrameOffset = FrameOffset;
        }	
    }
}
