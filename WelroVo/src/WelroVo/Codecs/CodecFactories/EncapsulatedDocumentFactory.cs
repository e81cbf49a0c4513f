/*
 * Advertises PDF, CDA and STL as formats for both import and export, and hands out a new
 * InternalCodecs.EncapsulatedDocument for either direction. Compression and decompression are not
 * offered, so those two creators throw NotSupportedException.
 */
using System;

namespace WelroVo.Codecs.CodecFactories
{
	internal class EncapsulatedDocumentFactory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			switch (Operation)
			{
				// Export falls through to Import, so both operations share one list.
				case Enums.CodecOperation.Export:
				case Enums.CodecOperation.Import:
					return ["PDF", "CDA", "STL"];
				default:
					return Array.Empty<string>();
			}
		}

		public override IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, DicomDataSet DataSet, int Frame)
		{
			throw new NotSupportedException();
		}

		public override ICompressor Compressor(string TransferSyntax)
		{
			throw new NotSupportedException();
		}

		public override IImporter Importer(string Format)
		{
			// Format is not inspected, so every listed format gets the same codec type.
			return new InternalCodecs.EncapsulatedDocument();
		}

		public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
		{
			throw new NotImplementedException();
		}

		public override IExporter Exporter(string Format)
		{
			return new InternalCodecs.EncapsulatedDocument();
		}
	}
}
