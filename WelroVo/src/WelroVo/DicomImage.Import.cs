/*
 * Builds the pixel data and image attributes of a DICOM image from a file path, a stream or a GDI+
 * Image. File and stream imports first look for a codec keyed by the format name and, when none
 * succeeds, decode a bitmap and pass it to the Image import. The Image import sets the basic
 * dimensions, tries a codec keyed by the image's raw format GUID while holding the shared GDI
 * lock, and otherwise copies the pixels as one grey plane or as RGB. Lossy compression attributes
 * are added when a codec reports a lossy type and the source length is nonzero.
 */
using WelroVo.Enums;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using WelroVo.Internal.DicomCodecs;
using WelroVo.Codecs;
using System.IO;
using System.Drawing.Imaging;

namespace WelroVo
{
	internal partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Treats an indexed image as grey only if every palette entry has equal R, G and B. Other
		/// formats with at most 8 allocated bits are read as RGB and checked pixel by pixel. Any
		/// colour found sends the image to PixelsAsRGB.
		/// </summary>
		private byte[] GetPixelsFromImage(Image Image, int noOfFrames)
		{
			bool monochrome = false;
			byte[] monoPlane = null;
			byte[] rgbPixels = null;
			byte[] pixels;
			switch (Image.PixelFormat)
			{
				case PixelFormat.Format1bppIndexed:
				case PixelFormat.Format4bppIndexed:
				case PixelFormat.Format8bppIndexed:
				case PixelFormat.Format16bppGrayScale:
					monochrome = true;
					Color[] paletteEntries = Image.Palette.Entries;
					for (int loop = 0; loop < paletteEntries.Length; loop++)
					{
						Color colour = paletteEntries[loop];
						if (colour.R != colour.B || colour.R != colour.G)
						{
							monochrome = false;
							break;
						}
					}
					break;
				default:
					if (DataSet.BitsAllocated <= 8)
					{
						monochrome = true;
						DataSet.SetPIAndSamplesPerPixels(false);
						rgbPixels = Utils.NewByte(DataSet.ExpandedFrameLength * noOfFrames);
						Utils.PixelsFromImage(Image, rgbPixels, 3, noOfFrames, DataSet.Bytes, DataSet.Size);
						// The grey plane keeps the red byte of each triple, so 600 RGB bytes give
						// 200 grey bytes.
						monoPlane = Utils.NewByte(rgbPixels.Length / 3);
						int index = 0;
						// Stops at the first non-grey pixel; the partly filled plane is then
						// discarded because monochrome is false.
						for (int loop = 0; loop < rgbPixels.Length; loop += 3)
						{
							monoPlane[index++] = rgbPixels[loop];
							if (rgbPixels[loop] != rgbPixels[loop + 1] || rgbPixels[loop] != rgbPixels[loop + 2])
							{
								monochrome = false;
								break;
							}
						}
					}
					break;
			}

			if (!monochrome)
				return PixelsAsRGB(Image, noOfFrames);

			DataSet.SetPIAndSamplesPerPixels(true);
			// The indexed path leaves monoPlane null, and an all-zero plane is also re-read, so
			// both cases fetch pixels again with one sample per pixel.
			if (monoPlane != null && monoPlane.Any(x => x > 0))
			{
				pixels = monoPlane;
			}
			else
			{
				pixels = Utils.NewByte(DataSet.ExpandedFrameLength * noOfFrames);
				Utils.PixelsFromImage(Image, pixels, 1, noOfFrames, DataSet.Bytes, DataSet.Size);
			}
			// A grey result always gets a full 8-bit window: width 255 centred on 128.
			DataSet.Add(Keyword.WindowWidth, 255);
			DataSet.Add(Keyword.WindowCenter, 128);
			return pixels;
		}

		private byte[] PixelsAsRGB(Image Image, int noOfFrames)
		{
			DataSet.SetPIAndSamplesPerPixels(false);
			byte[] rgbPixels = Utils.NewByte(DataSet.ExpandedFrameLength * noOfFrames);
			Utils.PixelsFromImage(Image, rgbPixels, 3, noOfFrames, DataSet.Bytes, DataSet.Size);
			return rgbPixels;
		}

		public void Import(string FileName)
		{
			Image image = null;
			string LossyType = string.Empty;
			string ext = Path.GetExtension(FileName).ToUpper();

			// Without an extension the codec key stays empty; otherwise the dot is dropped, so
			// ".JPG" becomes "JPG".
			if (!string.IsNullOrEmpty(ext.Trim()))
				LossyType = ext.Substring(1);

			IImporter importObject = CodecGlobal.GetImportObject(LossyType, false);
			if (importObject != null)
			{
				var fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				// The stream is left open only when the stream import keeps it as a source
				// stream, which happens when the codec succeeds.
				bool kept = false;
				try
				{
					Import(fs, LossyType);
					// The stream import adds the stream to the pixel source streams only on codec
					// success, so that is the case where the stream must stay open.
					kept = DataSet.Pixels != null && DataSet.Pixels.SourceStreams.Contains(fs);
				}
				finally
				{
					if (!kept)
						fs.Dispose();
				}
				return;
			}
			// Without a codec, GDI+ is left to recognise the file format itself.
			CLogger.Log(null, LogLevel.WARNING, "No codec found for file extension: '" + LossyType + "'");

			//Attempting to load all types
			try
			{
				image = Image.FromFile(FileName, true);
				Import(image);
			}
			finally
			{
				image?.Dispose();
			}
		}

