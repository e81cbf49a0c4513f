/*
 * Turns pixel values into per-frame writes, either from in-memory arrays handed to Notify or from
 * a stream read through WriteFrame(stream, ...). Notify flattens each supported array shape into a
 * one-dimensional buffer, and WriteTypedPixels checks that buffer's length against the data set
 * and splits it into frames. Both paths call WriteFrameSequence once with the frame count and then
 * WriteFrame once per zero-based frame. WriteAllFrames follows only when the buffer matched native
 * frame lengths, or when ShouldBe422 is set on the stream path. Subclasses decide where the frames
 * go.
 */
using System;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelDataWriter : FrameWriterBase, IDataSetNotifier {
    protected PixelDataWriter() {
    }

    /// <summary>
    /// Called once with the number of frames, before any WriteFrame call for those frames.
    /// </summary>
    protected abstract void WriteFrameSequence(int frameCount, DicomDataSet dicomDataSet);

    /// <summary>
    /// Receives one frame's pixel array with a zero-based frame index.
    /// </summary>
    protected abstract void WriteFrame(Array pixels, int frame, DicomDataSet dicomDataSet);

    /// <summary>
    /// Called after all frames have been passed to WriteFrame, only on the native-length or
    /// ShouldBe422 paths.
    /// </summary>
    protected abstract void WriteAllFrames(DicomDataSet dicomDataSet);

    /// <summary>
    /// Used only by Notify, for an array of per-frame arrays whose count already equals the data
    /// set's FrameCount.
    /// </summary>
    protected abstract void WriteSequenceFrames(Array[] frames, DicomDataSet dicomDataSet);

    /// <summary>
    /// Dispatches on the runtime type of pixels; the copy flag affects only byte[] input, and any
    /// type not listed below throws.
    /// </summary>
    public void Notify(object pixels, string name, DicomDataSet dicomDataSet, bool copy) {
        byte[] bytes = pixels as byte[];
        // Per-frame arrays skip flattening and length checks and go straight to
        // WriteSequenceFrames.
        if (pixels is Array[]) {
            Array[] frames = pixels as Array[];
            if (frames.Length != dicomDataSet.FrameCount) {
                throw new DicomException((DicomStreamBase)null, 503);
            }
            this.WriteSequenceFrames(frames, dicomDataSet);
            return;
        }
        // Without copy, the caller's own array is passed on to WriteTypedPixels.
        if (pixels is byte[] && !copy) {
            this.WriteTypedPixels(bytes, dicomDataSet);
            return;
        }
        if (pixels is byte[]) {
            int length = bytes.Length;
            byte[] buffer = DicomMediaUtilities.CreateByteArray(length);
            Array.Copy(bytes, buffer, length);
            this.WriteTypedPixels(buffer, dicomDataSet);
            return;
        }
        // Flattening lets the first index vary fastest: for a [2,3] array the order is [0,0],
        // [1,0], [0,1], [1,1], [0,2], [1,2].
        if (pixels is byte[,]) {
            byte[,] b = pixels as byte[,];
            byte[] buffer = DicomMediaUtilities.CreateByteArray(b.Length);
            int index = 0;
            for (int i = b.GetLowerBound(1); i <= b.GetUpperBound(1); i++) {
                for (int j = b.GetLowerBound(0); j <= b.GetUpperBound(0); j++) {
                    buffer[index++] = b[j, i];
                }
            }
            this.WriteTypedPixels(buffer, dicomDataSet);
            return;
        }
        // Same order for three dimensions: the first index is innermost and the last index is
        // outermost.
        if (pixels is byte[,,]) {
            byte[,,] b = pixels as byte[,,];
            byte[] buffer = DicomMediaUtilities.CreateByteArray(b.Length);
            int index = 0;
            for (int i = b.GetLowerBound(2); i <= b.GetUpperBound(2); i++) {
                for (int j = b.GetLowerBound(1); j <= b.GetUpperBound(1); j++) {
                    for (int k = b.GetLowerBound(0); k <= b.GetUpperBound(0); k++) {
                        buffer[index++] = b[k, j, i];
                    }
                }
            }
            this.WriteTypedPixels(buffer, dicomDataSet);
            return;
        }
        // One-dimensional ushort and uint arrays are passed as they are, whatever the copy flag
        // says.
        if (pixels is ushort[]) {
            this.WriteTypedPixels(pixels as ushort[], dicomDataSet);
            return;
        }
        if (pixels is ushort[,]) {
            ushort[,] values = pixels as ushort[,];
            ushort[] buffer = DicomMediaUtilities.CreateUInt16Array(values.Length);
            int index = 0;
            for (int i = values.GetLowerBound(1); i <= values.GetUpperBound(1); i++) {
                for (int j = values.GetLowerBound(0); j <= values.GetUpperBound(0); j++) {
                    buffer[index++] = values[j, i];
                }
            }
            this.WriteTypedPixels(buffer, dicomDataSet);
            return;
        }
        if (pixels is ushort[,,]) {
            ushort[,,] values = pixels as ushort[,,];
            ushort[] buffer = DicomMediaUtilities.CreateUInt16Array(values.Length);
            int index = 0;
            for (int i = values.GetLowerBound(2); i <= values.GetUpperBound(2); i++) {
                for (int j = values.GetLowerBound(1); j <= values.GetUpperBound(1); j++) {
                    for (int k = values.GetLowerBound(0); k <= values.GetUpperBound(0); k++) {
                        buffer[index++] = values[k, j, i];
                    }
                }
            }
            this.WriteTypedPixels(buffer, dicomDataSet);
            return;
        }
        if (pixels is uint[]) {
            this.WriteTypedPixels(pixels as uint[], dicomDataSet);
            return;
        }
        if (pixels is uint[,]) {
            uint[,] values = pixels as uint[,];
            uint[] buffer = DicomMediaUtilities.CreateUInt32Array(values.Length);
            int index = 0;
            for (int i = values.GetLowerBound(1); i <= values.GetUpperBound(1); i++) {
                for (int j = values.GetLowerBound(0); j <= values.GetUpperBound(0); j++) {
                    buffer[index++] = values[j, i];
                }
            }
            this.WriteTypedPixels(buffer, dicomDataSet);
            return;
        }
        if (pixels is uint[,,]) {
            uint[,,] values = pixels as uint[,,];
            uint[] buffer = DicomMediaUtilities.CreateUInt32Array(values.Length);
            int index = 0;
            for (int i = values.GetLowerBound(2); i <= values.GetUpperBound(2); i++) {
                for (int j = values.GetLowerBound(1); j <= values.GetUpperBound(1); j++) {
                    for (int k = values.GetLowerBound(0); k <= values.GetUpperBound(0); k++) {
                        buffer[index++] = values[k, j, i];
                    }
                }
            }
            this.WriteTypedPixels(buffer, dicomDataSet);
            return;
        }
        throw new DicomException((DicomStreamBase)null, 26);
    }

    /// <summary>
    /// This writer never supplies decoded frames, so callers always get false and a null frame.
    /// </summary>
    internal override bool TryGetFrame(int frame, out DecodedFrame frameData, PixelRequest request, DicomDataSet dicomDataSet) {
        frameData = null;
        return false;
    }

    /// <summary>
    /// The incoming frame number is one-based and is shifted to the zero-based index that
    /// WriteFrame expects.
    /// </summary>
    internal virtual void WriteBufferedFrame(DecodedFrame frameData, int frame, int bytes, DicomDataSet dicomDataSet, PixelRequest request) {
        this.WriteFrame(frameData.GetArray(), frame - 1, dicomDataSet);
    }

    /// <summary>
    /// Accepts the buffer only if its byte size, rounded up to even, equals either all expanded
    /// frames or all native frames, each also rounded up to even.
    /// </summary>
    internal virtual void WriteTypedPixels<T>(T[] buffer, DicomDataSet dicomDataSet) where T : struct {
        uint nativeFrameLength = dicomDataSet.NativeFrameLength;
        uint expandedFrameLength = dicomDataSet.ExpandedFrameLength;
        int frameCount = dicomDataSet.FrameCount;
        int elementSize = Marshal.SizeOf(typeof(T));
        uint frameLength;
        bool isNative;
        // Example: 3 frames of 5 expanded bytes gives 15, rounded to 16; a byte buffer of 15 or 16
        // elements, or a ushort buffer of 8 elements, matches.
        bool lengthMatches = (frameCount * (long)expandedFrameLength + 1L & -2L) == (buffer.Length * elementSize + 1 & -2);
        if (lengthMatches) {
            frameLength = expandedFrameLength;
            isNative = false;
        } else {
            // A buffer that does not fit all expanded frames is accepted only if it matches the
            // native length of all frames.
            lengthMatches = (frameCount * (long)nativeFrameLength + 1L & -2L) == (buffer.Length * elementSize + 1 & -2);
            frameLength = nativeFrameLength;
            isNative = true;
        }
        if (!lengthMatches) throw new DicomException(501);
        this.WriteFrameSequence(frameCount, dicomDataSet);
        // A single frame gets the whole buffer, including any padding element, without slicing.
        if (frameCount == 1) {
            this.WriteFrame(buffer, 0, dicomDataSet);
        } else {
            for (int i = 0; i < frameCount; i++) {
                // Each frame is a fresh slice of frameLength / elementSize elements taken at frame
                // i's offset in the buffer.
                T[] frameBuffer = DicomMediaUtilities.CreateArray<T>((long)frameLength / elementSize);
                DicomMediaUtilities.CopyArray(buffer, i * (long)frameLength / elementSize, frameBuffer, 0, (long)frameLength / elementSize);
                this.WriteFrame(frameBuffer, i, dicomDataSet);
            }
        }
        // WriteAllFrames runs only when the expanded-length test failed and the native-length test
        // passed.
        if (isNative) {
            this.WriteAllFrames(dicomDataSet);
        }
    }

    /// <summary>
    /// Reads the pixel value from the stream frame by frame, returns the number of bytes counted as
    /// written, and checks the declared length first.
    /// </summary>
    internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dicomDataSet, uint length) {
        bool shouldBe422 = dicomDataSet.ShouldBe422;
        uint frameLength = dicomDataSet.NativeFrameLength;
        int frameCount = dicomDataSet.FrameCount;
        uint expectedLength;
        // Data of one bit or less is measured in bits and rounded up to whole bytes, then down to
        // even; for example, 100 bits × 3 frames gives (300 + 15) / 8 = 39, and then 38.
        if (dicomDataSet.BitsAllocated <= 1) {
            expectedLength = (uint)(((long)dicomDataSet.BasicExpandedFrameLengthInBits * frameCount + 15L) / 8L & -2L);
        } else {
            // Otherwise the total is the native frame length times the frame count, rounded up to
            // even, so 3 × 5 = 15 becomes 16.
            expectedLength = (uint)((long)frameLength * frameCount + 1L & -2L);
        }
        // A short value marks the writer as cached and throws when the ValidatePixelLength setting
        // (default 1) is nonzero and stream.Stage() is at most 0; otherwise it logs a warning and
        // treats the whole value as one frame.
        if (length < expectedLength) {
            IsCached = true;
            if (DicomGlobal.GetRegWord("ValidatePixelLength", 1) != 0 && stream.Stage() <= 0) {
                throw new DicomException(502);
            }
            DicomLogger.LogMessage((ILogTarget)stream, LogLevel.WARNING, "Pixel data appears short");
            frameLength = length;
            frameCount = 1;
        }
        uint written = 0u;
        // Any phase other than the first skips frame reading. Pending and Finished go through TransferFrames;
        // every other phase reports the whole length as written.
        if (phase != 0) {
            if (phase == ProcessPhase.Pending || phase == ProcessPhase.Finished) {
                written += this.TransferFrames(stream, phase, dicomDataSet);
            } else {
                written += length;
            }
            return written;
        }
        // Only the initial phase reaches this point, and the short-length check above has already
        // run for every phase.
        this.WriteFrameSequence(frameCount, dicomDataSet);
        for (int frame = 0; frame < frameCount; frame++) {
            Array frameBuffer;
            // The element type of the frame buffer follows BitsAllocated: uint above 16, ushort
            // from 9 to 16, and byte at 8 or below, with the element count being frameLength
            // divided by the element size.
            if (dicomDataSet.BitsAllocated > 8) {
                if (dicomDataSet.BitsAllocated > 16) {
                    frameBuffer = DicomMediaUtilities.CreateArray<uint>(frameLength / 4u);
                } else {
                    frameBuffer = DicomMediaUtilities.CreateArray<ushort>(frameLength / 2u);
                }
            } else {
                frameBuffer = DicomMediaUtilities.CreateArray<byte>(frameLength);
            }
            int offset = 0;
            // The last argument is 0 when the stream is not explicit VR, and otherwise 1 for 8
            // bits or fewer and 2 above.
            written += stream.TransferValue(phase, frameBuffer, ref offset, frameLength, WorkflowState.Idle, stream.IsExplicitVr ? (dicomDataSet.BitsAllocated <= 8 ? 1u : 2u) : 0u);
            this.WriteFrame(frameBuffer, frame, dicomDataSet);
        }
        // Bytes past the last full frame, such as the 16th byte when three 5-byte frames are
        // stored in 16, are read into a scratch array and counted but not passed to WriteFrame.
        if ((long)frameLength * frameCount < length) {
            byte[] trailing = DicomMediaUtilities.CreateArray<byte>(length - (long)frameLength * frameCount);
            int offset = 0;
            written += stream.TransferValue(phase, trailing, ref offset, (uint)(length - (long)frameLength * frameCount), WorkflowState.Idle, 0u);
        }
        // Uses the ShouldBe422 value read at entry, so WriteAllFrames runs only after every frame
        // and the trailing bytes have been read.
        if (shouldBe422) {
            this.WriteAllFrames(dicomDataSet);
        }
        return written;
    }
}
