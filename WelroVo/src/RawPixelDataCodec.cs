/*
 * Keeps uncompressed pixel data as one byte array, fills it from a stream and unpacks single
 * frames from it. WriteFrame in phase Unset sizes and reads the value, sending bytes beyond the
 * computed length to a throwaway buffer, while Pending and Finished pass the whole array through
 * TransferFrames. ReadFrame later walks that same pixelData bit by bit for monochrome draw types,
 * or three bytes per pixel for YBR types. Frames handed in one at a time go into a separate array
 * that WriteFrameSequence must create first.
 */
using System;
using System.Drawing;
using WelroVo;
using WelroVo.Internal;

internal class RawPixelDataCodec : PixelDataWriter
{
    /// <summary>
    /// Per-frame arrays stored by the array-based WriteFrame overload; null until
    /// WriteFrameSequence runs.
    /// </summary>
    System.Array[] frames;
    /// <summary>
    /// Raw bytes of every frame back to back; ReadFrame, TransferFrames and GetFrameSize all read
    /// this buffer.
    /// </summary>
    protected byte[] pixelData;

    protected override uint TransferFrames(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataset)
    {
        int index = 0;
        uint wantedSize = ComputeFrameLength(dataset, stream.TransferSyntax);
        return stream.TransferValue(phase, pixelData, ref index, wantedSize, WorkflowState.Idle, GetOffsetSize());
    }

    internal override uint ComputeFrameLength(DicomDataSet dataset, string syntax)
    {
        // Rounds the total bit count up to whole bytes, then clears the low bit so the length is
        // even: 100 bits gives (100 + 15) / 8 = 14, and 14 & ~1 = 14.
        return (uint)(((long)(ulong)dataset.BasicExpandedFrameLengthInBits * dataset.FrameCount + 15L) / 8L & ~1L);
    }

    internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataset, uint compressesSize)
    {
        uint result = 0;
        int nFrames = dataset.FrameCount;
        int index = 0;
        uint wantedSize = ComputeFrameLength(dataset, stream.TransferSyntax);
        bool tooShort = true;

        DicomReaderBase reader = stream as DicomReaderBase;
        if (reader != null)
        {
            // When reading, the bytes left in the element decide whether the declared size can be
            // trusted over the computed one.
            long endPosition = reader.ReadEndPosition();
            long startPosition = phase == ProcessPhase.Unset ? stream.Position : stream.ByteCount;
            uint wantedSize2 = (uint)(endPosition - startPosition);
            tooShort = wantedSize2 < compressesSize;
            if (!tooShort)
                wantedSize = compressesSize;
        }

        // Error 502 is raised only when the declared size is below the computed length and the
        // stream cannot supply the declared size either.
        if (compressesSize < wantedSize && tooShort)
            throw new DicomException(502);

        switch (phase)
        {
            case ProcessPhase.Unset:
                WriteFrameSequence(nFrames, dataset);
                pixelData = DicomMediaUtilities.CreateArray<byte>(compressesSize);
                result += stream.TransferValue(phase, pixelData, ref index, wantedSize, WorkflowState.Idle, GetFragmentCount(dataset));
                // Bytes past the computed length are consumed into a scratch array so the stream
                // ends after the element: with wantedSize 4 and compressesSize 6, 4 bytes go to
                // pixelData and 2 to the scratch array.
                if (wantedSize < compressesSize)
                {
                    byte[] dummy = DicomMediaUtilities.CreateArray<byte>(compressesSize - wantedSize);
                    index = 0;
                    result += stream.TransferValue(phase, dummy, ref index, compressesSize - wantedSize, WorkflowState.Idle, 0u);
                }
                break;

            case ProcessPhase.Pending:
            case ProcessPhase.Finished:
                result += TransferFrames(stream, phase, dataset);
                break;

            default:
                // Other phases move nothing and report the declared size as handled.
                result += compressesSize;
                break;
        }
        return result;
    }

    protected override void WriteFrameSequence(int numFrames, DicomDataSet dataset)
    {
        frames = new System.Array[numFrames];
    }

    protected override void WriteAllFrames(DicomDataSet dataset)
    {
        throw new NotSupportedException();
    }

    protected override void WriteSequenceFrames(System.Array[] frames, DicomDataSet dataset)
    {
        throw new NotSupportedException();
    }

    protected override void WriteFrame(System.Array data, int frameNr, DicomDataSet dataSet)
    {
        // Throws if WriteFrameSequence has not allocated frames or frameNr is outside its range.
        frames[frameNr] = data;
    }

    internal override DecodedFrame ReadFrame(int frameNr, DicomDataSet dataSet, PixelRequest pixelRequest, bool cooked)
    {
        DrawType drawType = dataSet.GetDrawType();
        Size size = dataSet.Size;
        int numPixels = checked(size.Width * size.Height);
        int bitsAllocated = dataSet.BitsAllocated;
        // Frame numbers count from 1; checked arithmetic throws OverflowException rather than
        // wrapping for very large frames.
        int bitsPerFrame = checked(numPixels * (frameNr - 1) * bitsAllocated);
        ulong buffer = 0;
        int srcPos = bitsPerFrame / 8;
        // Shift is zero or negative here; the loop below drops the leading bits of a frame that
        // begins mid-byte.
        int shift = srcPos * 8 - bitsPerFrame;
        ulong mask = (1UL << bitsAllocated) - 1;

        while (shift < 0 && srcPos < pixelData.Length)
        {
            buffer |= ((ulong)pixelData[srcPos++] >> -shift);
            shift += 8;
        }

        switch (drawType)
        {
            case DrawType.MONO8:
                {
                    byte[] dst = DicomMediaUtilities.CreateByteArray(numPixels);
                    int dest = 0;
                    for (int i = 0; i < numPixels; i++)
                    {
                        // Refill the bit buffer to at least 32 bits, then take the lowest
                        // bitsAllocated bits as one sample. With 12 bits and bytes AB CD, the
                        // first sample is 0xDAB.
                        while (shift < 32 && srcPos < pixelData.Length)
                        {
                            buffer |= ((ulong)pixelData[srcPos++] << shift);
                            shift += 8;
                        }
                        // The cast keeps only the low 8 bits of each sample.
                        dst[dest++] = (byte)(buffer & mask);
                        buffer >>= bitsAllocated;
                        shift -= bitsAllocated;
                    }
                    return new DecodedFrame(dst, dataSet);
                }
            case DrawType.MONO32:
                {
                    PixelBuffer<uint> dst = new PixelBuffer<uint>(numPixels);
                    int dest = 0;
                    for (int i = 0; i < numPixels; i++)
                    {
                        while (shift < 32 && srcPos < pixelData.Length)
                        {
                            buffer |= ((ulong)pixelData[srcPos++] << shift);
                            shift += 8;
                        }
                        dst.Data[dest++] = (uint)(buffer & mask);
                        buffer >>= bitsAllocated;
                        shift -= bitsAllocated;
                    }
                    return new DecodedFrame(dst, dataSet);
                }
            case DrawType.YBR:
            case DrawType.YBR_ICT:
                {
                    byte[] img = DicomMediaUtilities.CreateByteArray(numPixels * 3);
                    // This path indexes whole bytes, three per pixel, without using bitsAllocated
                    // or the bit buffer.
                    int frameStart = numPixels * 3 * (frameNr - 1);
                    for (int i = 0; i + 2 < numPixels * 3 && frameStart + i + 2 < pixelData.Length; i += 3)
                    {
                        int R = pixelData[frameStart + i];
                        int G = pixelData[frameStart + i + 1] - 128;
                        int B = pixelData[frameStart + i + 2] - 128;

                        // Fixed-point coefficients in thousandths: bytes (100, 128, 228) give G 0
                        // and B 100, so outputs 240, 29 and 100.
                        img[i] = DicomMediaUtilities.ClampToByte(R + (1402 * B) / 1000);
                        img[i + 1] = DicomMediaUtilities.ClampToByte(R - (344 * G) / 1000 - (714 * B) / 1000);
                        img[i + 2] = DicomMediaUtilities.ClampToByte(R + (1772 * G) / 1000);
                    }
                    if (dataSet.ShouldBe422)
                        img = Expand422(img, dataSet);
                    return new DecodedFrame(img, dataSet);
                }
            default:
                return null;
        }
    }

    internal override FrameReader Clone(bool forPixelLinker)
    {
        RawPixelDataCodec clone = (RawPixelDataCodec)this.MemberwiseClone();
        clone.frames = null;
        if (forPixelLinker)
            clone.pixelData = (byte[])pixelData.Clone();
        return clone;
    }

    internal override long GetFrameSize(DicomDataSet dataSet)
    {
        int len = 0;
        switch (pixelData)
        {
            case null:
                switch (frames)
                {
                    case null:
                        len = 0;
                        break;
                    default:
                        len = frames.Length;
                        break;
                }
                break;
            default:
                len = pixelData.Length;
                break;
        }
        // Counts frames by rounding up: 1000 bytes with an expanded frame length of 400 gives 3.
        // When pixelData is null the length of frames is used instead of a byte count.
        return (long)Math.Ceiling(len / (float)(dataSet.ExpandedFrameLength));
    }
}
