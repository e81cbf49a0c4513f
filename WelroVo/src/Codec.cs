/*
 * Factories that each say which transfer syntaxes or file-format names they handle for a given
 * CodecOperation, and hand out a fresh codec object for the operations they list. A caller can
 * check SupportedTransferSyntaxes before asking a factory for a decompressor, compressor, importer
 * or exporter. Factories that list nothing for compression or decompression throw
 * NotSupportedException from those methods. Several factories also override CheckStart, which
 * reads the first bytes of a stream and returns whether they match the byte pattern that codec
 * expects; no state is shared between factories.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.UIDs;

/// <summary>
/// Import and Export share one list of three format names, and both Importer and Exporter ignore
/// Format and return a new EncapsulatedDocumentCodec on every call.
/// </summary>
class DocumentCodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation == CodecOperation.Import || Operation == CodecOperation.Export)
            return new string[3]
            {
                "PDF",
                "CDA",
                "STL"
            };
        return Array.Empty<string>();
    }

    /// <summary>
    /// This factory lists nothing for Decompress or Compress, so these two methods always throw.
    /// </summary>
    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        throw new NotSupportedException();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override IImporter Importer(string Format)
    {
        return new EncapsulatedDocumentCodec();
    }

    public override IExporter Exporter(string Format)
    {
        return new EncapsulatedDocumentCodec();
    }
}

/// <summary>
/// Only Import is listed, and Importer returns a new Jpeg2000Importer whatever Format is passed.
/// </summary>
class Jp2CodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation != CodecOperation.Import)
            return Array.Empty<string>();
        return new string[1]
        {
            "JP2"
        };
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        throw new NotSupportedException();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override IImporter Importer(string Format)
    {
        return new Jpeg2000Importer();
    }
}

/// <summary>
/// Import, Export and the two codec operations each get their own list; Import mixes plain format
/// names with the two JPEG 2000 transfer syntaxes.
/// </summary>
class Jpeg2000CodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            case CodecOperation.Import:
                return new string[5]
                {
                    "JPC",
                    "J2K",
                    "JPP",
                    TransferSyntaxes.JPEG2000Lossless,
                    TransferSyntaxes.JPEG2000Lossy
                };
            case CodecOperation.Compress:
                return new string[2]
                {
                    TransferSyntaxes.JPEG2000Lossless,
                    TransferSyntaxes.JPEG2000Lossy
                };
            case CodecOperation.Export:
                return new string[3]
                {
                    "JPC",
                    "J2K",
                    "JP2"
                };
            case CodecOperation.Decompress:
                return new string[2]
                {
                    TransferSyntaxes.JPEG2000Lossless,
                    TransferSyntaxes.JPEG2000Lossy
                };
            default:
                return new string[0];
        }
    }

    /// <summary>
    /// Only the decompressor is built with the stream and dataset; TransferSyntax and Frame are not
    /// used.
    /// </summary>
    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        return new Jpeg2000Codec(Data, DataSet);
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        return new Jpeg2000Codec();
    }

    public override IImporter Importer(string Format)
    {
        return new Jpeg2000Codec();
    }

    public override IExporter Exporter(string Format)
    {
        return new Jpeg2000Codec();
    }

    /// <summary>
    /// The check always rewinds the stream to position 0 before reading.
    /// </summary>
    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        stream.Position = 0L;
        int value = stream.ReadByte();
        // When the registry word is above zero, the bytes are scanned from the start until a 255
        // is directly followed by 79. For example, 0, 255, 79 returns true here but false without
        // the setting. If the scan reaches the end, value is -1 and the check below returns false.
        if (DicomGlobal.GetRegWord("SkipJ2KDefinedBoxes", 0) > 0)
        {
            while (value != -1)
            {
                if (value == 255 && stream.ReadByte() == 79)
                    return true;
                value = stream.ReadByte();
            }
        }
        // Without the setting, only the first two bytes count: they must be 255 then 79.
        if (value != 255)
            return false;
        return stream.ReadByte() == 79;
    }
}

class JpegLosslessCodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation == CodecOperation.Decompress || Operation == CodecOperation.Compress)
            return new string[2]
            {
                TransferSyntaxes.JPEGLosslessFirstOrder,
                TransferSyntaxes.JPEGLossless
            };
        return Array.Empty<string>();
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        return new JpegLossless();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegLossless();
    }

    /// <summary>
    /// This check does not reset Position, so it tests the two bytes at the stream's current
    /// position, which must be 255 then 216.
    /// </summary>
    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        if (stream.ReadByte() == (int)byte.MaxValue)
            return stream.ReadByte() == 216;
        return false;
    }
}

class JpegBaselineCodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            // Compress and Decompress share one case and therefore one list.
            case CodecOperation.Compress:
            case CodecOperation.Decompress:
                return new string[2]
                {
                    TransferSyntaxes.JPEGBaseline,
                    TransferSyntaxes.JPEGExtended
                };
            // Import also accepts the two names and the identifier string besides the two transfer
            // syntaxes.
            case CodecOperation.Import:
                return new string[5]
                {
                    "JPG",
                    "JPEG",
                    "b96b3cae-0728-11d3-9d7b-0000f81ef32e",
                    TransferSyntaxes.JPEGBaseline,
                    TransferSyntaxes.JPEGExtended
                };
            default:
                return new string[0];
        }
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        return new JpegCodec();
    }

    /// <summary>
    /// The compressor gets the requested transfer syntax in its constructor; the decompressor and
    /// importer are built without it.
    /// </summary>
    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegCodec(TransferSyntax);
    }

    public override IImporter Importer(string Format)
    {
        return new JpegCodec();
    }

    /// <summary>
    /// Rewinds to position 0 and requires the first two bytes to be 255 then 216.
    /// </summary>
    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        stream.Position = 0L;
        if (stream.ReadByte() != 255)
            return false;
        return stream.ReadByte() == 216;
    }
}

class JpegLsCodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation == CodecOperation.Decompress || Operation == CodecOperation.Compress)
            return new string[2]
            {
                TransferSyntaxes.JPEGLSLossless,
                TransferSyntaxes.JPEGLSLossy
            };
        return Array.Empty<string>();
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        return new JpegLSCodec();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegLSCodec();
    }

    /// <summary>
    /// Rewinds to position 0, then requires exactly 255, 216, 255, 247 as the first four bytes and
    /// returns false at the first byte that differs. A stream shorter than four bytes fails too,
    /// because ReadByte returns -1 at the end.
    /// </summary>
    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        stream.Position = 0L;
        if (stream.ReadByte() != 255)
            return false;
        if (stream.ReadByte() != 216)
            return false;
        if (stream.ReadByte() != 255)
            return false;
        return stream.ReadByte() == 247;
    }
}
