/*
 * Acts as a codec that never encodes pixels: preparation swaps the dataset's pixel data for a
 * provider URL from Jpip.ResolveUri.
 */
using System.Collections.Generic;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;

internal class JpipCompressor : ICompressor, ICodecBase {
    public int MaximumBits {
        get {
            return 32;
        }
    }

    public void Compress(CompressionArguments args) {
        throw new System.ArgumentException("JPIP Compressor should never be called");
    }

    public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset) {
        // A missing key leaves obj null, so the method returns null instead of throwing.
        qmap.TryGetValue(TransferSyntax, out var obj);
        return obj;
    }

    public void PrepareFunction(ModificationArguments ModificationArguments) {
        // Pixel data is removed before the URL is added, so the dataset carries a reference rather
        // than inline pixels.
        ModificationArguments.DataSet.Remove(Keyword.PixelData);
        ModificationArguments.DataSet.Add(Keyword.PixelDataProviderURL, Jpip.ResolveUri(ModificationArguments.DataSet));
    }

    public bool NeedsPlanarConfigTransform {
        get {
            return false;
        }
    }

    public object LockObject() {
        return this;
    }
}
