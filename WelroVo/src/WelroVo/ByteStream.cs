/*
 * Lets several holders share one stream through a reference count, passing all reads, writes,
 * seeks and properties straight through. The count starts at one. Copy adds a holder and returns
 * the same instance. Each Close drops one holder, and the inner stream closes only when the count
 * reaches zero. ChangeFileToReadMode replaces a file-backed wrapper with a new read-only one on
 * the same path.
 */
using System.IO;

namespace WelroVo
{
    internal class ByteStream: Stream
    {
        /// <summary>
        /// Number of live holders. Close stops decrementing at zero, so extra closes are ignored.
        /// </summary>
        int count;
        readonly bool isDisposed;
        readonly Stream stream;

        internal ByteStream(Stream s)
        {
            stream = s;
            count = 1;
            isDisposed = false;
        }

        public override bool CanRead => stream.CanRead;

        public override bool CanSeek => stream.CanSeek;

        public override bool CanWrite => stream.CanWrite;

        public override long Length => stream.Length;

        public override long Position { 
            get => stream.Position;
            set => stream.Position = value;
        }

        void AddRef()
        {
            count++;
        }

        void Release()
        {
            count--;
            if (count == 0 && !isDisposed)
                stream.Close();
        }

        internal ByteStream Copy()
        {
            AddRef();
            return this;
        }

        public override void Flush()
        {
            stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
           stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public override void Close()
        {
            // Holders sharing the inner stream lock on it, so their closes run one at a time.
            // Stream.Dispose calls Close, so disposing also releases one reference.
            lock (stream)
            {
                if (count > 0)
                    Release();
            }
        }

        internal static void ChangeFileToReadMode(ref ByteStream Stream)
        {
            // Streams that are not files are left unchanged. For a file, the caller's reference is
            // released and replaced by one opened by path for reading, with other readers allowed.
            if (Stream.stream is FileStream fOutput)
            {
                var n = fOutput.Name;
                Stream.Close();
                Stream = new ByteStream(
                    new FileStream(
                        n,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read
                    )
                );
            }
        }
    }
}
