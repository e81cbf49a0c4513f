/*
 * Reads encapsulated (fragmented) pixel data from a stream and maps each one-based frame number to
 * its list of fragments. WriteFrame reads the offset table, then either scans every fragment at
 * once or, when quick read applies, only records where the fragments start. In the quick case
 * GetFragmentIndex parses fragments lazily, under a lock, jumping by the offset table where it can
 * and otherwise resuming from where the previous scan stopped.
 */
using System;
using System.Collections.Generic;
using WelroVo;

internal class CompressedFrameReader : FragmentCodec
{
    protected ByteStream FrameStream;
    /// <summary>
    /// Where the last lazy scan stopped, so frames past the offset table can resume from there
    /// instead of rescanning.
    /// </summary>
    private int _lastFrame;
    private long _lastFramePosition;
    /// <summary>
    /// Stream position of the first fragment item; offset-table entries and fragment offsets are
    /// relative to it.
    /// </summary>
    private long _startPosition;

    public CompressedFrameReader(DicomUid transferSyntax) : base(transferSyntax) {}

    internal override FrameReader Clone(bool deep)
    {
        var clone = MemberwiseClone() as CompressedFrameReader;
        if (!deep)
            return clone;

        // A shallow clone shares FrameStream, so the deep path gives the clone its own copy and
        // clears its frame cache.
        CopyFrom(clone);
        if (FrameStream != null && clone != null)
            clone.FrameStream = FrameStream.Copy();
        FrameReader.ResetFrameCache(clone);
        return clone;
    }

    internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase option, DicomDataSet dataSet, uint length)
    {
        // Quick read defers fragment parsing and needs a seekable stream; a nonzero
        // DisableQuickRead registry value turns it off.
        var quickRead = stream.CanSeekBot() && stream.Stage() <= 0 && DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0;

        uint offsetTableLength = 0u;
        var totalTagLength = ReadFragmentOffsets(stream, option, dataSet, ref offsetTableLength);
        if (offsetTableLength == 0u)
            quickRead = false;

        // Any phase other than Unset only measures the encoded length and parses no fragments.
        if (option != ProcessPhase.Unset)
        {
            totalTagLength += CalculateEncodedLength(stream, option, dataSet);
            return totalTagLength;
        }

        var pixelStream = stream as StreamPixelData;
        AttachStream(pixelStream.OpenStream(), pixelStream.Position);

        if (quickRead)
        {
            _startPosition = pixelStream.Position;
            // With more than one offset entry, the first item's length, read 4 bytes past its tag,
            // is checked against the second offset; e.g. an offset of 1000 against a 2000-byte
            // first item would land inside that item, so the table is dropped and a full scan
            // runs.
            if (offsetTableLength > 4u)
            {
                var firstItemLength = BitConverter.ToUInt32(DicomMediaUtilities.ReadBytes(FrameStream, _startPosition + 4L, 4u), 0);
                if (BasicOffsetTable[1] < firstItemLength)
                {
                    BasicOffsetTable = null;
                    quickRead = false;
                }
            }

            if (quickRead)
            {
                // Fragments are left unread here; GetFragmentIndex parses them on demand.
                pixelStream.MarkAsFinished();
                return 0u;
            }
        }

        var finished = false;
        while (!finished && stream.HasMoreData())
        {
            var position = pixelStream.Position;
            // The chunk advances position and sets finished at the end of the sequence; the
            // closing item is not stored.
            var chunk = new EmbeddedChunk(FrameStream, ref position, ref finished);
            if (!finished)
                AddFragmentAt(chunk, pixelStream.Position - _startPosition);
            pixelStream.Position = position;
            pixelStream.SetEndPosition(pixelStream.Position, option);
        }

        return totalTagLength;
    }

    private void AttachStream(System.IO.Stream stream, long position)
    {
        FrameStream = new ByteStream(stream);
        _startPosition = position;
        _lastFramePosition = _startPosition;
    }

    internal override int GetFragmentIndex(int frame)
    {
        var currentFrame = frame - 1;
        // For these transfer syntaxes every frame maps to fragment list 0.
        if (DicomMediaUtilities.IsReservedName(TransferSyntaxUid))
            currentFrame = 0;

        lock (this)
        {
            if (Fragments.Count > currentFrame && Fragments[currentFrame].Count > 0)
                return currentFrame;

            if (BasicOffsetTable == null)
                throw new DicomException(708, frame.ToString());

            int startFrame;
            long position;
            // A frame covered by the offset table starts at its own entry; otherwise the scan
            // resumes from the last recorded position.
            if (currentFrame >= 0 && BasicOffsetTable.Length > currentFrame)
            {
                startFrame = currentFrame;
                position = BasicOffsetTable[currentFrame] + _startPosition;
            }
            else
            {
                startFrame = _lastFrame;
                position = _lastFramePosition;
            }

            for (var index = startFrame; index < currentFrame + 1; index++)
            {
                var finished = false;
                var fragmentList = new List<EmbeddedChunk>();
                long endPosition;
                // The next frame's offset bounds this one; the last table frame, and frames beyond
                // the table, read until the sequence ends.
                if (BasicOffsetTable != null && BasicOffsetTable.Length > index + 1)
                    endPosition = BasicOffsetTable[index + 1] + _startPosition;
                else
                    endPosition = long.MaxValue;

                while (!finished && position < endPosition)
                {
                    var chunk = new EmbeddedChunk(FrameStream, ref position, ref finished);
                    if (!finished)
                        fragmentList.Add(chunk);
                }

                // Frames may be asked for in any order, so each list goes to its own frame's slot.
                while (Fragments.Count <= index)
                    Fragments.Add(new List<EmbeddedChunk>());
                Fragments[index] = fragmentList;
            }

            _lastFramePosition = position;
            _lastFrame = frame;
            return currentFrame;
        }
    }
}
