// Internal Declaration

using System;
using System.IO;
using WelroVo.UIDs;

/// <summary>
/// The <see cref="UncompressedPixelData"/> class
/// </summary>
/// <seealso cref="DicomReaderBase"/>
internal class UncompressedPixelData : DicomReaderBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UncompressedPixelData"/> class.
    /// </summary>
    internal UncompressedPixelData()
                : base(ProcessPhase.Finished)
    {
        // This reader holds no bytes of its own, so it reports explicit VR little endian as a
        // fixed encoding and starts in the finished phase.
        explicitVr = true;
        transferSyntax = TransferSyntaxes.ExplicitVRLittleEndian;
    }

    /// <summary>
    /// The ReadEndPosition
    /// </summary>
    /// <returns>The <see cref="long"/></returns>
    internal override long ReadEndPosition()
    { return 0; }

    /// <summary>
    /// The ProcessBlock
    /// </summary>
    /// <param name="state">The <see cref="WorkflowState"/></param>
    /// <param name="length">The <see cref="uint"/></param>
    internal override void ProcessBlock(WorkflowState state, uint length) { }

    /// <summary>
    /// The CloseSegment
    /// </summary>
    /// <param name="state">The <see cref="WorkflowState"/></param>
    internal override void CloseSegment(WorkflowState state)
    {
        // Closing a segment only resets the state counter to zero, since there is no stream
        // position to advance.
        this.Buffers.SetEnd(state, 0U);
    }

    /// <summary>
    /// The OpenStream
    /// </summary>
    /// <returns>The <see cref="Stream"/></returns>
    internal override Stream OpenStream()
    {
        // This reader has no stream to open, so callers must not ask it for one; every such call
        // throws.
        throw new NotImplementedException("Internal Error - StreamCopy");
    }

    /// <summary>
    /// The SetEndPosition
    /// </summary>
    /// <param name="position">The <see cref="long"/></param>
    /// <param name="phase">The <see cref="ProcessPhase"/></param>
    internal override void SetEndPosition(long position, ProcessPhase phase)
    {
        // Seeking and repositioning are unsupported for the same reason, and both throw rather
        // than silently doing nothing.
        throw new NotImplementedException("Internal Error - Seek");
    }

    /// <summary>
    /// The SeekTo
    /// </summary>
    /// <param name="position">The <see cref="long"/></param>
    internal override void SeekTo(long position)
    {
        throw new NotImplementedException();
    }
}
