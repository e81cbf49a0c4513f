/// <summary>
/// Plugs codecs into the CodecFactory base. For a given CodecOperation, each factory lists the
/// transfer syntaxes or format names it serves and returns a decompressor, compressor or importer
/// for them. Some also check a stream's opening bytes in CheckStart. The JPIP and RLE factories
/// serve compress and decompress, and the PGC factory serves only import. The MPEG factory lists
/// syntaxes for compress and decompress and format names for every other operation. FnvHasher is a
/// separate 32-bit string hash.
/// </summary>
internal class JpipCodecFactory : WelroVo.Codecs.CodecFactory {
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation) {
        if (Operation == WelroVo.Enums.CodecOperation.Decompress || Operation == WelroVo.Enums.CodecOperation.Compress) {
            // Any other operation, Import included, gets an empty array rather than null.
            return new string[]{WelroVo.UIDs.TransferSyntaxes.JPIPReferenced, WelroVo.UIDs.TransferSyntaxes.JPIPReferencedDeflate};
        }
        return System.Array.Empty<string>();
    }
    public override WelroVo.Codecs.IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, WelroVo.DicomDataSet DataSet, int Frame) {
        // The Data stream and TransferSyntax are not passed on; the decoder gets only the data set
        // and frame index.
        return new ImageDecoder(DataSet, null, Frame);
    }
    public override WelroVo.Codecs.ICompressor Compressor(string TransferSyntax) {
        return new JpipCompressor();
    }
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax) {
        // Setting Position needs a seekable stream. A stream under two bytes long makes ReadByte
        // return -1, so the check fails.
        stream.Position = 0L;
        if (stream.ReadByte() != 255) {
            return false;
        }
        return stream.ReadByte() == 79;
    }
}
internal class PgcCodecFactory : WelroVo.Codecs.CodecFactory {
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation) {
        if (Operation == WelroVo.Enums.CodecOperation.Import) {
            return new string[]{"PGC", "PGX"};
        }
        return System.Array.Empty<string>();
    }
    public override WelroVo.Codecs.IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, WelroVo.DicomDataSet DataSet, int Frame) {
        // Both codec directions throw, since names are listed only for Import.
        throw new System.NotSupportedException();
    }
    public override WelroVo.Codecs.ICompressor Compressor(string TransferSyntax) {
        throw new System.NotSupportedException();
    }
    public override WelroVo.Codecs.IImporter Importer(string Format) {
        // Format is ignored, so "PGC" and "PGX" get the same importer.
        return new PgmImporter();
    }
}
internal class RleCodecFactory : WelroVo.Codecs.CodecFactory {
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation) {
        if (Operation == WelroVo.Enums.CodecOperation.Decompress || Operation == WelroVo.Enums.CodecOperation.Compress) {
            return new string[]{WelroVo.UIDs.TransferSyntaxes.RLELossless};
        }
        return System.Array.Empty<string>();
    }
    public override WelroVo.Codecs.IDecompressor Decompressor(string TransferSyntax, System.IO.Stream Data, WelroVo.DicomDataSet DataSet, int Frame) {
        return new RleCodec();
    }
    public override WelroVo.Codecs.ICompressor Compressor(string TransferSyntax) {
        return new RleCodec();
    }
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax) {
        // Skips byte 0 and matches only when bytes 1-3 are zero, byte 4 is 64 and bytes 5-7 are
        // zero. The short-circuit chains stop reading at the first mismatch, so the final stream
        // position varies.
        stream.Position = 1L;
        if (stream.ReadByte() != 0 || stream.ReadByte() != 0 || stream.ReadByte() != 0) {
            return false;
        }
        if (stream.ReadByte() != 64) {
            return false;
        }
        return stream.ReadByte() == 0 && stream.ReadByte() == 0 && stream.ReadByte() == 0;
    }
}
internal class MpegCodecFactory : WelroVo.Codecs.CodecFactory {
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation) {
        if (Operation == WelroVo.Enums.CodecOperation.Decompress || Operation == WelroVo.Enums.CodecOperation.Compress) {
            return new string[]{WelroVo.UIDs.TransferSyntaxes.MPEG2, WelroVo.UIDs.TransferSyntaxes.MPEG2_HL, WelroVo.UIDs.TransferSyntaxes.MPEG4, WelroVo.UIDs.TransferSyntaxes.MPEG4_BD};
        }
        // Every operation other than Decompress and Compress, Import included, gets these format
        // names.
        return new string[]{"MPEG", "MPG", "MP4", "MP2", "VIDEO", "AVI", "MOV", "V-GIF", "VOB", "3GP", "FLV", "M4V", "MKV", "MTS"};
    }
    public override WelroVo.Codecs.IImporter Importer(string Format) {
        // Format is not examined; every listed name gets the same importer.
        return new JpipImporter();
    }
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax) {
        // Accepts any stream without reading or moving it.
        return true;
    }
}
internal sealed class FnvHasher {
    internal static uint Hash(string text) {
        // Null hashes to 0, while an empty string returns the start value 2166136261 unchanged.
        uint hash = 0u;
        if (text != null) {
            hash = 2166136261u;
            for (int i = 0; i < text.Length; i++) {
                // This is the FNV-1a step: XOR in a char, then multiply by the prime, wrapping on
                // overflow in the default unchecked context. Each 16-bit char is XORed whole
                // rather than byte by byte. For "a" (97): 0x811C9DC5 ^ 0x61 = 0x811C9DA4, and
                // times 16777619 mod 2^32 that gives 0xE40C292C.
                hash = (text[i] ^ hash) * 16777619u;
            }
        }
        return hash;
    }
}
