/*
 * Codec contract that exports from CompressionArguments and shares the codec lock object.
 */
namespace WelroVo.Codecs
{
    public interface IExporter:ICodecBase
    {
        void Export(CompressionArguments args);
    }
}
