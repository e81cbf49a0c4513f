/*
 * Reads an encapsulated pixel data sequence and mirrors each tag and value into the data set's
 * export writer, so that recorded positions refer to that writer. The first item fills the basic
 * offset table, and later items become fragments over the portable stream.
 */
using WelroVo;

internal class UncompressedFrameReader : ReadStreamElement
{
    private readonly System.IO.Stream _portableStream;

    internal UncompressedFrameReader(System.IO.Stream portableStream, string options) : base(options)
    {
        _portableStream = portableStream;
    }

    internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase option, DicomDataSet dataSet, uint length)
    {
        DicomStreamBase ds = dataSet.exportWriter;
        var totalTagLength = 0u;

        // Phases other than Unset read nothing and return zero; only Pending and Finished call the
        // base.
        if (option != ProcessPhase.Unset)
        {
            if (option == ProcessPhase.Pending || option == ProcessPhase.Finished)
                base.WriteFrame(stream, option, dataSet, length);
            return totalTagLength;
        }

        totalTagLength += FrameReader.WriteRun(ds, uint.MaxValue);
        ushort tag = 0xE000;
        uint tagLength = 0u;
        var offsetTableRead = false;

        while (true)
        {
            totalTagLength += stream.ReadTagWithLength(option, ref tag, ref tagLength);
            ds.ReadTagWithLength(ProcessPhase.Pending, ref tag, ref tagLength);
            // Ends at the first tag other than E000, after that tag has already been mirrored to
            // ds.
            if (tag != 0xE000)
                break;

            if (!offsetTableRead)
            {
                // Each entry is four bytes, so a 16-byte item gives four offsets.
                BasicOffsetTable = DicomMediaUtilities.CreateUInt32Array(tagLength / 4u);
                // The table's bytes are counted once, with the item length below.
                for (var i = 0; i < tagLength / 4u; i++)
                {
                    stream.ReadStructValue<uint>(option, ref BasicOffsetTable[i], WorkflowState.Idle, 0u);
                    ds.ReadStructValue<uint>(ProcessPhase.Pending, ref BasicOffsetTable[i], WorkflowState.Idle, 0u);
                }
                offsetTableRead = true;
                Initialize(_portableStream, ds.ByteCount, 0L);
            }
            else
            {
                // The position is taken before copying, so a 64-byte item starting at byte 100
                // covers bytes 100 to 163.
                AddFragmentAt(new EmbeddedChunk(_portableStream, ds.ByteCount, tagLength), ds.ByteCount);
                stream.CopyValueTo(ds, tagLength);
            }

            totalTagLength += tagLength;
        }

        ds.WriteSegmentValue(WorkflowState.Idle, ProcessPhase.Pending, true);
        return totalTagLength;
    }

    internal override void ResetState()
    {
        ByteStream.ChangeFileToReadMode(ref Stream);
    }
}
