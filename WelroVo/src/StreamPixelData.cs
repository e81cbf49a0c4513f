// Internal Declarations

using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// The <see cref="StreamPixelData"/> class
/// </summary>
/// <seealso cref="DicomReaderBase"/>
internal class StreamPixelData : DicomReaderBase
{
    /// <summary>
    /// The underlying stream
    /// </summary>
    private readonly Stream stream;

    /// <summary>
    /// Initializes a new instance of the <see cref="StreamPixelData"/> class.
    /// </summary>
    /// <param name="stream">The <see cref="Stream"/></param>
    /// <param name="flag">The <see cref="bool"/></param>
    /// <param name="phase">The <see cref="ProcessPhase"/></param>
    /// <param name="isFirstPass">The <see cref="bool"/></param>
    /// <param name="streamFactory">The <see cref="Func{int, Stream}"/></param>
    internal StreamPixelData(Stream stream, bool flag, ProcessPhase phase, bool isFirstPass, Func<int, Stream> streamFactory = null)
                : base(phase)
    {
        this.stream = stream;
        this.isFirstPass = isFirstPass;
        // The optional factory is handed on even when null, which is the default for callers that
        // pass no factory.
        this.Counter.FrameStreamProvider = streamFactory;
    }

    /// <summary>
    /// The ReadEndPosition
    /// </summary>
    /// <returns>The <see cref="long"/></returns>
    internal override long ReadEndPosition()
    {
        // Only the first pass reports the full stream length as its end; later passes report zero.
        if (this.isFirstPass)
        {
            return this.stream.Length;
        }

        return 0L;
    }


    /// <summary>
    /// The ProcessBlock
    /// </summary>
    /// <param name="state">The <see cref="WorkflowState"/></param>
    /// <param name="length">The <see cref="uint"/></param>
    internal override void ProcessBlock(WorkflowState state, uint length)
    {
        // The maximum unsigned value stands for an undefined length, so one default-sized block is
        // read instead.
        if (length == uint.MaxValue)
        {
            length = DicomStreamBase.GetBlockSize();
        }
        this.Buffers.FillFromStream(this.stream, length, state, false);
        // A zero count left in the state after the read marks the end of data and finishes the
        // reader.
        if (this.Buffers.GetRemaining(state) == 0U)
        {
            this.IsFinished = true;
        }
    }

    /// <summary>
    /// The CloseSegment
    /// </summary>
    /// <param name="state">The <see cref="WorkflowState"/></param>
    internal override void CloseSegment(WorkflowState state)
    {
        // The pending count from the state is passed with the stream before the count is cleared;
        // the order matters, since clearing first would pass zero.
        this.Buffers.WriteBufferTo(this.stream, (int)this.Buffers.GetEndPosition(state));
        this.Buffers.SetEnd(state, 0U);
    }

    /// <summary>
    /// The OpenStream
    /// </summary>
    /// <returns>The <see cref="Stream"/></returns>
    internal override Stream OpenStream()
    {
        return DicomMediaUtilities.OpenReadOnlyStream(this.stream);
    }

    /// <summary>
    /// The SetEndPosition
    /// </summary>
    /// <param name="position">The <see cref="long"/></param>
    /// <param name="phase">The <see cref="ProcessPhase"/></param>
    internal override void SetEndPosition(long position, ProcessPhase phase)
    {
        // The segment value is written before moving, so the move cannot discard pending state.
        this.WriteSegmentValue(WorkflowState.Idle, phase, true);
        this.stream.Position = position;
    }

    /// <summary>
    /// The SeekTo
    /// </summary>
    /// <param name="position">The <see cref="long"/></param>
    internal override void SeekTo(long position)
    {
        this.stream.Position = position;
    }

    /// <summary>
    /// The GetEncodedLength
    /// </summary>
    /// <param name="phase">The <see cref="ProcessPhase"/></param>
    /// <returns>The <see cref="ulong"/></returns>
    internal override ulong GetEncodedLength(ProcessPhase phase)
    {
        // The encoded length is the stream position after the pending segment value has been
        // written out.
        this.WriteSegmentValue(WorkflowState.Idle, phase, true);
        return (ulong)this.stream.Position;
    }

    /// <summary>
    /// The CanSeekBot
    /// </summary>
    /// <returns>The <see cref="bool"/></returns>
    internal override bool CanSeekBot()
    {
        // Each check can only refuse: a seekable file stream, left open after reading, at stage
        // zero is the only case that passes.
        if (!(this.stream is FileStream))
        {
            return false;
        }
        if (!this.stream.CanSeek)
        {
            return false;
        }
        if (this.ReadBehaviours().CloseFilesAfterReading)
        {
            return false;
        }
        return this.Stage() == 0;
    }

    /// <summary>
    /// Gets a value indicating whether the stream is compressed
    /// </summary>
    /// <returns>The <see cref="bool"/></returns>
    public bool GetBlockSize()
    {
        // Despite its name, this reports only whether the stream is a deflate stream.
        return this.stream is DeflateStream;
    }
}
