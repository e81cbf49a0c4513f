/*
 * Compression codec contract. It reports the maximum bit depth and whether planar configuration
 * needs transforming, compresses from CompressionArguments and prepares from
 * ModificationArguments. It also derives a quality value from a transfer syntax, a quality map and
 * a dataset.
 */
using WelroVo.Codecs;
using WelroVo.Delegates;
using WelroVo;
using WelroVo.Enums;
using System.Collections.Generic;

namespace WelroVo.Codecs
{
    public interface ICompressor : ICodecBase
    {
        int MaximumBits { get; }
        bool NeedsPlanarConfigTransform { get; }
        void Compress(CompressionArguments args);
        void PrepareFunction(ModificationArguments ModificationArguments);
        object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset);

    }
}
