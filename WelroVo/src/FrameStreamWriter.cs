/*
 * Writes a data set's pixel data value through a transcoder and returns how many bytes that added.
 * For an Unset source phase it writes a run, records pixelStream as the delayed stream at the
 * export writer's current byte count, copies the value and closes the segment. Pending and
 * Finished phases transfer frames instead, and any other phase only counts the existing length.
 * ResetState later switches the delayed stream to read mode.
 */
using System.IO;
using WelroVo;

internal class FrameStreamWriter : FrameWriterBase2
{
    #region Private Fields

    private readonly Stream pixelStream;

    #endregion

    #region Constructors and Destructors

    internal FrameStreamWriter(Stream PixelStream) => pixelStream = PixelStream;

    #endregion

    #region Internal Methods

    internal override uint WriteFrame(DicomStreamBase Transcoder, ProcessPhase SourceTransferSyntax, DicomDataSet DataSet, uint ExistingFrameLength)
    {
        var source = DataSet.exportWriter;
        var PixelDataLength = 0U;

        // Odd lengths are padded to even, e.g. 7 becomes 8, and the padded length is what gets
        // copied and counted.
        if ((ExistingFrameLength & 1u) > 0u)
            ExistingFrameLength++;

        if (SourceTransferSyntax == ProcessPhase.Unset)
        {
            PixelDataLength += FrameReader.WriteRun(source, ExistingFrameLength);
            SetDelayedStream(pixelStream, source.ByteCount, 0L);
            Transcoder.CopyValueTo(source, ExistingFrameLength);
            source.WriteSegmentValue(WorkflowState.Idle, ProcessPhase.Pending, true);
            PixelDataLength += ExistingFrameLength;
        }
        else if (SourceTransferSyntax == ProcessPhase.Pending || SourceTransferSyntax == ProcessPhase.Finished)
        {
            PixelDataLength += TransferFrames(Transcoder, SourceTransferSyntax, DataSet);
        }
        else
        {
            PixelDataLength += ExistingFrameLength;
        }

        return PixelDataLength;
    }

    internal override void ResetState()
    {
        ByteStream.ChangeFileToReadMode(ref DelayedStream);
    }

    #endregion
}
