/*
 * Imports an existing JPEG file into a DICOM dataset without re-encoding it, and decodes and
 * encodes lossy JPEG pixel data. Import strips the APP0, APP1 and comment segments after the SOI
 * marker and reads the frame header through a JpegLossyCoder. It then writes the image attributes
 * and, if requested, stores the stripped stream as one encapsulated fragment. PrepareFunction
 * rewrites the dataset's bit depth, colour and offset/scale settings, which Compress then reads
 * through InitializeFromDataSet. Decompress sends 8-bit data to the internal decoder or a system
 * bitmap decoder, and sends wider samples through a word buffer.
 */
using System;
using System.Drawing;
using System.IO;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.UIDs;

internal class JpegCodec : SimpleCodec, IImporter
{
    /// <summary>
    /// Set only by the string constructor, so the parameterless constructor leaves it null.
    /// </summary>
    readonly string TransferSyntax;

    public JpegCodec(string ts) : base(0, true)
    {
        TransferSyntax = ts;
    }

    public JpegCodec() : base(0, true)
    {
    }

    public override int MaximumBits
    {
        get
        {
            // Only JPEGExtended allows 16; any other value, including null, gives 8.
            if (TransferSyntax == TransferSyntaxes.JPEGExtended)
            {
                return 16;
            }
            else return 8;
        }
    }

    public bool Import(ImportArguments args)
    {
        args.SourceStream.Position = 0;
        byte[] ba = DicomMediaUtilities.CreateByteArray(args.SourceStream.Length);
        args.SourceStream.Read(ba, 0, (int)args.SourceStream.Length);

        // Index 2 skips the two SOI bytes, which are copied back in front of the kept data below.
        int i = 2; // SOI tag at start is kept separately

        // Skip the APP0, APP1 and comment segments
        while (i + 3 < ba.Length)
        {
            // The scan stops at any byte that is not a marker, or at the first marker outside the
            // three skipped types.
            if (ba[i] != 0xFF)
            {
                break;
            }

            if (ba[i + 1] == 0xE0 || ba[i + 1] == 0xFE || ba[i + 1] == 0xE1)
            {
                // The big-endian length counts its own two bytes but not the marker, hence the
                // extra 2: FF E0 00 10 at i=2 gives tagLength 16 and moves i to 20.
                int tagLength = (ba[i + 2] << 8) + ba[i + 3];
                i += tagLength + 2;
                continue;
            }

            break;
        }

        // A length field that runs past the end leaves i beyond the buffer. An i exactly equal to
        // the length passes and keeps only the SOI.
        if (i > ba.Length)
        {
            return false;
        }

        // This is the remaining bytes plus 2 for the SOI: a 1000-byte file with i=20 gives 982.
        int length = ba.Length - i + 2;
        byte[] jpegData = DicomMediaUtilities.CreateByteArray(length);
        Array.Copy(ba, jpegData, 2);
        Array.Copy(ba, i, jpegData, 2, length - 2);
        args.LossyType = "ISO_10918_1";
        // This coder has no destination array; only its marker, size, component count and
        // ColorSpace are used here.
        var jpegInfo = new JpegLossyCoder(new MemoryStream(jpegData), null,
            args.DataSet.EffectivePhotometricInterpretation, new ReadBehaviours());
        jpegInfo.ReadNextMarker(true);

        // Frames other than baseline or extended are rejected with a warning, unless the
        // AllowProgressiveImport registry word is nonzero.
        if (jpegInfo.CurrentMarker != JpegCodecBase.JpegMarker.StartOfFrameBaseline
            && jpegInfo.CurrentMarker != JpegCodecBase.JpegMarker.StartOfFrameExtended
            && DicomGlobal.GetRegWord("AllowProgressiveImport") == 0)
        {
            DicomLogger.LogMessage(null, LogLevel.WARNING, "Non-standard JPEG - will be decompressed");
            return false;
        }

        args.DataSet.Add(WelroVo.Enums.Keyword.Rows, jpegInfo.Height);
        args.DataSet.Add(WelroVo.Enums.Keyword.Columns, jpegInfo.Width);
        // Samples are always recorded as 8-bit unsigned, whatever the frame precision.
        args.DataSet.Add(WelroVo.Enums.Keyword.BitsAllocated, 8);
        args.DataSet.Add(WelroVo.Enums.Keyword.BitsStored, 8);
        args.DataSet.Add(WelroVo.Enums.Keyword.HighBit, 7);
        args.DataSet.Add(WelroVo.Enums.Keyword.PixelRepresentation, 0);
        args.DataSet.Add(WelroVo.Enums.Keyword.DigitalImageFormatAcquired, "JPEG Import");

        if (jpegInfo.FrameComponentCount == 1)
        {
            args.DataSet.Add(WelroVo.Enums.Keyword
                .PhotometricInterpretation, "MONOCHROME2");
            args.DataSet.Add(WelroVo.Enums.Keyword.SamplesPerPixel, 1);
        }
        else
        {
            // Colour images whose coder reports no ColorSpace default to YBR_FULL_422.
            string colourSpace = !string.IsNullOrEmpty(jpegInfo.ColorSpace) ? jpegInfo.ColorSpace : "YBR_FULL_422";
            args.DataSet.Add(WelroVo.Enums.Keyword
                .PhotometricInterpretation, colourSpace);
            args.DataSet.Add(WelroVo.Enums.Keyword.SamplesPerPixel, 3);
            args.DataSet.SetPlanarConfiguration(0);
        }

        args.DataSet.SetTransferSyntax(TransferSyntaxes.JPEGBaseline);

        // The attributes and transfer syntax above are written even when pixel data is not
        // imported.
        if (args.ImportPixelData)
        {
            // The whole stripped stream, SOI included, becomes a single fragment.
            var frames = new EncapsulatedFrameWriter(TransferSyntaxes.JPEGBaseline);
            frames.AddFragmentBytes(jpegData);

            var pixelData = new DicomAttribute(WelroVo.Enums.Keyword
                    .PixelData, args.DataSet)
            {
                pixels = frames
            };

            args.DataSet.Add(pixelData);
        }

        return true;
    }

