/*
 * Connects the DICOM pixel pipeline to the internal JPEG-LS reader and writer. SetOptions builds a
 * private options object from the caller's quality value and the transfer syntax, and both
 * PrepareFunction and Compress call it before the options are used. Decompress decodes straight
 * into the destination array when its element type matches the sample size, and otherwise goes
 * through a rented ushort buffer. It then applies a sample correction for one implementation
 * version name. PrepareFunction adjusts the modification arguments and data set for lossy output,
 * and Compress encodes the source array and pads the stream to an even length.
 */
using System;
using WelroVo.Enums;
using WelroVo.UIDs;
using WelroVo.InternalCodecs.JPEG;

namespace WelroVo.Codecs
{
  /// <summary>
  /// Reads and writes DICOM images stored using JPEG-LS encoding.
  /// </summary>
  internal class JpegLs : SimpleCodec
  {
    internal JpegLSCompressionOptions Options;   // The only way we can achieve thread safety

    /// <summary>
    /// Initializes a new instance of JpegLs.
    /// </summary>
    internal JpegLs() : base(16, true) { }

    /// <summary>
    /// Near ends up 0 for the lossless syntax, whatever q holds. Otherwise an options object is
    /// cloned, and any value that is neither null nor an options object goes through
    /// Convert.ToByte, which throws outside 0 to 255.
    /// </summary>
    internal void SetOptions(object q, string TransferSyntax)
    {
      if (q is JpegLSCompressionOptions)
      {
        // Cloning keeps later changes to the caller's object from reaching Options.
        Options = (q as JpegLSCompressionOptions).Clone() as JpegLSCompressionOptions;
      }
      else
      {
        Options = new JpegLSCompressionOptions();
        if (q == null)
          Options.Near = 2;       //This is the point where Near is set to default 2
        else
          Options.Near = Convert.ToByte(q);
      }

      if (TransferSyntax == TransferSyntaxes.JPEGLSLossless)
        Options.Near = 0;
    }

    //----------------------------------------------------

    public override void Decompress(DecompressionArguments args)
    {
      Array data = args.DestinationArray;
      // Rounds bits up to whole bytes, so BitsAllocated 12 gives 2 and 8 gives 1.
      uint BytesPerSample = (uint)((args.BitsAllocated + 7) / 8);

      if ((BytesPerSample == 1 && data is byte[]) || (BytesPerSample == 2 && data is ushort[]))
      {
        InternalCodecs.JPEG.JPEG_LS j = new InternalCodecs.JPEG.JPEG_LS(args.SourceStream, data, args.ReadBehaviour);
        try
        {
          j.Read(false);
        }
        finally
        {
          j?.Dispose();
        }
      }
      else
      {
        // Element type and sample size disagree here, so the image is decoded into 16-bit samples
        // and the raw bytes are copied across. data.Length / 2 ushorts cover data.Length bytes
        // when data is a byte array of even length.
        ushort[] ushortbuf = Utils.RentArray<ushort>(data.Length / 2);
        InternalCodecs.JPEG.JPEG_LS jls = new InternalCodecs.JPEG.JPEG_LS(args.SourceStream, ushortbuf, args.ReadBehaviour);
        try
        {
          jls.Read(false);
          Buffer.BlockCopy(ushortbuf, 0, data, 0, data.Length);
          Utils.ReturnArray(ushortbuf);
        }
        finally
        {
          jls?.Dispose();
        }
      }

      Object v = null;
      DicomDataSet d = args.DataSet;
      if (d != null)
      {
        DicomDataSet p = d.Command;
        if (p != null)
        {
          DicomAttribute ImplementationVersionNameAttr = p[Keyword.ImplementationVersionName];
          if (ImplementationVersionNameAttr != null)
            v = ImplementationVersionNameAttr.Value;
        }
      }

      // The correction runs only for that exact implementation version name, and only when the
      // first decoded sample has its top bit set. It then subtracts 0x8000 from every sample.
      if ((string)v == "ITLDICOM3R1" && data is ushort[] destinationArray && (destinationArray[0] & 0x8000) > 0)
      {
        for (int index = 0; index < destinationArray.Length; index++)
          destinationArray[index] -= 0x8000;
      }
    }

    public override void PrepareFunction(ModificationArguments ModificationArgs)
    {
      DicomDataSet d = ModificationArgs.DataSet;

      SetOptions(ModificationArgs.Quality, ModificationArgs.OutputTransferSyntax);

      // Everything below applies only to JPEG-LS lossy output; other syntaxes only get their
      // Options set.
      if (!ModificationArgs.OutputTransferSyntax.Equals(TransferSyntaxes.JPEGLSLossy))
        return;

      if (ModificationArgs.PhotometricInterpretation.StartsWith("MONO") && ModificationArgs.isSigned)
      {
        float RealMin = 0;
        float RealMax = 0;

        d.GetMinAndMax(out RealMin, out RealMax, 0, false);

        // A minimum of -1024 gives an Offset of 1024 with Scale 1. Non-negative minima leave both
        // untouched.
        if (RealMin < 0)
        {
          ModificationArgs.Offset = -RealMin;
          ModificationArgs.Scale = 1;
        }
      }

      ModificationArgs.LossyDescription = "JPEG-LS Near Lossless - NEAR = " + Options.Near.ToString();
      ModificationArgs.LossyMethod = "ISO_14495_1";

      // Palette images are requested as RGB, and the data set is rewritten to describe three 8-bit
      // unsigned samples to match.
      if (ModificationArgs.PhotometricInterpretation == "PALETTE COLOR")
      {
        ModificationArgs.RequestedColourSpace = "RGB";
        d.Add(Keyword.SamplesPerPixel, 3);
        d.Add(Keyword.BitsAllocated, 8);
        d.Add(Keyword.BitsStored, 8);
        d.Add(Keyword.HighBit, 7);
        d.Add(Keyword.PixelRepresentation, 0);
        d.Add(Keyword.PhotometricInterpretation, "RGB");
      }
    }

    public override void Compress(CompressionArguments args)
    {
      SetOptions(args.Quality, args.OutputTransferSyntax);

      Array data = args.SourceArray;
      uint BytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
      InternalCodecs.JPEG.JPEG_LS jlsw;

      if ((BytesPerSample == 1 && data is byte[]) || (BytesPerSample == 2 && data is ushort[]))
        jlsw = new InternalCodecs.JPEG.JPEG_LS(data, args.DestinationStream, Options, args.WriteBehaviour);
      else
      {
        ushort[] ushortbuf = Utils.NewUshort(data.Length / 2);
        Buffer.BlockCopy(data, 0, ushortbuf, 0, data.Length);
        jlsw = new InternalCodecs.JPEG.JPEG_LS(ushortbuf, args.DestinationStream, Options, args.WriteBehaviour);
      }

      jlsw.FromDataSet(args.DataSet);
      jlsw.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);

      jlsw.Write();

      // DICOM values must have even length, so a 1001-byte stream gets one zero byte and becomes
      // 1002.
      if ((args.DestinationStream.Length & 1) == 1)
        args.DestinationStream.WriteByte(0);
    }
  }
}
