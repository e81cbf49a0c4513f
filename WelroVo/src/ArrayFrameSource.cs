/*
 * Keeps a data set's pixel data as one in-memory array, with byte, ushort or uint elements chosen
 * by bytes per sample. Writes take the array from a pool, allocating on first use, and block-copy
 * each encoded frame into it at a fixed byte offset, or they adopt a caller's typed array when it
 * is large enough. Reads copy one frame's elements into a new FrameBuffer, return the whole array,
 * or count the whole frames it holds. Clones share the array unless CopyData is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Internal;

internal class ArrayFrameSource : PixelDataWriter
{
    protected Array Buffer;

    #region Protected Methods

    protected override void WriteFrameSequence(int FrameCount, DicomDataSet DataSet)
    {
        // Rounds bits up to whole bytes, e.g. 12 bits allocated gives (12 + 7) / 8 = 2, so a
        // ushort array is taken.
        var bytesPerSample = (DataSet.BitsAllocated + 7) / 8;
        var sampleCount = (uint)(FrameCount * DataSet.PixelsPerFrame * DataSet.Planes);

        switch (bytesPerSample)
        {
            // The byte count is rounded up to even, e.g. 5 samples give 6; widths other than 1, 2
            // or 4 bytes allocate nothing and leave Buffer as it was.
            case 1: Buffer = DicomGlobal.GetPooledArray<byte>((sampleCount + 1u) & -2L); break;
            case 2: Buffer = DicomGlobal.GetPooledArray<ushort>((long)sampleCount); break;
            case 4: Buffer = DicomGlobal.GetPooledArray<uint>((long)sampleCount); break;
        }
    }

    protected override void WriteFrame(Array EncodedData, int FrameNumber, DicomDataSet DataSet)
    {
        if (Buffer == null)
            WriteFrameSequence(DataSet.FrameCount, DataSet);

        // Offsets are in bytes and FrameNumber counts from zero here, e.g. frame 2 of 512-byte
        // frames lands at byte 1024.
        System.Buffer.BlockCopy(EncodedData, 0, Buffer, (int)(FrameNumber * (long)DataSet.NativeFrameLength), (int)DataSet.NativeFrameLength);
    }

    protected override void WriteAllFrames(DicomDataSet DataSet)
    {
    }

    protected override void WriteSequenceFrames(Array[] DataFragments, DicomDataSet DataSet)
    {
        for (var Frame = 0; Frame < DataFragments.Length; Frame++)
            WriteFrame(DataFragments[Frame], Frame, DataSet);
    }

    #endregion

    #region Internal Methods

    internal override FrameReader Clone(bool CopyData)
    {
        var pd = MemberwiseClone() as ArrayFrameSource;
        if (CopyData)
        {
            pd.Buffer = Buffer.Clone() as Array;
            FrameReader.ResetFrameCache(pd);
        }
        return pd;
    }

    /// <summary>
    /// Returns the stored array itself, so changes the caller makes show up in this source.
    /// </summary>
    internal override Array ReadAllFrames(DicomDataSet DataSet) => Buffer;

    internal override long GetFrameSize(DicomDataSet DataSet)
    {
        long? length = Buffer == null ? null : System.Buffer.ByteLength(Buffer);
        long frameLength = DataSet.ExpandedFrameLength;
        // Whole frames only, e.g. 10 bytes over a 4-byte frame gives 2; a null Buffer gives 0.
        return (length / frameLength).GetValueOrDefault();
    }

    /// <summary>
    /// Picks the output buffer by the stored element type and turns the byte frame length into an
    /// element count, e.g. a 1024-byte frame of ushort samples becomes 512 elements.
    /// </summary>
    internal override DecodedFrame ReadFrame(int FrameNumber, DicomDataSet DataSet, PixelRequest options, bool IsCached)
    {
        FrameBuffer pd;
        var length = DataSet.ExpandedFrameLength;

        if (Buffer is byte[])
        {
            pd = new FrameBuffer { ByteBuffer = new PixelBuffer<byte>(length) };
        }
        else if (Buffer.GetValue(0) is ushort)
        {
            length /= 2u;
            pd = new FrameBuffer { UShortBuffer = new PixelBuffer<ushort>(length) };
        }
        else if (Buffer.GetValue(0) is short)
        {
            length /= 2u;
            pd = new FrameBuffer { UShortBuffer = new PixelBuffer<ushort>(length) };
        }
        else if (Buffer is ushort[])
        {
            length /= 2u;
            pd = new FrameBuffer { UShortBuffer = new PixelBuffer<ushort>(length) };
        }
        else if (Buffer is uint[])
        {
            length /= 4u;
            pd = new FrameBuffer { UIntBuffer = new PixelBuffer<uint>(length) };
        }
        else
        {
            return null;
        }

        // Here FrameNumber counts from one, e.g. frame 2 with 512-element frames starts at element
        // 512.
        Array.Copy(Buffer, (FrameNumber - 1) * length, pd.Data, 0L, (long)length);
        return new DecodedFrame(pd, DataSet);
    }

    internal override void WriteBufferedFrame(DecodedFrame p, int x, int overlayGroup, DicomDataSet DataSet, PixelRequest options)
    {
    }

    internal override uint WriteFrame(DicomStreamBase Transcoder, ProcessPhase SourceTransferSyntax, DicomDataSet DataSet, uint ExistingFrameLength)
    {
        var FrameNumber = 0;
        if (SourceTransferSyntax != ProcessPhase.Unset)
            return base.WriteFrame(Transcoder, SourceTransferSyntax, DataSet, ExistingFrameLength);

        WriteFrameSequence(DataSet.FrameCount, DataSet);
        // Total length over all frames, rounded up to even, e.g. 3 frames of 5 bytes give 15, then
        // 16.
        var ExpandedFrameLength = (uint)((long)DataSet.NativeFrameLength * DataSet.FrameCount + 1L & -2L);
        return Transcoder.TransferValue(SourceTransferSyntax, Buffer, ref FrameNumber, ExpandedFrameLength, WorkflowState.Idle, GetOffsetSize());
    }

    internal override void WriteTypedPixels<T>(T[] Pixels, DicomDataSet DataSet)
    {
        var frameLength = DataSet.ExpandedFrameLength;
        var frameCount = DataSet.FrameCount;
        var elementSize = Marshal.SizeOf(typeof(T));
        // Elements needed for all frames, e.g. 2 frames of 1024 bytes with a 2-byte T need 1024.
        var required = (uint)(frameCount * (long)frameLength / elementSize);

        if (Pixels.Length < required)
        {
            base.WriteTypedPixels(Pixels, DataSet);
            return;
        }
        // The caller's array is kept, not copied, so later changes to it show through.
        Buffer = Pixels;
    }

    #endregion
}
