// Stand-in for the FFmpeg video adapter (FFmpeg.Adapter.x64.40.dll) that WelroVo's CodecGlobal
// loads by reflection. It is not the product's adapter: it hands the work to Debian's ffmpeg and
// ffprobe command-line tools (package "ffmpeg"). Import keeps the MPEG-2 / H.264 stream
// as it is, in one fragment; frames are decoded by ffmpeg to 8-bit RGB. Export ("VIDEO/<container>/
// <codec>" as ImageRenderer names MPG, MP4 and AVI, and "V-GIF") renders every frame with the
// library (DicomDataSet.Bitmap) to 8-bit RGB and has ffmpeg encode them through a temporary file,
// at 1000 / Frame Time frames a second (else Recommended Display Frame Rate, else Cine Rate, else
// 25): video at fixed quantiser 2, an odd width or height padded by repeating the last column or
// row (yuv420p needs even sizes), RGB to YUV with accurate rounding; GIF with one palette made
// from all frames.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.UIDs;

namespace FFmpeg.Adapter
{
	public class MpegFactory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
		{
			if (Operation == CodecOperation.Decompress)
				return new[] { TransferSyntaxes.MPEG2, TransferSyntaxes.MPEG2_HL, TransferSyntaxes.MPEG4, TransferSyntaxes.MPEG4_BD };
			if (Operation == CodecOperation.Import)
				return new[] { "MPEG", "MPG", "MP2", "M2V", "MP4", "H264", "264", "VIDEO" };
			if (Operation == CodecOperation.Export)
				return new[] { "VIDEO", "V-GIF" };
			return Array.Empty<string>();
		}

		public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
		{
			var ms = new MemoryStream();
			Data.Position = 0;
			Data.CopyTo(ms);
			return new VideoCodec(new FfmpegFrames(ms.ToArray()));
		}

		public override ICompressor Compressor(string TransferSyntax) => throw new NotSupportedException();

		public override IImporter Importer(string Format) => new VideoImporter();

		public override IExporter Exporter(string Format) => new VideoExporter(Format);

		public override bool CheckStart(Stream stream, string TransferSyntax) => true;

