/*
 * Registers the TGA importer. The name "TGA" is offered only for import, and every import request
 * gets a new TgaImporter whatever name is passed. Decompress, compress and export requests throw
 * NotSupportedException.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;

internal class TgaCodecFactory : WelroVo.Codecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation == CodecOperation.Import)
            return new string[] { "TGA" };

        return new string[] { };
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        throw new NotSupportedException();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override IImporter Importer(string TransferSyntax)
    {
        return new TgaImporter();
    }

    /// <summary>
    /// Accepts any stream without looking at its bytes.
    /// </summary>
    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        return true;
    }

    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotSupportedException();
    }
}
