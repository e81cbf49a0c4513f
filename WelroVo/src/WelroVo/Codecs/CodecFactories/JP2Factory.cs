/*
 * Registers JP2 as an import-only format and creates a new JP2 importer on request. Every other
 * operation yields an empty list, and the compressor and decompressor creators throw
 * NotSupportedException.
 */
using System;
using WelroVo.InternalCodecs;

namespace WelroVo.Codecs.CodecFactories
{
    internal class JP2Factory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			if (Operation == Enums.CodecOperation.Import)
			{
				return new[] {"JP2"};
			}
			else
			{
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
			// Format is ignored because JP2 is the only format listed for import.
			return new JP2();
		}

		public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
		{
			throw new NotImplementedException();
		}

		public override IExporter Exporter(string Format)
		{
			throw new NotImplementedException();
		}
	}
}
