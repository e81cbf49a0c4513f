/*
 * Decodes image frames from a data set whose pixel data is stored compressed, and reports frame
 * counts and lengths for writing that data out uncompressed. ReadFrame is the core path. It
 * returns a cached frame if there is one. Otherwise it gets a decompressor for the original
 * transfer syntax and lets it adjust the zoom. For synchronous requests it waits for queued
 * progressive work to finish, then decodes into a new byte buffer. WithFrames reuses ReadFrame to
 * load the chosen frames into an in-memory frame source.
 */
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Drawing;
using System.Collections.Generic;
using WelroVo.InternalCodecs.JPEG2000;

#nullable disable
internal class DecompressingFrameSource : FrameReader
{
  private DicomDataSet dataSet;

  public DecompressingFrameSource(DicomDataSet dataSet)
  {
    // The data set's original transfer syntax is recorded here and later selects the decompressor
    // in ReadFrame.
    this.dataSet = dataSet;
    this.TransferSyntaxUid = dataSet.OriginalTS;
  }

  internal override DecodedFrame ReadFrame(
    int frameIndex,
    DicomDataSet frameDataSet,
    PixelRequest request,
    bool flag)
  {
    IDecompressor decompressor;
    // The lock on the frame data set covers the cache lookup, the decompressor lookup and the zoom
    // change. Decoding happens after the lock is released.
    lock (frameDataSet)
    {
      if (request == null)
        request = new PixelRequest(PixelRequest.FullArea, 1f, RequestType.Synchronous, frameIndex, frameDataSet.Planes);
      if (this.TryGetFrame(frameIndex, out DecodedFrame cachedFrame, request, frameDataSet))
        return cachedFrame;
      decompressor = frameDataSet.GetDecompressor(this.TransferSyntaxUid, frameIndex, true);
      PixelRequest pixelRequest = decompressor.BestRequest(request.Zoom, request.Synchronous, frameDataSet, request.Frame);
      // The decompressor's best request can change the zoom. The caller's request object is
      // updated, so the output size below uses the adjusted zoom.
      request.Zoom = pixelRequest.Zoom;
    }
    Size size = request.GetOutputSize(frameDataSet);
    // Bytes per frame are output width × height × components × bytes per sample. For example, 512
    // × 512 × 1 × 2 gives 524288.
    byte[] pixelBuffer = new byte[size.Width * size.Height * request.Components * frameDataSet.Bytes];
    DecompressionArguments args = new DecompressionArguments(frameDataSet, null, pixelBuffer, frameDataSet.OriginalTS, request, frameIndex, frameDataSet.FrameCount);
    IProgressiveDecompressor pixelDecompressor = decompressor as IProgressiveDecompressor;
    if (request.Synchronous == RequestType.Synchronous && !pixelDecompressor.AlreadyFullyDecompressed(request))
    {
      // A synchronous request for data that is not yet fully decoded is queued, and this thread
      // blocks until the request's event is signalled.
      JpipHandler.Add(new ExplicitQueueItem(frameDataSet, request, 20000, true, true, frameIndex));
      request.Event.WaitOne();
    }
    // An exception captured while the queued work ran is rethrown here, before any decoding
    // starts.
    if (request.exceptionholder != null && request.exceptionholder.e != null)
      throw request.exceptionholder.e;
    decompressor.Decompress(args);
    return new DecodedFrame((Array) pixelBuffer, frameDataSet, request);
  }

  internal override long GetFrameSize(DicomDataSet frameDataSet) => (long) this.dataSet.FrameCount;

  /// <summary>
  /// This is always a shallow copy, whatever the value of deep. The clone shares this instance's
  /// data set reference.
  /// </summary>
  internal override FrameReader Clone(bool deep) => MemberwiseClone() as FrameReader;

  // Written as native pixel data, decoded frame by frame.
  internal override uint GetFragmentCount(DicomDataSet dataSet) => dataSet.BitsAllocated <= 8 ? 1u : 2u;

  /// <summary>
  /// The total length is native frame length × frame count, rounded up to an even number. For
  /// example, 1001 × 3 = 3003 gives 3004, while 3002 stays 3002.
  /// </summary>
  internal override uint ComputeFrameLength(DicomDataSet dataSet, string transferSyntax) => (uint) ((dataSet.NativeFrameLength * (long) dataSet.FrameCount + 1) & ~1L);

  internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, uint length) => TransferFrames(stream, phase, dataSet);

  internal override FrameReader WithFrames(IEnumerable<uint> frames, DicomDataSet dataSet)
  {
    List<Array> list = new List<Array>();
    // Each frame is decoded at full area with the default request, and its array is stored in the
    // order the indices are given.
    foreach (uint frame in frames)
      list.Add(ReadFrame((int) frame, dataSet, null, true).GetArray());
    return new CacheFrameSourceBase { PerFrameArrayData = list.ToArray() };
  }
}
