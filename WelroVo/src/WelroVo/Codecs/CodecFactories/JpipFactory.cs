/*
 * Lists the two JPIP referenced transfer syntaxes for compression and decompression only.
 * Decompression builds a JppDecompressor from the dataset and frame number and does not use the
 * supplied stream. Compression returns a new JpipCompressor.
 */
using System;
using WelroVo.Codecs.JPIP;
using WelroVo.InternalCodecs.JPEG2000;

namespace WelroVo.Codecs.CodecFactories
{
    internal class JpipFactory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			if (Operation == Enums.CodecOperation.Decompress || Operation == Enums.CodecOperation.Compress)
			{
				return [UIDs.TransferSyntaxes.JPIPReferenced, UIDs.TransferSyntaxes.JPIPReferencedDeflate];
			}
			else
			{
				return Array.Empty<string>();
			}
		}

		public override IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, DicomDataSet DataSet, int Frame)
		{
			// The second constructor argument is passed as null.
			return new JppDecompressor(DataSet, null, Frame);
		}

		public override ICompressor Compressor(string TransferSyntax)
		{
			return new JpipCompressor();
		}

		public override IImporter Importer(string Format)
		{
			throw new NotImplementedException();
		}

		public override IExporter Exporter(string Format)
		{
			throw new NotImplementedException();
		}

		public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
		{
			// Rewinds and matches the same two leading bytes, 255 then 79, that Jpeg2000Factory
			// accepts, but without its optional scan through the stream.
			stream.Position = 0;
			if (stream.ReadByte() != 255)
			{
				return false;
			}

			return stream.ReadByte() == 79;
		}
	}
}
