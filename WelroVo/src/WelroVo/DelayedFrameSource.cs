/*
 * Leaves uncompressed pixel data in the source file rather than in memory. WriteFrame records
 * where the pixel bytes start and skips past them. ReadFrame later seeks back to fetch one frame,
 * trying the cache first, reading by sample width, expanding 4:2:2 if needed and caching the
 * result.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Internal;

/// <summary>
/// Uncompressed pixel data of a seekable top-level file, read from the file when a frame is asked
/// for; big endian data is swapped on the way.
/// </summary>
internal class DelayedFrameSource : PixelDataWriter
{
    ByteStream DelayedStream;
    /// <summary>
    /// Byte distance between frames. Zero means it is not yet known, and it is filled from the
    /// native frame length on first read.
    /// </summary>
    long MappedFrameOffset;
    long MappedStartOffset;
    bool isBigEndian;

    internal override DecodedFrame ReadFrame(int frame, DicomDataSet parent, PixelRequest request, bool Cache)
    {
        Array da;
        Utils.CheckFrame(frame, parent);

        if (TryGetFrame(frame, out DecodedFrame r, request, parent))
            return r;

        if (MappedFrameOffset == 0)
            MappedFrameOffset = parent.NativeFrameLength;

        // Frames are numbered from one. For example, start 1000 and frame length 512 put frame 3
        // at 1000 + 2 × 512 = 2024.
        long position = MappedStartOffset + (frame - 1) * MappedFrameOffset;
        // Sample width picks the element type. Wider data reads byte length divided by width
        // elements, and a swap size is passed only when the data is big endian.
        if (parent.BitsAllocated <= 8)
            da = Utils.BytesAt(DelayedStream, position, parent.NativeFrameLength);
        else if (parent.BitsAllocated <= 16)
            da = Utils.ShortsAt(DelayedStream, position, (uint)parent.NativeFrameLength / 2, isBigEndian ? 2u : 0u);
        else
            da = Utils.IntsAt(DelayedStream, position, (uint)parent.NativeFrameLength / 4, isBigEndian ? 4u : 0u);

        if (parent.ShouldBe422)
        {
            // Only 8-bit data can be expanded from 4:2:2. Wider samples raise an
            // unsupported-format error.
            if (da is byte[])
                da = Expand422(da as byte[], parent);
            else
                throw new DicomException(DicomError.UnsupportedFormat, parent.EffectivePhotometricInterpretation);
        }

        DecodedFrame pc = new DecodedFrame(da, parent);
        CacheFrame(pc, frame, parent.FrameCount, parent, request, Cache);
        return pc;
    }

    internal override FrameReader Clone(bool deep)
    {
        DelayedFrameSource p = MemberwiseClone() as DelayedFrameSource;
        if (deep)
        {
            // The copy takes its own reference on the shared file, so closing one copy leaves the
            // other readable.
            if (DelayedStream != null && p != null)
                p.DelayedStream = DelayedStream.Copy();
            ResetFrameCache(p);
        }
        return p;
    }

    internal override long GetFrameSize(DicomDataSet Parent)
    {
        // Counts whole frames from the pixel start to the stream end. For example, length 5096,
        // start 1000 and frame length 1024 give 4.
        return (DelayedStream.Length - MappedStartOffset) / Parent.NativeFrameLength;
    }

    internal override uint WriteFrame(DicomStreamBase a, ProcessPhase d, DicomDataSet parent, uint len)
    {
        // Odd lengths are rounded up, so 511 becomes 512.
        if ((len & 1) != 0)
            len++;

        switch (d)
        {
            case ProcessPhase.Unset:
                // Only StreamPixelData can be deferred. Any other stream reports zero bytes
                // consumed.
                StreamPixelData s = a as StreamPixelData;
                if (s == null)
                    return 0;
                isBigEndian = a.IsExplicitVr; // the stream's big-endian flag
                DelayedStream = new ByteStream(s.OpenStream());
                MappedStartOffset = s.Position;
                MappedFrameOffset = 0;
                s.Position += len;
                s.SetEndPosition(s.Position, d);
                return len;

            case ProcessPhase.Pending:
            case ProcessPhase.Finished:
                return TransferFrames(a, d, parent);

            default:
                return len;
        }
    }

    protected override void WriteFrameSequence(int frameCount, DicomDataSet dicomDataSet) { }

    protected override void WriteFrame(Array pixels, int frame, DicomDataSet dicomDataSet) { }

    protected override void WriteAllFrames(DicomDataSet dicomDataSet) { }

    protected override void WriteSequenceFrames(Array[] frames, DicomDataSet dicomDataSet) { }
}
