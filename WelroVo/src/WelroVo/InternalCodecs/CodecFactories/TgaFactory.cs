/*
 * Offers the TGA importer under the name "TGA" and only for import. Other operations get an empty
 * list or NotSupportedException. CheckStart accepts any stream without reading it, so only
 * Import's own header checks reject input.
 */
using System;
using System.IO;
using WelroVo.Codecs;
using WelroVo.Enums;

namespace WelroVo.InternalCodecs.CodecFactories
{
    internal class TgaFactory : CodecFactory {
        public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
        {
            if (Operation == CodecOperation.Import)
                return new[] {"TGA"};
            // Other operations get an empty list.
            return new string[] { };
        }

        public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame) {
            throw new NotSupportedException();
        }

        public override ICompressor Compressor(string TransferSyntax)
        {
            throw new NotSupportedException();
        }

        public override IImporter Importer(string TransferSyntax)
        {
            return new TGA();
        }

        public override bool CheckStart(Stream stream, string TransferSyntax)
        {
            return true;
        }

        public override IExporter Exporter(string TransferSyntax)
        {
            throw new NotSupportedException();
        }
    }

   
}
