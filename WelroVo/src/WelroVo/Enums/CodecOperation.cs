/*
 * The four codec operations, mirroring the decompressor, compressor, importer and exporter
 * interfaces.
 */
namespace WelroVo.Enums
{
    public enum CodecOperation
    {
      Decompress,
      Compress,
      Import,
      Export
    }
}
