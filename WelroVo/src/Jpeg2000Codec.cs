/*
 * Converts between DICOM data sets and JPEG 2000 codestreams, with a CodeBlockDecoder doing the
 * codestream work. Import reads a codestream's geometry into DICOM attributes, then either decodes
 * JPP input into native pixel data or stores the raw bytes as one encapsulated fragment. Compress
 * and Export first call ExtractComponents to turn interleaved source samples into per-plane
 * coefficient arrays on the CodeBlockDecoder, and only then call DecodeAll. PrepareFunction sets
 * the data set's colour and lossy attributes for the chosen output syntax. The stream constructor
 * sets the inherited Decoder and reads the markers up front.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal class Jpeg2000Codec : CodecBase, ICompressor, ICodecBase, IDecompressor, IImporter, IExporter
{
    #region 'Properties'

    /// <summary>
    /// Looks up the entry for the transfer syntax in qmap and returns null when there is none. The
    /// data set does not affect the result.
    /// </summary>
    public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
    {
        qmap.TryGetValue(TransferSyntax, out object result);
        return result;
    }

    public void PrepareFunction(ModificationArguments ModificationArgs)
    {
        var compressionOptions = CodeBlockDecoder.CreateCompressionOptions(ModificationArgs, ModificationArgs.OutputTransferSyntax, ModificationArgs.Quality);
        var ds = ModificationArgs.DataSet;

        // Any non-monochrome input is written as 8-bit unsigned RGB with three samples, whatever
        // its stored depth was.
        if (!ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
        {
            ModificationArgs.RequestedColourSpace = "RGB";
            ds.Add(Keyword.SamplesPerPixel, 3);
            ds.Add(Keyword.BitsAllocated, 8);
            ds.Add(Keyword.BitsStored, 8);
            ds.Add(Keyword.HighBit, 7);
            ds.Add(Keyword.PixelRepresentation, 0);
        }

        // The photometric value depends on ModificationArgs.Planes, not on the forced
        // SamplesPerPixel above. Three planes get YBR_ICT for the lossy syntax and YBR_RCT for any
        // other syntax.
        if (ModificationArgs.OutputTransferSyntax.Equals(UIDs.TransferSyntaxes.JPEG2000Lossy))
        {
            // The ratio text comes from the Rate of options built from the same arguments and
            // quality. This is the only use of those options here.
            ModificationArgs.LossyDescription = "Irreversible JPEG 2000: Ratio ~= " + compressionOptions.Rate;
            ModificationArgs.LossyMethod = "ISO_15444_1";

            if (ModificationArgs.Planes == 3)
            {
                ds.Add(Keyword.PhotometricInterpretation, "YBR_ICT");
            }
        }
        else if (ModificationArgs.Planes == 3)
        {
            ds.Add(Keyword.PhotometricInterpretation, "YBR_RCT");
        }
    }

    #endregion /'Properties'

    #region 'Methods'

    public Jpeg2000Codec(Stream stream, DicomDataSet pdataset)
    {
        // Peeks one byte and steps back, so the stream must be seekable. A raw codestream starts
        // with the 0xFF of its start-of-codestream marker, while a JP2 file starts with a box
        // length whose first byte is zero. Only the JP2 case goes through ExtractCodestream.
        var s2 = stream.ReadByte();
        stream.Position--;
        if (s2 == 0)
        {
            stream = Jpeg2000Importer.ExtractCodestream(stream);
        }

        Decoder = new CodeBlockDecoder(stream, Alignment.Left, pdataset);
        Decoder.ReadMarkers(false);
    }

    public Jpeg2000Codec()
    { }

    public void Compress(CompressionArguments args)
    {
        var w = new CodeBlockDecoder(args);
        ExtractComponents(args, w);

        // Marker writing is switched on only for lossy or JPIP options.
        w.HasMarkers = w.CompressionOptions.Lossy || w.CompressionOptions.ForJpip;

        if (args.OutputTransferSyntax == "JP2")
        {
            w.ResetStream(false);
        }

        // Must run after ExtractComponents, because that method is what fills the Coefficients
        // this call works on.
        w.DecodeAll();
    }

    public object LockObject() => this;

    public ProgressiveStatus DownloadStatus(PixelRequest Request) => ProgressiveStatus.WholeImage;
    public override DecompressStatus DecompressState(PixelRequest Request) => DecompressStatus.None;
    /// <summary>
    /// Reports no frame limit.
    /// </summary>
    public int CalculatedFrameCount() => int.MaxValue;

    public void Export(CompressionArguments args)
    {
        // Only the J2K and JPC output names are accepted. Any other name throws before anything is
        // compressed.
        if (args.OutputTransferSyntax != "J2K" && args.OutputTransferSyntax != "JPC")
        {
            throw new DicomException((DicomStreamBase)null, 721);
        }

        Compress(args);
    }

    public bool Import(ImportArguments args)
    {
        CodeBlockDecoder decoder;
        // JPP input is read through an ImageDecoder. Any other input is parsed directly and its
        // markers are read.
        if (args.InputTransferSyntax == "JPP")
        {
            decoder = new ImageDecoder(args.DataSet, args.SourceStream as MemoryStream, 1).Decoder;
        }
        else
        {
            decoder = new CodeBlockDecoder(args.SourceStream, Alignment.Left, args.DataSet);
            decoder.ReadMarkers(true);
        }

        args.DataSet.Add(Keyword.SamplesPerPixel, decoder.Geometry.ComponentCount);
        args.DataSet.Add(Keyword.Rows, decoder.Geometry.Height);
        args.DataSet.Add(Keyword.Columns, decoder.Geometry.Width);
        // Rounds the bit depth of component 0 up to whole bytes. For example, 12 bits gives 16 and
        // 8 gives 8. All geometry attributes below use component 0 only.
        args.DataSet.Add(Keyword.BitsAllocated, (decoder.Geometry.BitDepth(0) + 7) / 8 * 8);
        args.DataSet.Add(Keyword.BitsStored, decoder.Geometry.BitDepth(0));
        args.DataSet.Add(Keyword.HighBit, decoder.Geometry.BitDepth(0) - 1);
        args.DataSet.Add(Keyword.PixelRepresentation, decoder.Geometry.IsSigned(0) ? 1 : 0);
        args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG 2000 Import");

        // A default window covering the full 0–255 range is added only for 8-bit images.
        if (decoder.Geometry.BitDepth(0) == 8)
        {
            args.DataSet.Add(Keyword.WindowCenter, 128);
            args.DataSet.Add(Keyword.WindowWidth, 255);
        }

        if (decoder.Geometry.ComponentCount == 1)
        {
            args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
        }
        else
        {
            decoder.Component.GetColourMode();
            args.DataSet.Add(Keyword.PhotometricInterpretation, "RGB");
        }

        args.SourceStream.Position = 0;
        // Allocates the stream length rounded up to an even count, so 1001 bytes gives 1002. Only
        // Length bytes are read, so an odd-length source keeps a trailing zero byte.
        byte[] buffer = DicomMediaUtilities.CreateByteArray(args.SourceStream.Length + 1L & -2L);
        args.SourceStream.Read(buffer, 0, (int)args.SourceStream.Length);

        args.DataSet.Add(Keyword.LossyImageCompressionMethod, "ISO_15444_1");
        args.DataSet.Add(Keyword.LossyImageCompression, "01");
        // Compares the uncompressed size with the stored size. For example, one 512×512 component
        // at 12 bits is 262144 × 2 = 524288 bytes; against a 52430-byte buffer the ratio is about
        // 10.
        float ratio = (float)((long)(decoder.Geometry.ComponentCount * decoder.Geometry.Height * decoder.Geometry.Width) * ((decoder.Geometry.BitDepth(0) + 7) / 8)) / buffer.Length;
        args.DataSet.Add(Keyword.LossyImageCompressionRatio, ratio);
        DicomUid transferSyntax = DicomUid.FromString(UIDs.TransferSyntaxes.JPEG2000Lossy);

        if (args.InputTransferSyntax == "JPP")
        {
            decoder.DecodeImage(true, new PixelRequest(PixelRequest.Identity, 1f, RequestType.Synchronous, 1, decoder.Geometry.ComponentCount));
            // The pixel count excludes the image offsets. A bit depth of 1 to 8 gets a byte array,
            // and deeper data gets a ushort array.
            var length = (decoder.Geometry.Width - decoder.Geometry.XOffset) * (decoder.Geometry.Height - decoder.Geometry.YOffset) * decoder.Geometry.ComponentCount;

            Array pixels;
            if ((decoder.Geometry.BitDepth(0) - 1) / 8 == 0)
            {
                pixels = DicomMediaUtilities.CreateByteArray(length);
            }
            else
            {
                pixels = DicomMediaUtilities.CreateUInt16Array(length);
            }

            FillPixelData(decoder, args, pixels, null);
            args.DataSet.Add(Keyword.PixelData, pixels);
        }
        else if (args.ImportPixelData)
        {
            // The whole source buffer becomes a single fragment, and the data set's transfer
            // syntax is set to JPEG 2000 lossy.
            var writer = new EncapsulatedFrameWriter(DicomUid.ToUidString(transferSyntax));
            args.DataSet.SetTransferSyntax(DicomUid.ToUidString(transferSyntax));
            writer.AddFragmentBytes(buffer);
            var attribute = new DicomAttribute(args.DataSet, writer);
            args.DataSet.Add(attribute);
        }

        return true;
    }

    internal static void ExtractComponents(CompressionArguments cargs, CodeBlockDecoder c)
    {
        c.Coefficients = new int[cargs.Planes][][][,];
        // mask keeps the low c.Level bits of a sample. offset recentres unsigned samples around
        // zero; for example, BitsStored 8 gives −128, so 0..255 maps to −128..127. Signed samples
        // get no offset.
        int mask = (1 << c.Level) - 1;
        int offset = cargs.isSigned ? 0 : -(1 << cargs.BitsStored - 1);
        int p = 0;

        // Each plane gets one nested entry that holds a width-by-height array indexed [x, y].
        var imageArray = new int[cargs.Planes][][][,];
        int planes = cargs.Planes;
        Size size = cargs.Size;
        int height = size.Height;
        int width = size.Width;

        for (int plane = 0; plane < planes; plane++)
        {
            imageArray[plane] = new int[1][][,];
            imageArray[plane][0] = new int[1][,];
            imageArray[plane][0][0] = new int[width, height];
        }

        // Samples are read row by row. For more than one plane, each pixel's samples are
        // consecutive, so the running index p advances once per plane per pixel.
        if (cargs.SourceArray is byte[])
        {
            var ptrs = cargs.SourceArray as byte[];
            if (planes == 1)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        imageArray[0][0][0][x, y] = ptrs[p++] + offset;
                    }
                }
            }
            else if (planes == 3 && c.Component.GetColourMode() == ColourMode.Rgb)
            {
                if (c.Component.GetWaveletTransform() == WaveletTransform.Reversible)
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Taking the three samples as R, G, B, the result is the JPEG 2000
                            // reversible transform. Example at 8 bits: 200, 100, 50 become 72,
                            // −28, −78, giving (−56 + 72 − 78) >> 2 = −16, then −78 − (−28) = −50,
                            // then 72 − (−28) = 100.
                            var vala = ptrs[p++] + offset;
                            var valb = ptrs[p++] + offset;
                            var valc = ptrs[p++] + offset;

                            // reversible colour transform
                            imageArray[0][0][0][x, y] = 2 * valb + vala + valc >> 2;
                            imageArray[1][0][0][x, y] = valc - valb;
                            imageArray[2][0][0][x, y] = vala - valb;
                        }
                    }
                }
                else if (c.Component.GetWaveletTransform() == WaveletTransform.Irreversible)
                {
                    // Two other combinations are not filled here. Three RGB planes with neither
                    // transform, and any colour mode other than RGB with three planes, take
                    // different paths: the first leaves its arrays at zero, and the second falls
                    // through to the plain interleaved copy.
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int plane = 0; plane < planes; plane++)
                        {
                            imageArray[plane][0][0][x, y] = ptrs[p++] + offset;
                        }
                    }
                }
            }
        }
        else if (cargs.isSigned)
        {
            var pixelData = cargs.SourceArray as ushort[];
            // Flipping the sign bit and then subtracting it sign-extends a c.Level-bit sample. For
            // example, with Level 12, 0xFFF becomes 0x7FF − 0x800 = −1, and 0x7FF becomes 0xFFF −
            // 0x800 = 2047.
            int signed_mask = 1 << c.Level - 1;
            if (planes == 1)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        imageArray[0][0][0][x, y] = (pixelData[p++] & mask ^ signed_mask) - signed_mask;
                    }
                }
            }
            else if (planes == 3 && c.Component.GetColourMode() == ColourMode.Rgb)
            {
                if (c.Component.GetWaveletTransform() == WaveletTransform.Reversible)
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            var vala = (pixelData[p++] & mask ^ signed_mask) - signed_mask;
                            var valb = (pixelData[p++] & mask ^ signed_mask) - signed_mask;
                            var valc = (pixelData[p++] & mask ^ signed_mask) - signed_mask;

                            // reversible colour transform
                            imageArray[0][0][0][x, y] = 2 * valb + vala + valc >> 2;
                            imageArray[1][0][0][x, y] = valc - valb;
                            imageArray[2][0][0][x, y] = vala - valb;
                        }
                    }
                }
                else if (c.Component.GetWaveletTransform() == WaveletTransform.Irreversible)
                {
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int plane = 0; plane < planes; plane++)
                        {
                            imageArray[plane][0][0][x, y] = (pixelData[p++] & mask ^ signed_mask) - signed_mask;
                        }
                    }
                }
            }
        }
        else
        {
            // Unsigned 16-bit samples are masked to c.Level bits before the offset is applied.
            // Byte samples above are not masked.
            var pixelData = cargs.SourceArray as ushort[];
            if (planes == 1)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        imageArray[0][0][0][x, y] = (pixelData[p++] & mask) + offset;
                    }
                }
            }
            else if (planes == 3 && c.Component.GetColourMode() == ColourMode.Rgb)
            {
                if (c.Component.GetWaveletTransform() == WaveletTransform.Reversible)
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            var vala = (pixelData[p++] & mask) + offset;
                            var valb = (pixelData[p++] & mask) + offset;
                            var valc = (pixelData[p++] & mask) + offset;

                            // reversible colour transform
                            imageArray[0][0][0][x, y] = 2 * valb + vala + valc >> 2;
                            imageArray[1][0][0][x, y] = valc - valb;
                            imageArray[2][0][0][x, y] = vala - valb;
                        }
                    }
                }
                else if (c.Component.GetWaveletTransform() == WaveletTransform.Irreversible)
                {
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int plane = 0; plane < planes; plane++)
                        {
                            imageArray[plane][0][0][x, y] = (pixelData[p++] & mask) + offset;
                        }
                    }
                }
            }
        }

        // Replaces the empty array assigned at the start, so the decoder only sees the fully built
        // planes.
        c.Coefficients = imageArray;
    }

    #endregion /'Methods'

    #region 'Internal Methods'

    /// <summary>
    /// Reports this codec as unsupported through the base-class check.
    /// </summary>
    internal override bool IsSupported() => false;

    #endregion /'Internal Methods'
}
