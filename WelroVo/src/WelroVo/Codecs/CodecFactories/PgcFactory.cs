/*
 * Provides a codec factory that offers only the PGC and PGX formats, and only for import. Asking
 * it for a decompressor, compressor or exporter throws NotSupportedException, and CheckStart never
 * claims a stream.
 */
using System;

namespace WelroVo.Codecs.CodecFactories
{
	/// <summary>
	/// PGC/PGX pictures: import only (written after the one in CodecFactories.cs).
	/// </summary>
	internal class PgcFactory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			if (Operation == Enums.CodecOperation.Import)
				return ["PGC", "PGX"];
			return Array.Empty<string>();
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
			// Any format name gets a new PGC importer; the name is not checked.
			return new PGC();
		}

		public override IExporter Exporter(string Format)
		{
			throw new NotSupportedException();
		}

		public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
		{
			return false;
		}
	}
}
