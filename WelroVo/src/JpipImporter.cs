/*
 * Supplies the importer instance itself as its lock object.
 */
using WelroVo.Codecs;

internal partial class JpipImporter : IImporter, ICodecBase {
    public object LockObject() {
        return this;
    }
}
