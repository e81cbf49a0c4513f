/*
 * Codec contract that imports from ImportArguments and returns a bool to its caller.
 */
namespace WelroVo.Codecs
{
    public interface IImporter : ICodecBase
    {
        bool Import(ImportArguments args);
    }
}
