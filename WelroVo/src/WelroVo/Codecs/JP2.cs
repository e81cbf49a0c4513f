/*
 * Pulls the JPEG 2000 codestream out of a box-structured JP2 file and hands it to the codestream
 * importer. GetJPCGuts walks the boxes, each with a 4-byte big-endian length and a 4-byte type. It
 * stops at the codestream box and returns a wrapper over that box's payload. Import returns false
 * when no codestream box turns up.
 */
using System.IO;
using System.Text;
using WelroVo.Enums;

namespace WelroVo.Codecs
{
    internal class JP2 : IImporter, ICodecBase
    {
        public object LockObject()
        {
            return this;
        }

        public bool Import(ImportArguments args)
        {
            Stream stream = GetJPCGuts(args.SourceStream);
            if (stream == null)
                return false;
            // The codestream goes into this same data set through the codestream importer.
            return new Jpeg2000().Import(new ImportArguments(args.DataSet, stream, "JPC"));
        }

        /// <summary>
        /// Combines four bytes, most significant first; bytes 00 00 00 0C give 12.
        /// </summary>
        internal static uint BEValue4(Stream stream)
        {
            return (uint) (
                ((stream.ReadByte() << 24) +
                 (stream.ReadByte() << 16) +
                 (stream.ReadByte() << 8) +
                 (stream.ReadByte()))
            );
        }

        internal static uint BEValue2(Stream stream)
        {
            return (uint) (
                ((stream.ReadByte() << 8) +
                 (stream.ReadByte()))
            );
        }

        public static Stream GetJPCGuts(Stream s)
        {
            uint boxLength = 0;
            var isJPC = false;
            var s1 = s;
            // Leaving the loop right after the codestream box header leaves Position at the first
            // payload byte.
            while (s1.Position < s1.Length & !isJPC)
            {
                boxLength = BEValue4(s1);
                // A length of 0 means the box runs to the end of the stream; any other length
                // under 8 can't even cover the box header.
                if (boxLength != 0 && boxLength < 8)
                    return null;
                var boxType = new byte[4];
                s1.Read(boxType, 0, 4);
                string t = Encoding.ASCII.GetString(boxType);
                switch (t)
                {
                    case "jp2c":
                        isJPC = true;
                        break;
                    // A superbox: nothing is skipped, so the next pass reads its first child box.
                    case "jp2h":
                        break;
                    case "ihdr":
                        // These reads consume 11 payload bytes; with the 8-byte header that makes
                        // the 19 used below.
                        BEValue4(s1);
                        BEValue4(s1);
                        BEValue2(s1);
                        s1.ReadByte();
                        if (boxLength < 19)
                            return null;
                        s1.Position += boxLength - 19;
                        break;
                    default:
                        if (boxLength < 8)
                            return null;
                        // The length includes the 8 header bytes just read; a length of 20 skips
                        // 12 payload bytes.
                        s1.Position += boxLength - 8;
                        break;
                }
            }

            if (!isJPC)
                return null;

            if (boxLength == 0)
                boxLength = (uint) (s1.Length - s1.Position) + 8;

            return new StreamWrapper(s1, s1.Position, boxLength - 8);
        }
    }
}
