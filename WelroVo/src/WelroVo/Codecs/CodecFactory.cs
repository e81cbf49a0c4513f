/*
 * Abstract base for codec providers. Each subclass lists the names it handles per operation, hands
 * out the matching decompressor, compressor, importer or exporter, and checks a stream's start.
 * The protected constructor limits creation to subclasses.
 */
using System.IO;
using WelroVo.Enums;

namespace WelroVo.Codecs
{
    public abstract class CodecFactory
    {
        public abstract string[] SupportedTransferSyntaxes(CodecOperation Operation);

        public abstract IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame);

        public abstract ICompressor Compressor(string TransferSyntax);

        public abstract IImporter Importer(string Format);

        public abstract IExporter Exporter(string Format);

        public abstract bool CheckStart(Stream stream, string TransferSyntax);

        protected CodecFactory()
        {
        }
    }
}
