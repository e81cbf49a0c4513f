/*
 * Lists the baseline and extended JPEG transfer syntaxes for compression and decompression. For
 * import it lists file extensions, a fixed identifier string and the same two syntaxes. Every role
 * is served by a new JpegLossyCodec, and export is not in any list.
 */
using System;
using WelroVo.InternalCodecs;

namespace WelroVo.Codecs.CodecFactories
{
    internal class JpegLossyFactory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			switch (Operation)
			{
				case Enums.CodecOperation.Decompress:
					return [UIDs.TransferSyntaxes.JPEGBaseline, UIDs.TransferSyntaxes.JPEGExtended];
				case Enums.CodecOperation.Compress:
					return [UIDs.TransferSyntaxes.JPEGBaseline, UIDs.TransferSyntaxes.JPEGExtended];
				case Enums.CodecOperation.Import:
					return ["JPG", "JPEG", "b96b3cae-0728-11d3-9d7b-0000f81ef32e", UIDs.TransferSyntaxes.JPEGBaseline, UIDs.TransferSyntaxes.JPEGExtended];
				default:
					return Array.Empty<string>();
			}
		}

		public override IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, DicomDataSet DataSet, int Frame)
		{
			return new JpegLossyCodec();
		}

		public override ICompressor Compressor(string TransferSyntax)
		{
			// Only the compressor is built with the requested transfer syntax. The decompressor
			// and the importer use the parameterless constructor.
			return new JpegLossyCodec(TransferSyntax);
		}

		public override IImporter Importer(string Format)
		{
			return new JpegLossyCodec();
		}

		public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
		{
			// Rewinds before reading, so the test is always on the first two bytes: 255 then 216.
			stream.Position = 0;
			if (stream.ReadByte() != 255)
			{
				return false;
			}

			return stream.ReadByte() == 216;
		}

		public override IExporter Exporter(string Format)
		{
			throw new NotImplementedException();
		}
	}
}
