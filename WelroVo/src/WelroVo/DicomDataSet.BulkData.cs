using System;
using System.Collections.Generic;
using System.IO;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.UIDs;
using System.Net.Http;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http.Headers;



namespace WelroVo
{
	/// <summary>
	/// This class represents a DICOM Dataset. It is a dynamic collection of <see cref="DicomAttribute"/> objects and should
	/// also hold the reference to the appropriate codec for the Stream 
	/// </summary>
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		internal class NativeFrameCodec : SimpleCodec
		{
			public NativeFrameCodec() : 
				base(16, false)
			{
			}

			public override void Compress(CompressionArguments args)
			{
				// This codec only reads native frames, so compression is always refused.
				throw new NotSupportedException();
			}

			public override void Decompress(DecompressionArguments args)
			{
				if (args.DestinationArray is byte[])
				{
					// Only one native frame length is read into a byte destination, so the
					// destination must hold at least that many bytes.
					args.SourceStream.Read(args.DestinationArray as byte[], 0, (int)args.DataSet.NativeFrameLength);
					return;
				}
				if (args.DestinationArray is ushort[])
				{
					byte[] numArray = new byte[args.SourceStream.Length];
					args.SourceStream.Read(numArray, 0, (int)args.DataSet.NativeFrameLength);
					// The copy works in bytes, so each pair of bytes forms one ushort in the
					// machine's byte order.
					Buffer.BlockCopy(numArray, 0, args.DestinationArray, 0, (int)args.SourceStream.Length);
					return;
				}
			}
		}

		private class ChangeListener
		{
			public int[] Values;
			public int Start;
			public int Length;
			public int Step;
		}

		private struct AttributeKey
		{
			public readonly Keyword KeywordCode;
			public readonly ElementHandler Handler;

			public AttributeKey(Keyword keywordCode, ElementHandler handler)
			{
				KeywordCode = keywordCode;
				Handler = handler;
			}
		}

