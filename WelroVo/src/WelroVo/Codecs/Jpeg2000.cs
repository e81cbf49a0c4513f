/*
 * Reads, writes, imports and exports JPEG 2000 pixel data for a DICOM data set through a J2K codec
 * object. The stream constructor checks the first byte, calls JP2.GetJPCGuts when it is zero, and
 * then parses the codestream. PrepareFunction rewrites the data set's pixel attributes before
 * compression. Compress then builds a J2K from the arguments, loads its IntValues through
 * FillValuesFromPixels and writes the image. Import parses a codestream and derives the image
 * attributes from its SIZ values. For JPP input it decodes the pixels; otherwise it can store the
 * padded source bytes as one encapsulated fragment.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.InternalCodecs.JPEG2000;
using WelroVo.UIDs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace WelroVo.Codecs
{
    internal class Jpeg2000 : Jpeg2000Base, ICompressor, ICodecBase, IDecompressor, IImporter, IExporter
	{
		public Jpeg2000(Stream data, DicomDataSet parent)
		{
			// The stream is stepped back one byte so the codestream reader starts where the caller
			// left it. A JP2 file opens with a box length whose first byte is zero, while a raw
			// codestream opens with 0xFF.
			int first = data.ReadByte();
			data.Position -= 1;
			if (first == 0)
			{
				data = JP2.GetJPCGuts(data);
			}

			j2k = new J2K(data, StreamType.JPC, parent);
			j2k.ReadImage(false);
		}

		public Jpeg2000()
		{
		}

		public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
		{
			// When the transfer syntax has no entry, TryGetValue leaves quality null, and null is
			// returned.
			qmap.TryGetValue(TransferSyntax, out object quality);
			return quality;
		}

		public void PrepareFunction(ModificationArguments ModificationArgs)
		{
			Jpeg2000CompressionOptions options = J2K.MakeOptions(ModificationArgs, ModificationArgs.OutputTransferSyntax, ModificationArgs.Quality);
			DicomDataSet ds = ModificationArgs.DataSet;

			// Any non-monochrome input is re-described as unsigned 8-bit RGB with three samples,
			// matching RequestedColourSpace.
			if (!ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
			{
				ModificationArgs.RequestedColourSpace = "RGB";

				ds.Add(Keyword.SamplesPerPixel, 3);
				ds.Add(Keyword.BitsAllocated, 8);
				ds.Add(Keyword.BitsStored, 8);
				ds.Add(Keyword.HighBit, 7);
				ds.Add(Keyword.PixelRepresentation, 0);
			}

			// Lossy output records the rate from the options as the lossy description; three
			// planes get YBR_ICT. Lossless output with three planes gets YBR_RCT instead.
			if (ModificationArgs.OutputTransferSyntax.Equals(TransferSyntaxes.JPEG2000Lossy))
			{
				ModificationArgs.LossyDescription = "Irreversible JPEG 2000: Ratio ~= " + options.Rate;
				ModificationArgs.LossyMethod = "ISO_15444_1";
				if (ModificationArgs.Planes == 3)
					ds.Add(Keyword.PhotometricInterpretation, "YBR_ICT");
			}
			else if (ModificationArgs.Planes == 3)
			{
				ds.Add(Keyword.PhotometricInterpretation, "YBR_RCT");
			}
		}

		public void Compress(CompressionArguments args)
		{
			J2K j2k = new J2K(args);

			FillValuesFromPixels(args, j2k);
			// Rates are computed only for lossy or JPIP output.
			j2k.CalculateRates = j2k.Options.Lossy || j2k.Options.ForJpip;
			// A JP2 header is written before the codestream only when the output syntax is "JP2".
			if (args.OutputTransferSyntax == "JP2")
				j2k.WriteJP2Header(false);
			j2k.WriteImage();
		}

		/// <summary>
		/// The instance itself serves as the lock object.
		/// </summary>
		public object LockObject()
		{
			return this;
		}

		public ProgressiveStatus DownloadStatus(PixelRequest Request)
		{
			return ProgressiveStatus.WholeImage;
		}

		public override DecompressStatus DecompressState(PixelRequest Request)
		{
			return DecompressStatus.None;
		}

		/// <summary>
		/// The frame count is reported as int.MaxValue.
		/// </summary>
		public int CalculatedFrameCount() => int.MaxValue;

	    public void Export(CompressionArguments args)
		{
			// Only J2K and JPC output is accepted; any other syntax throws DicomException 721.
			if (args.OutputTransferSyntax == "J2K" || args.OutputTransferSyntax == "JPC")
			{
				// An exporter is handed the data set alone; the pixels of its first frame are used.
				if (args.SourceArray == null)
					args = new CompressionArguments(args.DataSet, null, FramePixels(args.DataSet), args.DestinationStream, args.OutputTransferSyntax, args.Quality, args.WriteBehaviour);
				Compress(args);
				return;
			}
			throw new DicomException(721);
		}

		/// <summary>Native pixels of frame 1: bytes up to 8 bits allocated, ushorts above.</summary>
		static Array FramePixels(DicomDataSet ds)
		{
			byte[] bytes = ds.Pixels.ConvertFrame(1, ds, null, true).GetBytes();
			if (ds.BitsAllocated <= 8)
				return bytes;
			var words = new ushort[bytes.Length / 2];
			// An odd trailing byte is dropped, because words holds bytes.Length / 2 elements.
			Buffer.BlockCopy(bytes, 0, words, 0, words.Length * 2);
			return words;
		}

		public bool Import(ImportArguments args)
		{
			J2K j2k;
			var useJpp = args.InputTransferSyntax == "JPP";
			if (useJpp)
			{
				j2k = new JppDecompressor(args.DataSet, args.SourceStream, 1).j2k;
			}
			else
			{
				j2k = new J2K(args.SourceStream, StreamType.JPC, args.DataSet);
				j2k.ReadImage(true);
			}

			args.DataSet.Add(Keyword.SamplesPerPixel, j2k.siz.Csiz);
			args.DataSet.Add(Keyword.Rows, j2k.siz.Ysiz);
			args.DataSet.Add(Keyword.Columns, j2k.siz.Xsiz);
			// Bit depth comes from component 0 and is rounded up to whole bytes for BitsAllocated,
			// so a depth of 12 gives (12 + 7) / 8 * 8 = 16.
			args.DataSet.Add(Keyword.BitsAllocated, ((j2k.siz.BitDepth(0) + 7) / 8) * 8);
			args.DataSet.Add(Keyword.BitsStored, j2k.siz.BitDepth(0));
			args.DataSet.Add(Keyword.HighBit, j2k.siz.BitDepth(0) - 1);
			args.DataSet.Add(Keyword.PixelRepresentation, j2k.siz.Signed(0) ? 1 : 0);
			args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG 2000 Import");

			// Only 8-bit images get a default window: centre 128, width 255.
			if (j2k.siz.BitDepth(0) == 8)
			{
				args.DataSet.Add(Keyword.WindowCenter, 128);
				args.DataSet.Add(Keyword.WindowWidth, 255);
			}

			if (j2k.siz.Csiz == 1)
				args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
			else
				args.DataSet.Add(Keyword.PhotometricInterpretation, "RGB");

			args.SourceStream.Position = 0;
			// The buffer length is rounded up to even, so 1001 bytes become 1002, leaving a zero
			// pad byte at the end.
			byte[] buffer = Utils.NewByte((args.SourceStream.Length + 1) & ~1);
			args.SourceStream.Read(buffer, 0, (int)args.SourceStream.Length);

			args.DataSet.Add(Keyword.LossyImageCompressionMethod, "ISO_15444_1");
			args.DataSet.Add(Keyword.LossyImageCompression, "01");
			// Ratio is uncompressed bytes over the padded stream length. For example, 3 × 512 ×
			// 512 × 1 = 786432 over 78644 gives about 10.
			var ratio = (float)((long)(j2k.siz.Csiz * j2k.siz.Ysiz * j2k.siz.Xsiz) * ((j2k.siz.BitDepth(0) + 7) / 8)) / buffer.Length;
			args.DataSet.Add(Keyword.LossyImageCompressionRatio, ratio);
			UIDString ts = (UIDString)TransferSyntaxes.JPEG2000Lossy;

			if (useJpp)
			{
				j2k.DoDecompression(true, new PixelRequest(PixelRequest.FullArea, 1f, RequestType.Synchronous, 1, j2k.siz.Csiz));
				// The destination excludes the image offsets: (Xsiz − XOsiz) × (Ysiz − YOsiz) ×
				// Csiz samples.
				uint destLength = (uint)((j2k.siz.Xsiz - j2k.siz.XOsiz) * (j2k.siz.Ysiz - j2k.siz.YOsiz) * j2k.siz.Csiz);

				Array destArray;
				// Depths of 9 or more give (depth − 1) / 8 ≥ 1 and use ushorts; depths of 1 to 8
				// give 0 and use bytes.
				if ((j2k.siz.BitDepth(0) - 1) / 8 != 0)
					destArray = Utils.NewUshort(destLength);
				else
					destArray = Utils.NewByte(destLength);

				CopyJ2KtoPixels(j2k, args, destArray, null);
				args.DataSet.Add(Keyword.PixelData, destArray);
			}
			else if (args.ImportPixelData)
			{
				// The whole source stream becomes a single fragment, and the data set is switched
				// to the lossy JPEG 2000 syntax.
				var objComponent = new EncapsulatedFrameWriter((string)ts);
				args.DataSet.SetTransferSyntax((string)ts);
				objComponent.AddFragmentBytes(buffer);
				var objAttr = new DicomAttribute(args.DataSet, objComponent);
				args.DataSet.Add(objAttr);
			}

			return true;
		}

		internal static void FillValuesFromPixels(CompressionArguments args, J2K j2k)
		{
			// Each plane gets one array indexed [x, y], filled from row-major, sample-interleaved
			// source data.
			j2k.IntValues = new int[args.Planes][][][,];
			int max = (1 << j2k.P) - 1;
			// Unsigned samples are shifted down by 2^(BitsStored − 1), so 8-bit 200 becomes 72;
			// signed samples are not shifted.
			int DClevel = args.isSigned ? 0 : -(1 << (args.BitsStored - 1));
			int i = 0;
			var values = new int[args.Planes][][][,];
			int count = args.Planes;
			Size dims = args.Size;
			int height = dims.Height, width = dims.Width;

			for (int plane = 0; plane < count; plane++)
			{
				values[plane] = new int[1][][,];
				values[plane][0] = new int[1][,];
				values[plane][0][0] = new int[width, height];
			}

			bool rct = count == 3 && j2k.cod.MCTransformType == MultiComponentTransform.MCT;
			if (rct && j2k.cod.WaveletTransformType != WaveletTransform.Reversible)
			{
				if (j2k.cod.WaveletTransformType == WaveletTransform.Irreversible)
					throw new NotImplementedException("Irreversible tramsform not yet implemented");
				j2k.IntValues = values;
				return;
			}

			if (args.SourceArray is byte[] byteValues)
			{
				if (count == 1)
				{
					for (int y = 0; y < height; y++)
						for (int x = 0; x < width; x++)
							values[0][0][0][x, y] = byteValues[i++] + DClevel;
				}
				else if (rct)
				{
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							int r = byteValues[i++] + DClevel;
							int g = byteValues[i++] + DClevel;
							int b = byteValues[i++] + DClevel;
							// Reversible colour transform. For R = 10, G = 20, B = 30: Y = (40 +
							// 10 + 30) >> 2 = 20, Cb = 10, Cr = −10. The arithmetic shift floors
							// negative sums.
							values[0][0][0][x, y] = (2 * g + r + b) >> 2;
							values[1][0][0][x, y] = b - g;
							values[2][0][0][x, y] = r - g;
						}
					}
				}
				else
				{
					// Interleaved samples of one pixel are split across the planes in order.
					for (int y = 0; y < height; y++)
						for (int x = 0; x < width; x++)
							for (int plane = 0; plane < count; plane++)
								values[plane][0][0][x, y] = byteValues[i++] + DClevel;
				}
			}
			else if (args.isSigned)
			{
				var ushortValues = args.SourceArray as ushort[];
				int signBit = 1 << (j2k.P - 1);

				if (count == 1)
				{
					for (int y = 0; y < height; y++)
						for (int x = 0; x < width; x++)
							values[0][0][0][x, y] = ((ushortValues[i++] & max) ^ signBit) - signBit;
				}
				else if (rct)
				{
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							int r = ((ushortValues[i++] & max) ^ signBit) - signBit;
							int g = ((ushortValues[i++] & max) ^ signBit) - signBit;
							int b = ((ushortValues[i++] & max) ^ signBit) - signBit;
							values[0][0][0][x, y] = (2 * g + r + b) >> 2;
							values[1][0][0][x, y] = b - g;
							values[2][0][0][x, y] = r - g;
						}
					}
				}
				else
				{
					for (int y = 0; y < height; y++)
						for (int x = 0; x < width; x++)
							for (int plane = 0; plane < count; plane++)
								values[plane][0][0][x, y] = ((ushortValues[i++] & max) ^ signBit) - signBit;
				}
			}
			else
			{
				var ushortValues = args.SourceArray as ushort[];

				if (count == 1)
				{
					for (int y = 0; y < height; y++)
						for (int x = 0; x < width; x++)
							values[0][0][0][x, y] = (ushortValues[i++] & max) + DClevel;
				}
				else if (rct)
				{
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							int r = (ushortValues[i++] & max) + DClevel;
							int g = (ushortValues[i++] & max) + DClevel;
							int b = (ushortValues[i++] & max) + DClevel;
							values[0][0][0][x, y] = (2 * g + r + b) >> 2;
							values[1][0][0][x, y] = b - g;
							values[2][0][0][x, y] = r - g;
						}
					}
				}
				else
				{
					for (int y = 0; y < height; y++)
						for (int x = 0; x < width; x++)
							for (int plane = 0; plane < count; plane++)
								values[plane][0][0][x, y] = (ushortValues[i++] & max) + DClevel;
				}
			}

			j2k.IntValues = values;
		}

		internal override bool IsProgressive()
		{
			return false;
		}
	}
}
