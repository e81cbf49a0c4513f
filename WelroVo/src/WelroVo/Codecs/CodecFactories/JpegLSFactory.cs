/*
 * Offers the two JPEG-LS transfer syntaxes for compression and decompression only. It returns a
 * new JpegLs for either role and ignores the stream, dataset and frame passed in.
 */
using System;

namespace WelroVo.Codecs.CodecFactories
{
	internal class JpegLSFactory : CodecFactory
	{
		public override string[] SupportedTransferSyntaxes(Enums.CodecOperation Operation)
		{
			switch (Operation)
			{
				case Enums.CodecOperation.Decompress:
					return [UIDs.TransferSyntaxes.JPEGLSLossless, UIDs.TransferSyntaxes.JPEGLSLossy];
				case Enums.CodecOperation.Compress:
					return [UIDs.TransferSyntaxes.JPEGLSLossless, UIDs.TransferSyntaxes.JPEGLSLossy];
			}

			// Any operation not matched above, including Import and Export, gets an empty list.
			return Array.Empty<string>();
		}

		public override IDecompressor Decompressor(string TransferSyntax, System.IO.Stream data, DicomDataSet parent, int Frame)
		{
			return new JpegLs();
		}

		public override ICompressor Compressor(string TransferSyntax)
		{
			return new JpegLs();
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
			// Rewinds to the start, then requires exactly the bytes 255, 216, 255 and 247 in that
			// order. A read past the end returns -1, so a stream shorter than four bytes fails the
			// match.
			stream.Position = 0;
			if (stream.ReadByte() != 255)
			{
				return false;
			}

			if (stream.ReadByte() != 216)
			{
				return false;
			}

			if (stream.ReadByte() != 255)
			{
				return false;
			}

			return stream.ReadByte() == 247;
		}
	}
}
