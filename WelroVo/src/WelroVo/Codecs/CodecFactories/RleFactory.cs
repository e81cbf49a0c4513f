/*
 * Provides a codec factory for RLE Lossless that returns a new Rle object as both decompressor and
 * compressor, whatever syntax name is passed. Import and export throw NotSupportedException.
 */
using System;

namespace WelroVo.Codecs.CodecFactories
{
	/// <summary>
	/// RLE Lossless: compression and decompression only (written after the one in CodecFactories.cs).
	/// </summary>
	internal class RleFactory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			if (Operation == Enums.CodecOperation.Decompress || Operation == Enums.CodecOperation.Compress)
				return [UIDs.TransferSyntaxes.RLELossless];
			return Array.Empty<string>();
		}

		public override IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, DicomDataSet DataSet, int Frame)
		{
			return new Rle();
		}

		public override ICompressor Compressor(string TransferSyntax)
		{
			return new Rle();
		}

		public override IImporter Importer(string Format)
		{
			throw new NotSupportedException();
		}

		public override IExporter Exporter(string Format)
		{
			throw new NotSupportedException();
		}

		public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
		{
			// Byte 0 holds the low byte of the little-endian segment count and may be anything,
			// but bytes 1 to 3 must be zero.
			stream.Position = 1L;
			if (stream.ReadByte() != 0 || stream.ReadByte() != 0 || stream.ReadByte() != 0)
				return false;
			// Bytes 4 to 7 must hold 64, the offset of the first segment just past the 64-byte
			// header. A stream shorter than 8 bytes fails here because ReadByte returns -1.
			if (stream.ReadByte() != 64)
				return false;
			return stream.ReadByte() == 0 && stream.ReadByte() == 0 && stream.ReadByte() == 0;
		}
	}
}