		public void Import(Image Image)
		{
			var frame = new FrameDimension(Image.FrameDimensionsList[0]);
			int noOfFrames = Image.GetFrameCount(frame);
			// Only 48bpp RGB and 64bpp ARGB images get 16 bits; every other format gets 8.
			int bits = (Image.PixelFormat == PixelFormat.Format48bppRgb || Image.PixelFormat == PixelFormat.Format64bppArgb) ? 16 : 8;
			DataSet.AddBasicImports(Image.Width, Image.Height, noOfFrames, bits);

			string LossyType = "";
			long LongSize = 0;
			bool bOut = false;
			object gdiLock = Utils.GdiLock;
			bool flag = false;
			try
			{
				// The ref flag makes sure the finally block releases the lock only if it was
				// taken.
				Monitor.Enter(gdiLock, ref flag);
				IImporter importObject = CodecGlobal.GetImportObject(Image.RawFormat.Guid.ToString().ToUpper(), false);
				if (importObject != null)
				{
					MemoryStream memoryStream = new MemoryStream();
					// The image is re-encoded as JPEG for the codec, and the length of that
					// encoding becomes the original length used for the compression ratio.
					Image.Save(memoryStream, ImageFormat.Jpeg);
					var importArguments = new ImportArguments(this.DataSet, memoryStream, Image.RawFormat.Guid.ToString());
					bOut = importObject.Import(importArguments);
					LossyType = importArguments.LossyType;
					LongSize = memoryStream.Length;
				}
				if (!bOut)
				{
					byte[] pixelBytes;
					// A positive ForceRGBForBitmapImport setting skips the grey check and always
					// stores RGB.
					if (DicomGlobal.GetRegWord("ForceRGBForBitmapImport", 0) > 0)
						pixelBytes = PixelsAsRGB(Image, noOfFrames);
					else
						pixelBytes = GetPixelsFromImage(Image, noOfFrames);

					// With one byte per sample the bytes are stored directly; otherwise they are
					// converted to a ushort array.
					if (Bytes == 1)
						Pixels = pixelBytes;
					else
						Pixels = Utils.ConvertByteArrayToUshortArray(pixelBytes);
				}
			}
			finally
			{
				if (flag)
					Monitor.Exit(gdiLock);
			}
			AddCompressionInfo(LossyType, LongSize);
		}

		public void Import(Stream Stream, string Format)
		{
			string LossyType = "";
			long LongSize = 0;
			bool bool1 = false;
			IImporter importObject = CodecGlobal.GetImportObject(Format, false);
			if (importObject != null)
			{
				ImportArguments importArguments = new ImportArguments(DataSet, Stream, Format);
				bool1 = importObject.Import(importArguments);
				if (bool1 && DataSet.Pixels != null)
				{
					DataSet.Pixels.SourceStreams.Add(Stream);
					LossyType = importArguments.LossyType;
					LongSize = Stream.Length;
				}
			}
			if (!bool1)
			{
				// A video format has no bitmap fallback, so a failed codec import raises an error.
				if (Utils.IsVideoFormat(Format))
					throw new DicomException(999, "Video import failed, ensure codec is present");

				Bitmap Image = Utils.BitmapFromStream(Stream);
				try
				{
					Import(Image);
				}
				finally
				{
					Image?.Dispose();
				}
			}
			AddCompressionInfo(LossyType, LongSize);
		}

		private void AddCompressionInfo(String LossyType, Int64 OriginalLength)
		{
			if (!String.IsNullOrEmpty(LossyType))
			{
				// set lossy compression status
				if (OriginalLength != 0)
				{
					DataSet.Add(Keyword.LossyImageCompressionMethod, LossyType);
					DataSet.Add(Keyword.LossyImageCompression, "01");
					// The ratio is the expanded frame length over the source length, for example
					// 300000 / 30000 = 10.
					DataSet.Add(Keyword.LossyImageCompressionRatio, DataSet.ExpandedFrameLength / (float)OriginalLength);
				}
			}
		}

		public DicomImage SubImage(Point Offset, Size Size, float Magnification, int Frame)
		{
			// Passes ScaleMode.Unspecified to the full overload.
			return this.SubImage(Offset, Size, Magnification, Frame, ScaleMode.Unspecified);
		}

	}
}
