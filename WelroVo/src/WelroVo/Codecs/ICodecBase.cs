/*
 * Shared base of the compressor, decompressor, importer and exporter interfaces, exposing one
 * object to lock on.
 */
using WelroVo.Codecs;
using WelroVo;

namespace WelroVo.Codecs
{
    public interface ICodecBase
    {
        object LockObject();
    }
}
