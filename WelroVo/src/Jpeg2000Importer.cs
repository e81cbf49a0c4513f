/*
 * Pulls the raw JPEG 2000 codestream out of a JP2 file and passes it to the dataset's import with
 * the format name "JPC". ExtractCodestream walks the boxes at the top level and inside the header
 * superbox, reading each as a big-endian length and a four-letter type, until it reaches the
 * codestream box. It then returns a window over that box's payload, and Import reports failure
 * when no window comes back.
 */
using System.Collections.Generic;
using System.IO;
using WelroVo;
using WelroVo.Codecs;

internal class Jpeg2000Importer : IImporter
{
    public object LockObject()
    {
        return this;
    }

    public bool Import(ImportArguments args)
    {
        DicomDataSet dataset = args.DataSet;
        Stream ms = ExtractCodestream(args.SourceStream);
        if (ms == null) return false;
        var iDataset = dataset;
        iDataset.Import(ms, "JPC");
        return true;
    }

    /// <summary>
    /// Combines four bytes, most significant first, so the bytes 00 00 00 0C give 12.
    /// </summary>
    internal static uint ReadUInt32BE(Stream stream)
    {
        uint value = (uint)(
            (stream.ReadByte() << 24) +
            (stream.ReadByte() << 16) +
            (stream.ReadByte() << 8) +
            stream.ReadByte());
        return value;
    }

    internal static uint ReadUInt16BE(Stream stream)
    {
        uint value = (uint)(
            (stream.ReadByte() << 8) +
            stream.ReadByte());
        return value;
    }

    public static Stream ExtractCodestream(Stream stream)
    {
        Stream subStream = stream;
        string chunkIdentifier = null;
        bool codeStreamFound = false;
        uint chunkLength = 0;
        while (true)
        {
            bool canSkip = subStream.Position < subStream.Length;
            canSkip &= !codeStreamFound;
            if (!canSkip) break;
            // A box length counts its own eight header bytes, so the payload is the length minus
            // 8. A length of 0 on the codestream box means the box runs to the end of the stream.
            chunkLength = ReadUInt32BE(subStream);
            byte[] b4 = DicomMediaUtilities.CreateByteArray(4);
            subStream.Read(b4, 0, 4);
            chunkIdentifier = System.Text.Encoding.ASCII.GetString(b4);
            switch (chunkIdentifier)
            {
                case "jp2c":
                    if (chunkLength != 0 && chunkLength < 8) return null;
                    codeStreamFound = true;
                    break;
                case "ihdr":
                    if (chunkLength < 19) return null;
                    ReadUInt32BE(subStream);
                    ReadUInt32BE(subStream);
                    ReadUInt16BE(subStream);
                    subStream.ReadByte();
                    // Nineteen covers the eight-byte header plus the eleven bytes read above, and
                    // anything beyond that is skipped.
                    subStream.Position += chunkLength - 19;
                    break;
                case "jp2h":
                    // The header superbox's payload is not skipped, so the next pass reads its
                    // child boxes.
                    continue;
                default:
                    if (chunkLength < 8) return null;
                    subStream.Position += chunkLength - 8;
                    break;
            }
        }

        if (!codeStreamFound)
            return null;
        if (chunkLength == 0)
            chunkLength = (uint)(subStream.Length - subStream.Position) + 8;
        if ((long)chunkLength - 8 > subStream.Length - subStream.Position)
            return null;
        return new SubStream(subStream, subStream.Position, chunkLength - 8);
    }
}
