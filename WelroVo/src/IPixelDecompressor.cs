/*
 * Extends the decompressor contract with per-request checks for ready, cancelled and complete, and
 * a way to release a request. It adds progressive and truncated setters that take a notify flag, a
 * photometric setter, a codec context check and a frame total.
 */
using WelroVo.Codecs;
using WelroVo.Internal;
using WelroVo;
using WelroVo.Enums;

interface IPixelDecompressor : IDecompressor
{
    object CodecState();
    object CodecTag();
    bool IsRequestReady(PixelRequest request);
    bool IsRequestCancelled(PixelRequest request);
    void SetProgressive(bool value, bool notify);
    void SetTruncated(bool value, bool notify);
    bool IsRequestComplete(PixelRequest request);
    void SetPhotometric(string photometricInterpretation);
    void ReleaseRequest(PixelRequest request);
    bool CanHandle(CodecContext context);
    int FrameTotal();
}
