/*
 * Keeps a closed set of named byte sequences for recognising formats by their leading bytes. The
 * constructor is private, so the only instances are the static fields below, and each one stores
 * its bytes as given and exposes them through MagicNumber. The sequences run from two to seven
 * bytes long, so a check has to compare each one over its own length.
 */
namespace WelroVo
{
    /// <summary>
    /// The leading bytes of an executable or archive format, looked for in a file's 128-byte
    /// preamble (DicomGlobal.PreambleFileSignatures).
    /// </summary>
    public sealed class FileSignature
    {
        /// <summary>
        /// Taking params lets each field below list its bytes inline.
        /// </summary>
        private FileSignature(params byte[] magicNumber)
        {
            MagicNumber = magicNumber;
        }

        public byte[] MagicNumber { get; }

        /// <summary>
        /// MZ and ZM hold the same two bytes in opposite orders, so both orders are recognised.
        /// </summary>
        public static readonly FileSignature MZ = new FileSignature(0x4D, 0x5A);
        public static readonly FileSignature ZM = new FileSignature(0x5A, 0x4D);
        public static readonly FileSignature ELF = new FileSignature(0x7F, 0x45, 0x4C, 0x46);
        public static readonly FileSignature PE = new FileSignature(0x50, 0x45, 0x00, 0x00);
        public static readonly FileSignature Hunk = new FileSignature(0x00, 0x00, 0x03, 0xF3);
        public static readonly FileSignature Zip = new FileSignature(0x50, 0x4B, 0x03, 0x04);
        public static readonly FileSignature Rar = new FileSignature(0x52, 0x61, 0x72, 0x21, 0x1A, 0x07);
        public static readonly FileSignature Bz2 = new FileSignature(0x42, 0x5A, 0x68);
        public static readonly FileSignature JavaClass = new FileSignature(0xCA, 0xFE, 0xBA, 0xBE);
        public static readonly FileSignature MachO_32 = new FileSignature(0xFE, 0xED, 0xFA, 0xCE);
        public static readonly FileSignature MachO_64 = new FileSignature(0xFE, 0xED, 0xFA, 0xCF);
        /// <summary>
        /// The two reverse entries hold the bytes of MachO_32 and MachO_64 back to front, which
        /// covers either byte order.
        /// </summary>
        public static readonly FileSignature MachOReverse_32 = new FileSignature(0xCE, 0xFA, 0xED, 0xFE);
        public static readonly FileSignature MachOReverse_64 = new FileSignature(0xCF, 0xFA, 0xED, 0xFE);
        public static readonly FileSignature Tar = new FileSignature(0x75, 0x73, 0x74, 0x61, 0x72);
        public static readonly FileSignature Zip_7z = new FileSignature(0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C);
        public static readonly FileSignature Xar = new FileSignature(0x78, 0x61, 0x72, 0x21);
        public static readonly FileSignature Xz = new FileSignature(0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00);
        public static readonly FileSignature MSCabinet = new FileSignature(0x4D, 0x53, 0x43, 0x46);
        /// <summary>
        /// Deb is the longest sequence, at seven bytes.
        /// </summary>
        public static readonly FileSignature Deb = new FileSignature(0x21, 0x3C, 0x61, 0x72, 0x63, 0x68, 0x3E);
        public static readonly FileSignature Lua = new FileSignature(0x1B, 0x4C, 0x75, 0x61);
        public static readonly FileSignature Zst = new FileSignature(0x28, 0xB5, 0x2F, 0xFD);
    }
}
