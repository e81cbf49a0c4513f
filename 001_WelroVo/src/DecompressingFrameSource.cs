using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Drawing;

#nullable disable
/// <summary>
/// Decodes frames on demand, reusing cached frames and blocking until a background decode finishes
/// when the request is synchronous.
/// </summary>
internal class DecompressingFrameSource : FrameReader
{
  private DicomDataSet dataSet;

  public DecompressingFrameSource(DicomDataSet dataSet)
  {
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
    lock (frameDataSet)
    {
      // With no request supplied, a synchronous zoom-1 request for this frame is built.
      if (request == null)
        request = new PixelRequest(PixelRequest.ajf, 1f, RequestType.Synchronous, frameIndex, frameDataSet.Planes);
      if (this.TryGetFrame(frameIndex, out DecodedFrame cachedFrame, request, frameDataSet))
        return cachedFrame;
      decompressor = frameDataSet.GetDecompressor(this.TransferSyntaxUid, frameIndex, true);
      // The decompressor may pick a different zoom than asked; the request adopts it so the buffer
      // size below matches what is decoded.
      PixelRequest pixelRequest = decompressor.BestRequest(request.Zoom, request.Synchronous, frameDataSet, request.Frame);
      request.Zoom = pixelRequest.Zoom;
    }
    Size size = request.a(frameDataSet);
    // Buffer size is width × height × components × bytes per sample, e.g. 512×512×1×2 = 524,288
    // bytes.
    byte[] pixelBuffer = new byte[size.Width * size.Height * request.Components * frameDataSet.Bytes];
    DecompressionArguments args = new DecompressionArguments(frameDataSet, null, pixelBuffer, frameDataSet.OriginalTS, request, frameIndex, frameDataSet.FrameCount);
    IPixelDecompressor pixelDecompressor = decompressor as IPixelDecompressor;
    // A synchronous caller needs finished pixels, so the decode is queued and this thread waits on
    // the request's event.
    if (request.Synchronous == RequestType.Synchronous && !pixelDecompressor.IsRequestComplete(request))
    {
      JobScheduler.a((CodecContext) new DecodeWorkItem(frameDataSet, request, 20000, true, true, frameIndex));
      request.Event.WaitOne();
    }
    // An error raised during the background decode is rethrown here on the caller's thread.
    if (request.ajg != null && request.ajg.a != null)
      throw request.ajg.a;
    decompressor.Decompress(args);
    return new DecodedFrame((Array) pixelBuffer, frameDataSet, request);
  }

  internal override long GetFrameSize(DicomDataSet frameDataSet) => (long) this.dataSet.FrameCount;
}
