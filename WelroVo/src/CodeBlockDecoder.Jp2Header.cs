using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

internal partial class CodeBlockDecoder
{
    public enum ColorMethod
    {
        Unspecified = 0,
        Enumerated = 1,
    }

    static CodeBlockDecoder()
    {
        CreatedAt = DateTime.Now;
    }

    /// <summary>
    /// Emits a JP2 file header as a sequence of boxes, each a big-endian 4-byte length followed by
    /// a 4-byte type. Every length counts its own 8-byte header, so jp2h's 45 is 8 plus ihdr's 22
    /// plus colr's 15.
    /// </summary>
    internal void WriteContainer(Stream output, bool withPlaceholder)
    {
        byte[] signature = { 0, 0, 0, 12, 106, 80, 32, 32, 13, 10, 135, 10 };
        output.Write(signature, 0, signature.Length);
        WriteUInt32To(output, 20);
        WriteAscii(output, "ftyp");
        WriteAscii(output, "jp2 ");
        WriteUInt32To(output, 0);
        WriteAscii(output, "jp2 ");
        uint headerLength = 45;
        WriteUInt32To(output, headerLength);
        WriteAscii(output, "jp2h");
        WriteUInt32To(output, 22);
        WriteAscii(output, "ihdr");
        WriteUInt32To(output, Geometry.Height);
        WriteUInt32To(output, Geometry.Width);
        WriteUInt16To(output, Geometry.ComponentCount);
        // The stored byte is the first component's bit depth minus one, so a depth of 8 is written
        // as 7.
        output.WriteByte(unchecked((byte)(Geometry.GetBitDepth(0) - 1)));
        output.WriteByte(7);
        output.WriteByte(1);
        output.WriteByte(0);
        WriteUInt32To(output, 15);
        WriteAscii(output, "colr");
        output.WriteByte(1);
        output.WriteByte(0);
        output.WriteByte(0);
        // The colour space code depends only on component count: a single component gets 17, any
        // other count 16.
        WriteUInt32To(output, Geometry.ComponentCount == 1 ? 17u : 16u);

        // A zero box length leaves the jp2c box running to the end of the stream, so the
        // codestream written next becomes its content.
        if (!withPlaceholder)
        {
            WriteUInt32To(output, 0);
            WriteAscii(output, "jp2c");
            return;
        }

        // The 52 covers the 8-byte header plus eleven 4-byte fields, one of which is the embedded
        // jp2c tag.
        WriteUInt32To(output, 52);
        WriteAscii(output, "phld");
        WriteUInt32To(output, 4);
        WriteUInt32To(output, 0);
        WriteUInt32To(output, 0);
        WriteUInt32To(output, 0);
        WriteAscii(output, "jp2c");
        WriteUInt32To(output, 0);
        WriteUInt32To(output, 0);
        WriteUInt32To(output, 0);
        WriteUInt32To(output, 0);
        WriteUInt32To(output, 0);
        WriteUInt32To(output, 0);
    }

    private FullBlockJob CreateBlockJob()
    {
        return new FullBlockJob(this);
    }

    [Serializable]
    private sealed class JobHandlers
    {
        public static readonly JobHandlers Instance;
        public static Func<CodeBlock, ParallelLoopState, FullBlockJob, FullBlockJob> Aggregator;
        public static Action<FullBlockJob> OnJobDone;
        public static Action<IFrameHandler> OnStepDone;

        static JobHandlers()
        {
            Instance = new JobHandlers();
        }

        /// <summary>
        /// Returns the same job it was given, so one worker's blocks all accumulate into a single
        /// job.
        /// </summary>
        internal FullBlockJob ProcessBlock(CodeBlock block, ParallelLoopState state, FullBlockJob job)
        {
            job.Process(block);
            return job;
        }

        internal void NotifyJob(FullBlockJob job)
        {
        }

        internal void NotifyStep(IFrameHandler handler)
        {
        }
    }

    private sealed class BlockSplitter
    {
        public CodeBlockDecoder Owner;
        public int Offset;
        public Rectangle Bounds;

        internal IFrameHandler BuildJob()
        {
            // Mode 1 selects the full-block job; any other mode gets the alternate decoder.
            if (CodecBase.GetDecoderMode() == 1)
            {
                return new FullBlockJob(Owner);
            }
            return new CodeBlockDecoder2(Owner);
        }

        internal IFrameHandler ProcessJob(CodeBlock block, ParallelLoopState state, IFrameHandler handler)
        {
            // The level limit shrinks as Offset grows: a count of 5 and an Offset of 2 admit
            // levels up to 3. A block that does not overlap Bounds is skipped, because Intersect
            // then yields an empty rectangle.
            if (block.Level <= GetBlockCount(block.Parent.Band, block.Parent.Depth) - Offset
                && Rectangle.Intersect(block.Bounds, Bounds) != Rectangle.Empty)
            {
                handler.Handle(block);
            }
            return handler;
        }
    }
}
