/*
 * Decompression codec contract. Besides Decompress, it reports the photometric interpretation
 * after decompression and picks a pixel request for a zoom, request type and frame. It reports
 * each request's decompress and download status and gives a calculated frame count.
 */
namespace WelroVo.Codecs
{
    public interface IDecompressor : ICodecBase
    {
        bool NeedsPlanarConfigTransform { get; }
        void Decompress(DecompressionArguments args);
        string DecompressedPhotometricInterpretation(DicomDataSet parent);
        WelroVo.Internal.PixelRequest BestRequest(float Zoom, WelroVo.Enums.RequestType Sync, DicomDataSet parent, int Frame);
        WelroVo.Enums.DecompressStatus DecompressState(WelroVo.Internal.PixelRequest Request);
        WelroVo.Enums.ProgressiveStatus DownloadStatus(WelroVo.Internal.PixelRequest Request);
        int CalculatedFrameCount();
    }
}