		/// <summary>Transfer syntax for the codec ffprobe names; HD MPEG-2 is Main Profile @ High Level.</summary>
		internal static string SyntaxFor(string codec, int height) => codec switch
		{
			"mpeg2video" => height > 576 ? TransferSyntaxes.MPEG2_HL : TransferSyntaxes.MPEG2,
			"h264" => TransferSyntaxes.MPEG4,
			_ => throw new NotSupportedException("Video codec " + codec)
		};
	}

	/// <summary>Puts the video stream into the data set unchanged, as a single fragment.</summary>
	internal class VideoImporter : IImporter
	{
		public object LockObject() => this;

		public bool Import(ImportArguments args)
		{
			var ms = new MemoryStream();
			args.SourceStream.Position = 0;
			args.SourceStream.CopyTo(ms);
			var frames = new FfmpegFrames(ms.ToArray());
			DicomDataSet ds = args.DataSet;
			ds.Add(Keyword.SamplesPerPixel, 3);
			ds.Add(Keyword.PhotometricInterpretation, "YBR_PARTIAL_420");
			ds.Add(Keyword.PlanarConfiguration, 0);
			ds.Add(Keyword.Rows, frames.Height);
			ds.Add(Keyword.Columns, frames.Width);
			ds.Add(Keyword.BitsAllocated, 8);
			ds.Add(Keyword.BitsStored, 8);
			ds.Add(Keyword.HighBit, 7);
			ds.Add(Keyword.PixelRepresentation, 0);
			ds.Add(Keyword.NumberOfFrames, frames.CalculatedNumberOfFrames());
			ds.Add(Keyword.FrameTime, 1000.0 / frames.FrameRate);
			args.SourceStream.Position = 0;
			ds.SetDicomCodec((UID)MpegFactory.SyntaxFor(frames.Codec, frames.Height), new VideoCodec(frames), args.SourceStream);
			return true;
		}
	}

	/// <summary>Renders the frames and has ffmpeg write them in the container and codec the format names.</summary>
	internal class VideoExporter : IExporter
	{
		readonly string[] format;

		internal VideoExporter(string Format) => format = Format.ToLowerInvariant().Split('/');

		public object LockObject() => this;

		public void Export(CompressionArguments args)
		{
			DicomDataSet ds = args.DataSet;
			string raw = Path.GetTempFileName(), output = Path.GetTempFileName();
			int width = 0, height = 0, count = (int)(Number(ds, Keyword.NumberOfFrames) ?? 1);
			using (var frames = File.Create(raw))
				for (int frame = 1; frame <= count; frame++)
					using (Bitmap bitmap = ds.Bitmap(frame))
					{
						width = bitmap.Width;
						height = bitmap.Height;
						BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
						var row = new byte[width * 3];
						for (int y = 0; y < height; y++)
						{
							Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
							frames.Write(row, 0, row.Length);
						}
						bitmap.UnlockBits(data);
					}
			string encode = format[0] == "v-gif" ? "-vf split[a][b];[a]palettegen[p];[b][p]paletteuse -c:v gif -f gif"
				: $"-sws_flags accurate_rnd+full_chroma_int -vf format=gbrp,pad={width + width % 2}:{height + height % 2},fillborders=right={width % 2}:bottom={height % 2}:mode=smear -c:v {format[2]} -q:v 2 -f {format[1]}";
			string rate = FrameRate(ds).ToString(CultureInfo.InvariantCulture);
			FfmpegFrames.Run("ffmpeg", $"-nostdin -v error -y -f rawvideo -pix_fmt bgr24 -s {width}x{height} -framerate {rate} -i \"{raw}\" {encode} \"{output}\"");
			using (var video = File.OpenRead(output))
				video.CopyTo(args.DestinationStream);
			File.Delete(raw);
			File.Delete(output);
		}

		/// <summary>Frames a second from Frame Time (ms), else the display or cine rate, else 25.</summary>
		static double FrameRate(DicomDataSet ds) =>
			1000 / Number(ds, Keyword.FrameTime) ?? Number(ds, Keyword.RecommendedDisplayFrameRate) ?? Number(ds, Keyword.CineRate) ?? 25;

		/// <summary>A positive number the attribute holds, else null.</summary>
		static double? Number(DicomDataSet ds, Keyword keyword) =>
			double.TryParse(Convert.ToString(ds[keyword].Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0 ? value : null;
	}

	/// <summary>Frames of one video stream, decoded once by ffmpeg to packed RGB bytes.</summary>
	internal class FfmpegFrames : IFrameSource
	{
		readonly string file;
		byte[] rgb;
		internal readonly string Codec;
		internal readonly int Width, Height;
		internal readonly double FrameRate;

		internal FfmpegFrames(byte[] video)
		{
			file = Path.GetTempFileName();
			File.WriteAllBytes(file, video);
			string[] p = Text(Run("ffprobe", "-v error -select_streams v:0 -show_entries stream=codec_name,width,height,r_frame_rate -of csv=p=0 \"" + file + "\"")).Trim().Split(',');
			Codec = p[0];
			Width = int.Parse(p[1]);
			Height = int.Parse(p[2]);
			string[] rate = p[3].Split('/');
			FrameRate = double.Parse(rate[0], CultureInfo.InvariantCulture) / double.Parse(rate[1], CultureInfo.InvariantCulture);
		}

		static string Text(byte[] b) => System.Text.Encoding.ASCII.GetString(b);

		internal static byte[] Run(string tool, string arguments)
		{
			var psi = new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
			using var process = Process.Start(psi);
			var ms = new MemoryStream();
			process.StandardOutput.BaseStream.CopyTo(ms);
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new IOException(tool + " failed with exit code " + process.ExitCode);
			return ms.ToArray();
		}

		byte[] Rgb => rgb ??= Run("ffmpeg", "-v error -i \"" + file + "\" -f rawvideo -pix_fmt rgb24 -");

		int FrameLength => Width * Height * 3;

		public int CalculatedNumberOfFrames() => Rgb.Length / FrameLength;

		public void ReadFrame(int frame0, Array result, int frameCount)
		{
			Buffer.BlockCopy(Rgb, frame0 * FrameLength, result, 0, Math.Min(FrameLength, Buffer.ByteLength(result)));
		}

		public IFrameSource Clone() => this;
	}
}
