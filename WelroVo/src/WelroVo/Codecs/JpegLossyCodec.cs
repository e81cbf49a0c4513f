/*
 * Turns JPEG data into DICOM pixel data and back. Import removes the leading APP0, COM and APP1
 * segments from a standalone JPEG file, reads the frame header to fill in the image attributes,
 * and stores the stream as one encapsulated fragment. Decompress decodes through JPEG_Lossy, and
 * for 8-bit data it can fall back to a Bitmap. PrepareFunction sets the offset, scale and image
 * attributes on the dataset. Compress reads the frame layout back from that dataset through
 * FromDataSet when both get the same dataset.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.InternalCodecs.JPEG;
using System;
using System.Drawing;
using System.IO;

namespace WelroVo.Codecs
{
    #region Documentation
    /// <summary>
    /// Simple codec that treats Jpeg-Baseline compressed data as just another pixel array. 
    /// </summary>
    #endregion
    internal class JpegLossyCodec : SimpleCodec, IImporter
    {
        # region Constructors
        /// <summary>
        /// Transfer syntax given to the constructor; it stays null with the parameterless
        /// constructor, so MaximumBits then returns 8.
        /// </summary>
        readonly string TS;
        public JpegLossyCodec(string TransferSyntax) : base(0, true)
        {
            TS = TransferSyntax;
        }
        public JpegLossyCodec() : base(0, true) { }
        #endregion

        #region Properties
        /// <summary>
        /// Allows 16 bits only when the codec was built for JPEGExtended; every other case allows
        /// 8.
        /// </summary>
        public override int MaximumBits
        {
            get
            {
                if (TS == UIDs.TransferSyntaxes.JPEGExtended)
                    return 16;
                return 8;
            }
        }
        #endregion

        #region PublicMethods
        /// <summary>
        /// Import a backware-compatible JPEG file by making it into a DICOM dataset
        /// </summary>
        /// <param name="args"></param>
        public bool Import(ImportArguments args)
        {
            args.SourceStream.Position = 0;
            byte[] j0 = Utils.NewByte(args.SourceStream.Length);
            args.SourceStream.Read(j0, 0, (int)args.SourceStream.Length);

            // Index 2 skips the two-byte start-of-image marker, which is later copied unchanged to
            // the front of j1.
            int i = 2;
            // Skip APP0, COM and APP1 segments
            while (i + 3 < j0.Length && j0[i] == 0xFF && (j0[i + 1] == 0xE0 || j0[i + 1] == 0xFE || j0[i + 1] == 0xE1))
            {
                // The big-endian segment length counts its own two bytes but not the marker, hence
                // the +2; an APP0 at i=2 with length 16 moves i to 20.
                int q = j0[i + 2] * 256 + j0[i + 3];
                i = i + q + 2;
            }

            // A segment length that runs past the end of the data rejects the file; i equal to the
            // length is still accepted.
            if (i > j0.Length)
                return false;

            // The remaining bytes plus the two start-of-image bytes; a 1000-byte file with i=20
            // gives 982.
            int length = j0.Length - i + 2;
            byte[] j1 = Utils.NewByte(length);
            Array.Copy(j0, j1, 2);
            Array.Copy(j0, i, j1, 2, length - 2);

            args.LossyType = "ISO_10918_1";

            // No destination array is passed, and only frame properties (Y, X, Nf, FrameType, PI)
            // are read from the result.
            JPEG_Lossy j = new JPEG_Lossy(new MemoryStream(j1), null, args.DataSet.EffectivePhotometricInterpretation, new ReadBehaviours());
            j.Read(true);

            // Frames other than SOF0 or SOF1 are refused unless the AllowProgressiveImport
            // registry word is non-zero.
            if (j.FrameType != JPEG_Base.JpegMarker.M_SOF0 && j.FrameType != JPEG_Base.JpegMarker.M_SOF1 && DicomGlobal.GetRegWord("AllowProgressiveImport") == 0)
            {
                DicomLogger.LogMessage(null, LogLevel.WARNING, "Non-standard JPEG - will be decompressed");
                return false;
            }

            args.DataSet.Add(Keyword.Rows, j.Y);
            args.DataSet.Add(Keyword.Columns, j.X);
            args.DataSet.Add(Keyword.BitsAllocated, 8);
            args.DataSet.Add(Keyword.BitsStored, 8);
            args.DataSet.Add(Keyword.HighBit, 7);
            args.DataSet.Add(Keyword.PixelRepresentation, 0);
            args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG Import");

            // Nf is the component count: one component is stored as MONOCHROME2, and any other
            // count as three samples, interleaved.
            if (j.Nf == 1)
            {
                args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
                args.DataSet.Add(Keyword.SamplesPerPixel, 1);
            }
            else
            {
                args.DataSet.Add(Keyword.PhotometricInterpretation, string.IsNullOrEmpty(j.PI) ? "YBR_FULL_422" : j.PI);
                args.DataSet.Add(Keyword.SamplesPerPixel, 3);
                args.DataSet.SetPlanarConfiguration(0);
            }

            // Baseline is recorded even for an accepted SOF1 frame.
            args.DataSet.SetTransferSyntax(UIDs.TransferSyntaxes.JPEGBaseline);

            if (args.ImportPixelData)
            {
                // The stripped stream j1, not the original file, becomes the single pixel
                // fragment.
                EncapsulatedFrameWriter pd = new EncapsulatedFrameWriter(UIDs.TransferSyntaxes.JPEGBaseline);
                pd.AddFragmentBytes(j1);
                args.DataSet.Add(new DicomAttribute(args.DataSet, pd));
            }
            return true;
        }

        /// <summary>
        /// Returns the colour space of the uncompressed pixel data, based on the inputs
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public override string DecompressedPhotometricInterpretation(DicomDataSet parent)
        {
            // Three samples decode to RGB; otherwise an empty string is returned.
            if (parent[Keyword.SamplesPerPixel].Exists && Convert.ToInt32(parent[Keyword.SamplesPerPixel].Value) == 3) return "RGB";
            return "";
        }

        /// <summary>
        /// Decompresses the pixel data supplied as part of the DecompressionArguments
        /// </summary>
        /// <param name="args"></param>
        public override void Decompress(DecompressionArguments args)
        {
            System.Drawing.Bitmap bmp;
            System.Array destination = args.DestinationArray;
            bool bDone = false;
            // (BitsAllocated+7)/8 is bytes per sample, so 12 bits gives 2 and 8 bits gives 1; this
            // branch handles samples wider than one byte.
            if ((args.BitsAllocated + 7) / 8 != 1)
            {
                if (destination is Byte[])
                {
                    // A byte destination is decoded into a ushort buffer of half its length, and
                    // the raw bytes are then copied back.
                    ushort[] uDest = Utils.NewUshort(destination.Length / 2);
                    JPEG_Lossy k = new JPEG_Lossy(args.SourceStream, uDest, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
                    k.Read(false);
                    Buffer.BlockCopy(uDest, 0, destination, 0, destination.Length);
                    return;
                }
                JPEG_Lossy j = new JPEG_Lossy(args.SourceStream, destination, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
                j.Read(false);
                return;
            }
            // The built-in decoder runs when DecompressionType is zero or the data is RGB;
            // otherwise bDone stays false.
            if ((int)JpegLossy.DecompressionType == 0 || args.DataSet.EffectivePhotometricInterpretation == "RGB")
            {
                JPEG_Lossy j = new JPEG_Lossy(args.SourceStream, destination, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
                bDone = j.Read(false);
            }
            // Also reached when Read returns false, so the Bitmap decoder then fills the
            // destination instead.
            if (bDone == false)
            {
                bmp = Utils.BitmapFromStream(args.SourceStream);
                try
                {
                    Utils.PixelsFromImage(bmp, args.DestinationArray as Byte[], args.DataSet.Planes, 1, args.DataSet.Bytes, args.DataSet.Size);
                }
                finally
                {
                    // The bitmap is released even if pixel extraction throws.
                    if (bmp != null)
                        bmp.Dispose();
                }
            }

        }

        /// <summary>
        /// Prepares the uncompress data in the destination stream for compression (subtract an offset and divide)
        /// </summary>
        /// <param name="ModificationArgs"></param>
        public override void PrepareFunction(ModificationArguments ModificationArgs)
        {
            DicomDataSet ds = ModificationArgs.DataSet;
            // For monochrome data, the offset and scale are chosen from the actual pixel range so
            // values fit 0 to 4095.
            if (ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
            {
                float fMin = 0f, fMax = 0f;
                ds.GetMinAndMax(out fMin, out fMax, 0f, false);
                int min = (int)fMin;
                int max = (int)fMax;
                // Data already in 0 to 4095 is left unscaled; only a PixelPaddingValue triggers a
                // unit scale with a near-zero offset.
                if (min >= 0 && max <= 4095)
                {
                    if (ds[Keyword.PixelPaddingValue].Exists)
                    {
                        ModificationArgs.Offset = 1E-09F;
                        ModificationArgs.Scale = 1f;
                    }
                }
                else if (min < -2048 || max > 2047)
                {
                    // The scale is capped at 1, so data is shrunk but never stretched, and the
                    // midpoint lands on 2048. With min=-3000 and max=5000 the scale is
                    // 4095/8000≈0.512 and the offset ≈1536.1, and 1000×0.512+1536.1≈2048.
                    float scale = Math.Min(1f, 4095f / (max - min));
                    ModificationArgs.Offset = 2048f - (max + min) * scale / 2f;
                    ModificationArgs.Scale = scale;
                }
                else
                {
                    // Signed data within -2048 to 2047 is shifted by 2048 into 0 to 4095.
                    ModificationArgs.Offset = 2048f;
                }
            }
            else
            {
                // Colour input is requested as RGB and recorded as 8-bit unsigned YBR_FULL_422.
                ModificationArgs.RequestedColourSpace = "RGB";
                ds.Add(Keyword.SamplesPerPixel, 3);
                ds.Add(Keyword.PhotometricInterpretation, "YBR_FULL_422");
                ds.Add(Keyword.BitsAllocated, 8);
                ds.Add(Keyword.BitsStored, 8);
                ds.Add(Keyword.HighBit, 7);
                ds.Add(Keyword.PixelRepresentation, 0);
            }

            if (ModificationArgs.OutputTransferSyntax.Equals(UIDs.TransferSyntaxes.JPEGExtended))
            {
                // For JPEGExtended, any BitsStored up to 8 stays 8 and anything wider becomes 12,
                // always unsigned.
                int bits = Convert.ToInt16(ds[Keyword.BitsStored].Value) <= 8 ? 8 : 12;
                ds.Add(Keyword.BitsStored, bits);
                ds.Add(Keyword.HighBit, bits - 1);
                ds.Add(Keyword.PixelRepresentation, 0);
            }
            ModificationArgs.LossyDescription = "Lossy JPEG";
            ModificationArgs.LossyMethod = "ISO_10918_1";
        }

        /// <summary>
        /// Compressed the uncompressed pixel data supplied as part of the CompressionArguments
        /// </summary>
        /// <param name="args"></param>
        public override void Compress(CompressionArguments args)
        {
            JPEG_Lossy JPEG;
            int q;
            Array src = args.SourceArray;
            uint BPS = (uint)((args.BitsAllocated + 7) / 8);
            // Arrays whose element width matches the sample width go straight in. Otherwise the
            // raw bytes are viewed as ushorts, and an odd byte count is rounded up.
            if ((BPS == 1 && src is Byte[]) || (BPS == 2 && src is ushort[]))
            {
                JPEG = new JPEG_Lossy(src, args.DestinationStream, args.WriteBehaviour);
            }
            else
            {
                ushort[] data = Utils.NewUshort((Buffer.ByteLength(src) + 1) / 2);
                Buffer.BlockCopy(src, 0, data, 0, Buffer.ByteLength(src));
                JPEG = new JPEG_Lossy(data, args.DestinationStream, args.WriteBehaviour);
            }
            JPEG.FromDataSet(args.DataSet);
            JPEG.Baseline = args.OutputTransferSyntax == UIDs.TransferSyntaxes.JPEGBaseline;
            // Optimisation is used only for non-baseline output with a single-component scan.
            JPEG.Optimising = !JPEG.Baseline && JPEG.Ns == 1;

            // Baseline output supports only one byte per sample.
            if (BPS > 1 && JPEG.Baseline)
            {
                throw new DicomException(DicomError.UnsupportedFormat, args.OutputTransferSyntax);
            }

            JPEG.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);
            q = Convert.ToInt16(args.Quality);

            // A quality outside 1 to 100 falls back to 95.
            if (q <= 0 || q > 100)
            {
                q = 95;
            }
            // Above 50 the factor is 200-2q (95 gives 10, 100 gives 0); at 50 or below it is
            // 5000/q (50 gives 100, 10 gives 500).
            if (q > 50)
            {
                q = 200 - q * 2;
            }
            else
            {
                q = 5000 / q;
            }
            JPEG.Write(q);       // Ratio quality

            // The stream is padded to an even length, as DICOM requires for encapsulated
            // fragments.
            if ((args.DestinationStream.Length & 1) == 1)
            {
                args.DestinationStream.WriteByte(0);
            }
        }
        #endregion
    }
}