		private void SetLossyCompressionInfo(string comment, long x)
		{
			// The tags are written only when there is a non-empty method name and a non-zero
			// compressed length; the zero check also keeps the ratio from dividing by zero.
			if (!(comment != null ? comment == "" : true) && x != 0)
			{
				Add(Keyword.LossyImageCompressionMethod, comment);
				Add(Keyword.LossyImageCompression, "01");
				// The ratio is expanded size over compressed size, so a 1,000,000 byte frame
				// stored in 100,000 bytes gives 10.
				Add(Keyword.LossyImageCompressionRatio, (float)ExpandedFrameLength / x);
			}
		}
		private HttpContent DownloadBulkData(Uri uri, string type)
		{
			HttpContent content = null;
			if (type != null)
			{
				using (HttpClient httpClient = new HttpClient())
				{
					// The Accept header asks for multipart/related, with both the part type and
					// the original transfer syntax as quoted parameters.
					var mediaTypeWithQualityHeaderValue = new MediaTypeWithQualityHeaderValue("multipart/related");
					mediaTypeWithQualityHeaderValue.Parameters.Add(new NameValueHeaderValue("type", "\"" + type + "\""));
					mediaTypeWithQualityHeaderValue.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + OriginalTS + "\""));
					httpClient.DefaultRequestHeaders.Accept.Add(mediaTypeWithQualityHeaderValue);
					// This blocks on the async request; the value is the content of the reply's
					// first part, read before the client that fetched it is disposed.
					DicomWeb.RestfulResponse.ForEachPart(httpClient.GetAsync(uri).Result.Content, part => content ??= part);
				}
				return content;
			}
			// With no media type given, nothing is requested and null is returned.
			return null;
		}
		private void ResolveBulkData(DicomAttribute attribute, Func<Uri, string, HttpContent> fn, bool merge)
		{
			// A fetch function that returns null gives no bytes, which the check below reports.
			byte[] bkDta = fn(new Uri(attribute.BulkDataUri), "application/octet-stream")?.ReadAsByteArrayAsync().Result;
			if (bkDta != null)
			{
				attribute.SetValueBytes(bkDta, false);
				// The URI is cleared only after the bytes are stored, so an attribute that still
				// has a URI is one whose value was never fetched.
				attribute.BulkDataUri = null;
				return;
			}
			string msg = string.Format("No BulkData obtained from {0} for attribute ({1},{2})", attribute.BulkDataUri, attribute._Group.ToString("X4"), attribute._Element.ToString("X4"));
			DicomLogger.LogMessage(null, LogLevel.WARNING, msg);
			// When merging, a missing value is treated as an error; otherwise only the warning is
			// logged and the attribute keeps its URI.
			if (merge)
				throw new DicomException(0x2CA, attribute.BulkDataUri, attribute._Group.ToString("X4"), attribute._Element.ToString("X4"));
		}

		/// <summary>
		/// Gets all bulk data associated with a dataset, retrieving it over HTTP
		/// from the bulk data URI of each attribute
		/// </summary>
		public void GetAllBulkData()
		{
			MergeBulkData(FetchBulkData, true);
		}
		/// <summary>
		/// Gets all bulk data associated with a dataset, retrieving it over HTTP/HTTPS
		/// from the bulk data URI of each attribute
		/// </summary>
		public void GetAllURIBulkData()
		{
			MergeBulkData(DownloadBulkData, true);
		}
		public void SetDicomCodec(UID TS, IDecompressor dec, Stream Stream)
		{
			SetTransferSyntax((string)TS);
			if (decompressors == null)
			{
				// The array is sized from FrameCount only the first time; later calls replace the
				// first entry and keep the existing array.
				decompressors = new IDecompressor[FrameCount];
			}
			decompressors[0] = dec;
			ReadStreamElement reader = new ReadStreamElement((string)TS);
			reader.AddFragmentAt(new EmbeddedChunk(Stream, 0, Stream.Length), 0);
			DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, this)
			{
				pixels = reader
			};
			Add(attribute);
		}
		public void SetNonDicomCodec(IFrameSource source)
		{
			SetTransferSyntax("NON-DICOM");
			FrameSourceReader reader = new FrameSourceReader(source);
			DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, this)
			{
				pixels = reader
			};
			Add(attribute);
		}
		internal void ConfigureImage(int bits, int samplesPerPixel, Matrix m, Size si, float aspectRatio)
		{
			Add(Keyword.SamplesPerPixel, samplesPerPixel);
			SetString(Keyword.PhotometricInterpretation, samplesPerPixel == 1 ? "MONOCHROME2" : "RGB");
			SetUShort(Keyword.Rows, (ushort)si.Height);
			SetUShort(Keyword.Columns, (ushort)si.Width);
			SetUShort(Keyword.BitsStored, (ushort)bits);
			// HighBit is one below BitsStored because the bits are stored from bit 0 upwards.
			SetUShort(Keyword.HighBit, (ushort)(bits - 1));
			SetUShort(Keyword.PixelRepresentation, 0);
			SetPlanarConfiguration(0);
			// With unsigned pixels the window covers the whole stored range; for 8 bits the centre
			// is 128 and the width is 255.
			Add(Keyword.WindowCenter, 1 << bits - 1);
			Add(Keyword.WindowWidth, (1 << bits) - 1);
			if (aspectRatio == 1f)
				return;
			// The pixel shape is passed through the transform, so a rotation by 90 degrees swaps
			// width and height, and 0.5 becomes an effective ratio of 2.
			var sc = MatrixExtensions.TransformSizeAbs(m, new SizeF(aspectRatio, 1f));
			var effectiveRatio = (sc.Width / sc.Height);
			// A ratio within 1% of square is treated as square, so PixelAspectRatio is only
			// written when the transformed pixels are visibly non-square.
			if (effectiveRatio < 0.99 || effectiveRatio > 1.01)
				SetString(Keyword.PixelAspectRatio, $"{(int)(2520f * effectiveRatio + 0.5f)}\\{2520}");
		}
		/// <summary>
		/// Gets the pixel data of a single frame of this dataset as a byte array.
		/// </summary>
		/// <param name="Frame">The frame to retrieve</param>
		/// <param name="cache">Whether the converted frame may be cached</param>
		/// <returns>The frame's pixel data, or null if it is not held as bytes</returns>
		public byte[] GetRawFrame(int Frame,bool cache)
		{
			return (Pixels.ConvertFrame(Frame, this, null,cache).GetArray() as byte[]);
		}
		internal DicomDataSet CreateRenderedImage(int bits, int planes, bool flag, float zoom, Rectangle area, bool squarePixels, int frame)
		{
			return new ImageRenderer(this).RenderScaled(bits, planes, flag, zoom, area, squarePixels, frame, 1).DataSet;
		}
		/// <summary>
		/// Render a single frame of this dataset as a new dataset suitable for printing.
		/// </summary>
		/// <param name="Bits">The number of bits that each pixel in the rendered output should be constrained to</param>
		/// <param name="Planes">The number of planes in the rendered output</param>
		/// <param name="Zoom">The magnification applied to the source image</param>
		/// <param name="Area">The area of the source image to render</param>
		/// <param name="SquarePixels">Whether the output should have square pixels</param>
		/// <param name="Frame">The frame number to render. Note that only one frame is rendered and returned
		/// per call to <see cref="PrinterImage"/></param>
		/// <returns>A dataset holding the rendered frame</returns>
		public DicomDataSet PrinterImage(
			int Bits, int Planes, float Zoom,
			Rectangle Area, bool SquarePixels, int Frame)
		{
			return new ImageRenderer(this).
				RenderScaled(Bits, Planes, false, Zoom, Area, SquarePixels, Frame, 1).DataSet;
		}
		/// <summary>
		/// A general-purpose method for generating subimages
		/// </summary>
		/// <param name="Offset">The offset of the subimage within the source image</param>
		/// <param name="Size">The size of the subimage</param>
		/// <param name="Magnification">The magnification applied to the source image</param>
		/// <param name="Frame">The frame to use</param>
		/// <param name="Scaling">The scaling mode</param>
		/// <returns>A dataset holding the subimage</returns>
		public DicomDataSet SubImage(Point Offset, Size Size, float Magnification,
			int Frame, ScaleMode Scaling = ScaleMode.Unspecified)
		{
			return new ImageRenderer(this).ResizeFrame(Offset, Size, Magnification, Frame,Scaling).DataSet;
		}
		private void SetWordValue(ushort s)
		{
			DicomMediaUtilities.ConvertHologicPixelFrames(s, this);
		}
		private HttpContent FetchBulkData(Uri uri, string type)
		{
			return DownloadBulkData(uri, type);
		}
	}
}