    public override string DecompressedPhotometricInterpretation(DicomDataSet parent)
    {
        // Only three-sample data reports RGB; everything else gives an empty string.
        if (parent[WelroVo.Enums.Keyword.SamplesPerPixel].Exists)
        {
            if (Convert.ToInt32(parent[WelroVo.Enums.Keyword
                    .SamplesPerPixel].Value) == 3)
            {
                return "RGB";
            }
        }

        return "";
    }

    public override void Decompress(DecompressionArguments args)
    {
        /*
         *  On entry, args has dataset and source stream already
         *   containing the JPEG, and the DestinationArray is of the
         *   correct size to return the decompressed pixel data
         * */
        Array destination = args.DestinationArray;

        // The bytes per sample are (BitsAllocated+7)/8, so 8 bits gives 1 and 12 or 16 bits give
        // 2.
        if ((args.BitsAllocated + 7) / 8 == 1)
        {
            bool decoded = false;

            // The internal decoder runs when it is configured or when the data is RGB. If it does
            // not report success, the system decoder reads the same SourceStream.
            if (JpegLossy.DecompressionType == JpegDecompressionType.Internal
                || args.DataSet.EffectivePhotometricInterpretation == "RGB")
            {
                var reader = new JpegLossyCoder(args.SourceStream, destination,
                    args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
                decoded = reader.ReadNextMarker(false);
            }

            if (!decoded)
            {
                // Fall back to the system decoder
                using (Bitmap result = DicomMediaUtilities.CreateBitmapFromStream(args.SourceStream))
                {
                    DicomMediaUtilities.CopyImagePixels(result, args.DestinationArray as byte[],
                        args.DataSet.Planes,
                        1,
                        args.DataSet.Bytes,
                        args.DataSet.Size);
                }
            }

            return;
        }

        // For wide samples in a byte destination, the decoder fills words and their raw bytes are
        // block-copied in machine byte order.
        if (destination is byte[])
        {
            // Decode to words, then copy into the byte array
            ushort[] words = DicomMediaUtilities.CreateUInt16Array(destination.Length / 2);
            var reader = new JpegLossyCoder(args.SourceStream, words,
                args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
            reader.ReadNextMarker(false);
            Buffer.BlockCopy(words, 0, destination, 0, destination.Length);
            return;
        }
        else
        {
            var reader = new JpegLossyCoder(args.SourceStream, destination,
                args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
            reader.ReadNextMarker(false);
        }
    }

    /// <summary>
    /// Set up modification offset and scale ready for about to pass down
    /// to the codec for adding the pixel data.
    /// </summary>
    public override void PrepareFunction(ModificationArguments ModificationArgs)
    {
        DicomDataSet ds = ModificationArgs.DataSet;

        // Monochrome data is fitted into the unsigned 12-bit range 0..4095 through Offset and
        // Scale.
        if (ModificationArgs.PhotometricInterpretation
            .StartsWith("MONO"))
        {
            //-- Get the maximum and minimum values
            float min, max;

            min = max = 0.0F;

            ds.GetMinAndMax(out min, out max, 0.0F, false);

            int minimum = (int)min;
            int maximum = (int)max;

            // Data already in range is left alone, unless a PixelPaddingValue exists; then a tiny
            // offset and a scale of 1 are set.
            if (minimum >= 0 && maximum <= 4095)
            {
                if (ds[Keyword.PixelPaddingValue].Exists)
                {
                    ModificationArgs.Offset = 1e-09F;
                    ModificationArgs.Scale = 1.0F;
                }
            }
            else if (minimum >= -2048 && maximum <= 2047)
            {
                // Signed 12-bit data is shifted, so -2048 maps to 0 and 2047 to 4095.
                ModificationArgs.Offset = 2048.0F;
            }
            else
            {
                // The scale is capped at 1, and the offset puts the scaled midpoint on 2048. With
                // min -1000 and max 9000, scale is 0.4095 and offset is 2048-1638=410.
                float scale = Math.Min(1.0F, 4095.0F / (maximum - minimum));
                ModificationArgs.Offset = 2048.0F - (maximum + minimum) * scale / 2.0F;
                ModificationArgs.Scale = scale;
            }
        }
        else
        {
            // Colour data is always re-encoded as 8-bit unsigned YBR_FULL_422, with RGB requested
            // as the working colour space.
            ModificationArgs.RequestedColourSpace = "RGB";
            ds.Add(Keyword.SamplesPerPixel, 3);
            ds.Add(Keyword
                    .PhotometricInterpretation, "YBR_FULL_422");
            ds.Add(Keyword.BitsAllocated, 8);
            ds.Add(Keyword.BitsStored, 8);
            ds.Add(Keyword.HighBit, 7);
            ds.Add(Keyword.PixelRepresentation, 0);
        }

        if (ModificationArgs.OutputTransferSyntax
            .Equals(TransferSyntaxes.JPEGExtended))
        {
            // For extended output, BitsStored of 8 or less stays 8 and anything larger becomes 12.
            int bits = Convert.ToInt16(ds[Keyword.BitsStored].Value) <= 8 ? 8 : 12;
            ds.Add(Keyword.BitsStored, bits);
            ds.Add(Keyword.HighBit, bits - 1);
            ds.Add(Keyword.PixelRepresentation, 0);
        }

        ModificationArgs.LossyDescription = "Lossy JPEG";
        ModificationArgs.LossyMethod = "ISO_10918_1";
    }

    public override void Compress(CompressionArguments args)
    {
        JpegLossyCoder jp;
        Array a = args.SourceArray;

        // Decide which pixel reference to use and its byte allocation
        uint bytes = (uint)((args.BitsAllocated + 7) / 8);

        // The source array is used directly when its element type matches the sample width.
        // Otherwise its raw bytes are reread as words, with an odd byte count rounded up.
        if (bytes == 1 && a is byte[] || bytes == 2 && a is ushort[])
        {
            jp = new JpegLossyCoder(a, args.DestinationStream,
                        args.WriteBehaviour);
        }
        else
        {
            // Else convert any type of pixel into words
            ushort[] us = DicomMediaUtilities.CreateUInt16Array((Buffer.ByteLength(a) + 1) / 2);
            Buffer.BlockCopy(a, 0, us, 0, Buffer.ByteLength(a));

            jp = new JpegLossyCoder(us, args.DestinationStream,
                        args.WriteBehaviour);
        }

        jp.InitializeFromDataSet(args.DataSet);
        jp.Baseline = args.OutputTransferSyntax == TransferSyntaxes.JPEGBaseline;
        // Extended precision applies only to non-baseline, single-component scans.
        jp.ExtendedPrecision = !jp.Baseline && jp.ScanComponentCount == 1;

        // Baseline only allows 8-bit samples
        if (bytes > 1 && jp.Baseline)
            throw new DicomException(512);

        jp.Comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);

        // Get the quality setting between 1 and 100
        int quality = Convert.ToInt16(args.Quality);

        // A quality outside 1..100 falls back to 95.
        if (quality <= 0 || quality > 100)
            quality = 95;

        int scale;
        // The quality maps to a scale factor: 25 gives 200, 50 gives 100, 95 gives 10 and 100
        // gives 0.
        if (quality <= 50)
            scale = 5000 / quality;
        else
            scale = 200 - quality * 2;

        jp.Encode(scale);

        // Pad the encoded data to an even length
        if ((args.DestinationStream.Length & 1) == 1)
            args.DestinationStream.WriteByte(0);
    }
}
