/*
 * Maps each codec operation to the JPEG 2000 transfer syntaxes or file extensions it handles, and
 * returns a new Jpeg2000 for every role. Only the decompressor passes on the data stream and
 * dataset; the other creators ignore their arguments. CheckStart inspects a stream's leading bytes
 * to decide whether this factory applies.
 */
using System;

namespace WelroVo.Codecs.CodecFactories
{
    internal class Jpeg2000Factory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			switch (Operation)
			{
				case Enums.CodecOperation.Decompress:
					return [UIDs.TransferSyntaxes.JPEG2000Lossless, UIDs.TransferSyntaxes.JPEG2000Lossy];
				case Enums.CodecOperation.Compress:
					return [UIDs.TransferSyntaxes.JPEG2000Lossless, UIDs.TransferSyntaxes.JPEG2000Lossy];
				case Enums.CodecOperation.Import:
					return ["JPC", "J2K", "JPP", UIDs.TransferSyntaxes.JPEG2000Lossless, UIDs.TransferSyntaxes.JPEG2000Lossy];
				case Enums.CodecOperation.Export:
					// JP2 is listed here for export, while JP2Factory is the one that lists JP2
					// for import.
					return ["JPC", "J2K", "JP2"];
				default:
					return Array.Empty<string>();
			}
		}

		public override IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, DicomDataSet DataSet, int Frame)
		{
			return new Jpeg2000(Data, DataSet);
		}

		public override ICompressor Compressor(string TransferSyntax)
		{
			return new Jpeg2000();
		}

		public override IImporter Importer(string Format)
		{
			return new Jpeg2000();
		}

		public override IExporter Exporter(string Format)
		{
			return new Jpeg2000();
		}

		public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
		{
			stream.Position = 0;
			int b = stream.ReadByte();
			if (b == -1)
			{
				return false;
			}

			// When the SkipJ2KDefinedBoxes setting is positive, the whole stream is scanned for a
			// 255 followed by 79, so data preceded by other bytes can still match; for example,
			// the bytes 0,0,255,79 return true at the fourth byte.
			if (DicomGlobal.GetRegWord("SkipJ2KDefinedBoxes", 0) > 0)
			{
				while (b != -1)
				{
					if (b == 255 && stream.ReadByte() == 79)
					{
						return true;
					}
					b = stream.ReadByte();
				}
			}

			// After a scan that finds no match, b is -1, so this returns false. Without the
			// setting, b still holds the first byte.
			if (b != 255)
			{
				return false;
			}

			return stream.ReadByte() == 79;
		}
	}
}
