/*
 * Offers the two JPEG lossless transfer syntaxes for compression and decompression, and creates a
 * new JpegLossless for either role whatever the transfer syntax. CheckStart tests only two leading
 * bytes.
 */
using System;

namespace WelroVo.Codecs.CodecFactories
{
    internal class JpegLosslessFactory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			switch (Operation)
			{
				case Enums.CodecOperation.Decompress:
					return [UIDs.TransferSyntaxes.JPEGLosslessFirstOrder, UIDs.TransferSyntaxes.JPEGLossless];
				case Enums.CodecOperation.Compress:
					return [UIDs.TransferSyntaxes.JPEGLosslessFirstOrder, UIDs.TransferSyntaxes.JPEGLossless];
			}
		
			return Array.Empty<string>();
		}

		public override IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, DicomDataSet DataSet, int Frame)
		{
			return new JpegLossless();
		}

		public override ICompressor Compressor(string TransferSyntax)
		{
			return new JpegLossless();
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
			// The stream is not rewound here, so the two bytes tested are the ones at the caller's
			// current position. With the position at 0, the bytes 255 then 216 return true.
			if (stream.ReadByte() != 255)
			{
				return false;
			}

			return stream.ReadByte() == 216;
		}
	}
}
