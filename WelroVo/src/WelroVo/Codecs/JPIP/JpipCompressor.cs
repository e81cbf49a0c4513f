/*
 * Implements the compressor interface for JPIP without encoding pixels: Compress throws, Quality
 * returns the qmap entry for the transfer syntax or null, and PrepareFunction swaps pixel data for
 * a provider URL.
 */
using System;
using System.Collections.Generic;

namespace WelroVo.Codecs.JPIP
{
  internal class JpipCompressor : ICompressor, ICodecBase
  {
    public void Compress(CompressionArguments args) => throw new ArgumentException("JPIP Compressor should never be called");
    public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
    {
      qmap.TryGetValue(TransferSyntax, out var quality);
      return quality;
    }

    public void PrepareFunction(ModificationArguments ModificationArguments)
    {
      // Pixel data is removed before the URL is added, so the data set points to pixels through
      // the result of Jpip.ResolveUri instead of carrying them.
      ModificationArguments.DataSet.Remove(Enums.Keyword.PixelData);
      ModificationArguments.DataSet.Add(Enums.Keyword.PixelDataProviderURL, Jpip.ResolveUri(ModificationArguments.DataSet));
    }
    public int MaximumBits => 32;
    public bool NeedsPlanarConfigTransform => false;
    public object LockObject() => this;
  }
}
