/*
 * Exposes a DicomStreamBase as a forward-only System.IO.Stream, so stream-based APIs can read from
 * it or write to it. The phase given at construction decides the direction: the stream is readable
 * only when the phase is Unset and writable only when it is Pending. Reads, writes and Flush are
 * forwarded to the base stream with the Idle workflow state.
 */
using System;
using System.IO;
namespace WelroVo
{
    internal class TranscodingStream : Stream
    {
        private readonly DicomStreamBase baseStream;

        private readonly ProcessPhase phase;

        public TranscodingStream(DicomStreamBase baseStream, ProcessPhase phase)
        {
            this.baseStream = baseStream;
            this.phase = phase;
        }

        public override bool CanRead
        {
            get
            {
                return phase == ProcessPhase.Unset;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return phase == ProcessPhase.Pending;
            }
        }

        public override long Length
        {
            get
            {
                // Seeking is not supported, so a fixed value of int.MaxValue is reported instead
                // of a real length.
                return 2147483647L;
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Flush()
        {
            // Passing true, with the stored phase, asks the base stream to write out its pending
            // segment value.
            baseStream.WriteSegmentValue(WorkflowState.Idle, phase, true);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // When the base stream reports that no data is left, returning 0 signals end of stream
            // to the callers.
            if (!baseStream.HasMoreData())
            {
                return 0;
            }
            // The base API takes the offset by reference, so a local copy is passed instead.
            int num = offset;
            // Returns the count actually read, which is short when the base stream runs out.
            return (int)baseStream.TransferBytes(buffer, ref num, (uint)count, WorkflowState.Idle, false, 0u);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The offset is copied into a local because WriteBytes takes it by reference, and the
            // stored phase is passed along.
            int num = offset;
            baseStream.WriteBytes(buffer, ref num, (uint)count, WorkflowState.Idle, phase, 0u);
        }
    }
}
