/*
 * Provides buffered byte-level reading and writing of DICOM-encoded data over a transport that
 * subclasses supply through ReadBlock, WriteBlock, Jump and the abort hooks. Input is kept in
 * per-DataType buffers inside CBuffers, and Read and Seek refill them through ReadBlock when they
 * run dry. Output goes into one shared buffer, and Write calls WriteBlock only when more bytes
 * remain than the buffer can hold. The Exchange family routes a single call by Direction: READ
 * fills the caller's value, WRITE emits it, MOCKWRITE only adds to totalout, and READWRITE and
 * GETLEN do no I/O. SetTransferSyntax sets the endianness flags that the item markers use, and
 * totalin and totalout track stream position for bookmarks and backspacing.
 */
namespace WelroVo.IO
{
    using WelroVo.Enums;
    using WelroVo.Internal;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// DICOM proprietary interface to allow the basic file i/o to be maniplulated with little effort
    /// </summary>
    internal abstract class CAssociationBase : ILoggable
    {
        /// <summary>
        /// Unique per instance, taken from the static CurrentAssocNum counter in the constructor,
        /// and also used as Name.
        /// </summary>
        internal int AssocNum;
        protected CBuffers buffers;
        internal string CurrentTransferSyntax;
        internal bool finished;
        internal bool FirstAttribute;
        internal bool IsBigEndian;
        internal bool IsExplicit;
        internal bool IsEncapsulated;
        internal bool IsDeflated;
        internal bool IsReadOk;
        /// <summary>
        /// Remembers the type of the last Read, Seek or Write so that two PDUTYPE operations in a
        /// row can be detected and handled specially.
        /// </summary>
        protected DataType LastDataType;
        internal bool noMetaLength;
        internal Dictionary<string, object> qmap;
        internal string SendingInstanceUID;
        internal bool tolerant;
        internal bool tolerant_responder;
        /// <summary>
        /// Running count of bytes consumed from input; BackSpace decrements it and
        /// JumpToCurrentReadPosition restores it from the bookmark.
        /// </summary>
        internal long totalin;
        /// <summary>
        /// Running count of bytes emitted or, for MOCKWRITE, bytes that would have been emitted.
        /// </summary>
        internal long totalout;
        internal CTranscodingInfo trans;
        internal bool WriteUIDs;

        /// <summary>
        /// Shared by all instances; incremented atomically, so the first association gets number 1.
        /// </summary>
        private static int CurrentAssocNum;
        private static readonly Encoding defaultencoding = Utils.ASCII;
        protected const int NUMBUF = 4;
        private int ve;

        /// <summary>
        /// Scratch space for ExchangeReservedLE, so callers must ask for at most 16 bytes.
        /// </summary>
        private readonly byte[] _reservedBuffer = Utils.NewByte(16);

        internal abstract ReadBehaviours ReadBehaviour { get; }

        internal abstract WriteBehaviours WriteBehaviour { get; }

        internal abstract bool MoreMessage();

        internal abstract uint Transfer(DicomDataSet msg, Direction d);

        internal abstract void ReadBlock(DataType d, uint Len);

        internal abstract void WriteBlock(DataType d);

        internal abstract Stream StreamCopy();

        internal abstract void IncomingAbort();

        internal abstract void OutgoingAbort(byte source, byte reason);

        internal abstract void Jump(long offset);

        protected static uint BufferSize
        {
            get
            {
                // Block size comes from the "BlockSize" setting, defaulting to 65535, and is
                // forced to an even number, so 65535 becomes 65536 while 4096 stays 4096.
                int i = DicomGlobal.GetRegWord("BlockSize", 65535);
                if ((i % 2) == 0)
                    return (uint)i;
                return (uint)(i + 1);
            }
        }

        protected CAssociationBase()
        {
            finished = false;
            Depth = 0;
            LastDataType = DataType.NOTHING;
            IsBigEndian = false;
            IsExplicit = false;
            IsEncapsulated = false;
            IsReadOk = true;
            totalin = totalout = 0;
            // Bit 0 of the "Tolerant" setting enables tolerant and bit 1 enables
            // tolerant_responder, so the default 1 gives true/false and 3 gives true/true.
            int tol = DicomGlobal.GetRegWord("Tolerant", 1);
            tolerant = (tol & 1) > 0;
            tolerant_responder = (tol & 2) > 0;
            AssocNum = Interlocked.Increment(ref CurrentAssocNum);
            trans = new CTranscodingInfo();
            buffers = new CBuffers();
            qmap = new Dictionary<string, object>();
            WriteUIDs = true;
        }

        public int Depth
        {
            get
            {
                return ve;
            }
            set
            {
                ve = value;
            }
        }

        internal ReadBehaviours GetReadBehaviour()
        {
            return ReadBehaviour;
        }

        private LogLevel vf = CLogger.InitialLogLevel;
        public LogLevel FileLogLevel
        {
            get
            {
                return vf;
            }
            set
            {
                vf = value;
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>

        public string Name
        {
            get
            {
                return AssocNum.ToString();
            }
        }

        internal virtual bool UndefinedLength()
        {
            return false;
        }

        private long _originalTotalIn;

        /// <summary>
        /// Records totalin so that a later JumpToCurrentReadPosition can return to this point; it
        /// must be called first, or the jump goes to 0.
        /// </summary>
        internal void BookmarkCurrentReadPosition()
        {
            _originalTotalIn = totalin;
        }

        internal void JumpToCurrentReadPosition()
        {
            // Only file-based associations can reposition the underlying source; for any other
            // transport only the counter is reset.
            if (this is CAssociationFile file)
            {
                file.Jump(_originalTotalIn);
            }

            totalin = _originalTotalIn;
            // Refills the DATA buffer from the new position so that the next Read starts from
            // bookmarked data and not from whatever was buffered before the jump.
            ReadBlock(DataType.DATA, BufferSize);
        }

        /// <summary>
        /// BackSpace
        /// </summary>
        /// <param name="t">t</param>
        internal void BackSpace(DataType t)
        {
            // Steps the input position of buffer t back one byte and keeps totalin in step; the
            // buffer must already have consumed at least one byte.
            buffers.BackSpace(t);
            totalin--;
        }

        /// <summary>
        /// Backspace(t, n)
        /// </summary>
        /// <param name="t"></param>
        /// <param name="n"></param>
        internal void BackSpace(DataType t, int n)
        {
            // Repeats the single-byte backspace n times, so n must not exceed the bytes already
            // consumed from that buffer.
            for (int i = 0; i < n; i++)
                BackSpace(t);
        }

        internal virtual ulong BookMark(Direction d)
        {
            return 0;
        }

        /// <summary>
        /// WRITE pushes pending output out through WriteBlock, and READ discards any unread input
        /// of that type by moving its position to its size; any other direction does nothing.
        /// </summary>
        internal virtual void Flush(DataType t, Direction d, bool Continuation)
        {
            if (d == Direction.WRITE)
                WriteBlock(t);
            else if (d == Direction.READ)
                buffers.FlushIn(t);
        }

        internal virtual void StartOfPixels(DicomDataSet dataset)
        {
        }

        internal void SetTransferSyntax(string ts)
        {
            // A null or empty syntax falls back to the read behaviour's blank transfer syntax, and
            // the trimmed value then sets all four encoding flags together.
            if (String.IsNullOrEmpty(ts))
            {
                ts = ReadBehaviour.BlankTransferSyntax;
            }
            ts = ts.Trim();
            CurrentTransferSyntax = ts;
            IsBigEndian = Utils.IsBigEndian(ts);
            IsExplicit = Utils.IsExplicit(ts);
            IsEncapsulated = Utils.IsEncapsulated(ts);
            IsDeflated = Utils.IsDeflated(ts);
        }


        internal void MarkFinished()
        {
            finished = true;
        }

        internal virtual bool IsSeekable()
        {
            return false;
        }

        /// <summary>
        /// Streams len bytes from this association to aa in BufferSize chunks, so 100000 bytes with
        /// a 65536-byte block go across as 65536 and then 34464.
        /// </summary>
        internal void CopyTo(CAssociationBase aa, uint len)
        {
            byte[] outbuffer = Utils.NewByte(BufferSize);
            while (len > 0)
            {
                uint n = Math.Min(len, BufferSize);
                int pos2 = 0;
                Read(outbuffer, ref pos2, n, DataType.DATA, false, 0);
                pos2 = 0;
                aa.Write(outbuffer, ref pos2, n, DataType.DATA, Direction.WRITE, 0);
                len -= n;
            }
        }

        /// <summary>
        /// The checks run in priority order: an explicit omit setting wins, single-fragment
        /// syntaxes always omit, and otherwise the seekable or non-seekable policy of the write
        /// behaviour applies.
        /// </summary>
        internal BasicOffsetTableHandling BotMode()
        {
            if (WriteBehaviour.OmitBOT)
            {
                return BasicOffsetTableHandling.Omit;
            }

            if (Utils.IsSingleFragment(CurrentTransferSyntax))
            {
                return BasicOffsetTableHandling.Omit;
            }

            if (IsSeekable())
            {
                return WriteBehaviour.SeekableBotHandling;
            }

            return WriteBehaviour.NonSeekableBotHandling;
        }

        /// <summary>
        /// Reverses each itemLen-byte group in place, so with length 4 and itemLen 2 the bytes
        /// [1,2,3,4] become [2,1,4,3]; callers pass itemLen greater than 1.
        /// </summary>
        internal static void Swap(byte[] data, uint length, uint itemLen)
        {
            for (int i = 0; i < length; i += (int)itemLen)
                Array.Reverse(data, i, (int)itemLen);
        }

        /// <summary>
        /// Returns a fresh array of exactly the requested size, read with errorIfShort set; a
        /// zero-byte request returns an empty array without touching the input.
        /// </summary>
        private byte[] Get(uint bytes, DataType d)
        {
            int pos = 0;
            byte[] outb = Utils.NewByte(bytes);
            if (outb.Length == 0)
                return outb;
            Read(outb, ref pos, bytes, d, true, 0);
            return outb;
        }

        /// <summary>
        /// Read bytes from input stream
        /// </summary>
        /// <param name="dest">destination</param>
        /// <param name="destPos">dest pos</param>
        /// <param name="length">Lengths</param>
        /// <param name="dataType">dataType</param>
        /// <param name="errorIfShort">errorIfShort</param>
        /// <param name="itemLen">item length</param>
        /// <returns>Length of data read</returns>
        internal uint Read(Array dest, ref int destPos, uint length, DataType dataType, bool errorIfShort, uint itemLen)
        {
            uint originalLength = length;
            DataType bufType = dataType;
            // PDU type bytes are held in the PDU header buffer, so both types share one buffer
            // slot.
            if (bufType == DataType.PDUTYPE)
                bufType = DataType.PDUHDR;
            // When the previous read was also a PDU type, the buffer is stepped back one byte so
            // the same type byte is delivered again, which lets a caller look at the type before
            // reading the full PDU.
            if (dataType == DataType.PDUTYPE && LastDataType == DataType.PDUTYPE)
                BackSpace(bufType);

            while (length > 0)
            {
                // Takes whatever is already buffered first; only the shortfall triggers a
                // ReadBlock refill.
                uint samt = Math.Min(length, buffers.RemainIn(bufType));
                if (samt > 0)
                {
                    buffers.Read(dest, destPos, samt, bufType, itemLen);
                    length -= samt;
                    totalin += samt;
                    destPos += (int)samt;
                }
                if (length == 0)
                    break;
                try
                {
                    ReadBlock(bufType, BufferSize);
                    if (buffers.RemainIn(bufType) == 0)
                    {
                        // With errorIfShort false a short input is not an error, and the count
                        // actually delivered is returned, for example 10 when 30 of 40 requested
                        // bytes were missing.
                        if (!errorIfShort)
                            return originalLength - length;
                        if (length == 1)
                        {
                            // When exactly one byte is missing, a zero byte is appended to the
                            // buffer and the loop goes round again, so the final byte reads as 0
                            // and no error is raised.
                            buffers.PutBack(dataType, 0);
                        }
                        else
                        {
                            IsReadOk = false;
                            // Depending on the read behaviour, running out of input either returns
                            // 0 quietly or throws error 58; in both cases IsReadOk is cleared
                            // first.
                            if (ReadBehaviour.SilentEndOfFileReached)
                                return 0;
                            throw new DicomException(this, 58);
                        }
                    }
                }
                catch (DicomException e)
                {
                    if (errorIfShort)
                    {
                        // A DicomException with code 406 sends an outgoing abort before the
                        // exception propagates.
                        if (e.Code == 406) OutgoingAbort(0, 0);
                        throw;
                    }
                    return originalLength - length;
                }
            }

            // A freshly read PDU type byte of 7 is handed to IncomingAbort; LastDataType is set
            // first, so the abort handler sees this read as the last one.
            if (dataType == DataType.PDUTYPE && LastDataType != DataType.PDUTYPE && Convert.ToByte(dest.GetValue(0)) == 7)
            {
                LastDataType = dataType;
                IncomingAbort();
            }
            LastDataType = dataType;
            return originalLength;
        }

        internal void Write(Array src, ref int destPos, uint length, DataType dataType, Direction dir, uint itemLen)
        {
            // Any direction other than WRITE, in practice MOCKWRITE, only advances totalout, which
            // lets callers measure encoded length without producing output.
            if (dir != Direction.WRITE)
            {
                totalout += length;
                return;
            }
            var buffType = dataType;
            // A second PDU type write in a row is dropped entirely, mirroring the re-read of the
            // type byte in Read.
            if (buffType == DataType.PDUTYPE && LastDataType == DataType.PDUTYPE)
            {
                return;
            }
            if (buffType == DataType.PDUTYPE)
            {
                buffType = DataType.PDUHDR;
            }
            while (length > 0)
            {
                uint fullbuff = buffers.RemainOut(buffType);
                uint songto = Math.Min(length, fullbuff);
                if (songto > 0)
                {
                    totalout += songto;
                    buffers.Write(src, destPos, songto, buffType, itemLen);
                    length -= songto;
                    destPos += (int)songto;
                }
                // The block is sent only when more bytes are waiting, so a write that exactly
                // fills the buffer leaves it pending for a later Flush.
                if (length > 0)
                {
                    WriteBlock(buffType);
                }
            }
            LastDataType = dataType;
        }

        /// <summary>
        /// Copies up to Length bytes from stream through a rented buffer; it stops early if the
        /// stream ends, yet always returns the requested Length and not the number copied.
        /// </summary>
        internal uint WriteStream(Direction d, Stream stream, uint Length, DataType dataType)
        {
            var n = Length;
            var outbuffer = Utils.RentByteArray(BufferSize);
            while (Length > 0)
            {
                var len = Math.Min(Length, (UInt32)outbuffer.Length);
                var x = (UInt32)stream.Read(outbuffer, 0, (Int32)len);
                if (x == 0)
                    break;
                var p = 0;
                Write(outbuffer, ref p, x, dataType, d, 0);
                Length -= x;
            }

            // The rented array goes back to the pool only after the loop, and every iteration
            // reuses it from offset 0.
            Utils.ReturnArray(outbuffer);
            return n;
        }

        /// <summary>
        /// WRITE zero-fills the reserved bytes before sending them, MOCKWRITE only counts them, and
        /// READ reads them into the scratch buffer, where they are discarded.
        /// </summary>
        internal uint ExchangeReservedLE(Direction d, ushort nbytes, DataType t)
        {
            switch (d)
            {
                case Direction.WRITE:
                    Array.Clear(_reservedBuffer, 0, nbytes);
                    break;
                case Direction.MOCKWRITE:
                    break;
            }
            var offset = 0;
            Exchange(d, _reservedBuffer, ref offset, nbytes, t, 0);
            return nbytes;
        }

        /// <summary>
        /// Wraps a single value in a one-element array whose byte size comes from Marshal.SizeOf;
        /// on READ the value read is copied back into data, and GETLEN returns the size with no
        /// I/O.
        /// </summary>
        internal uint Exchange<T>(Direction dir, ref T data, DataType dataType, uint itemLen)
        {
            var v = Utils.New<T>(1);
            var x = (uint)Marshal.SizeOf(typeof(T));
            var o = 0;
            if (dir == Direction.WRITE || dir == Direction.MOCKWRITE)
            {
                v[0] = data;
            }
            x = Exchange(dir, v, ref o, x, dataType, itemLen);
            if (dir == Direction.READ)
            {
                data = v.First();
            }
            return x;
        }

        /// <summary>
        /// READWRITE and GETLEN leave lengthInBytes unchanged, so they report the requested length
        /// as if the exchange had happened.
        /// </summary>
        internal uint Exchange(Direction dir, Array data, ref int destPos, uint lengthInBytes, DataType dataType, uint itemLen)
        {
            switch (dir)
            {
                case Direction.WRITE:
                case Direction.MOCKWRITE:
                    Write(data, ref destPos, lengthInBytes, dataType, dir, itemLen);
                    break;
                case Direction.READWRITE:
                    break;
                case Direction.READ:
                    lengthInBytes = Read(data, ref destPos, lengthInBytes, dataType, true, itemLen);
                    break;
                case Direction.GETLEN:
                    break;
            }


            return lengthInBytes;
        }

        /// <summary>
        /// Always reports 1 byte whatever the direction; READ goes through Get, so a missing byte
        /// follows the errorIfShort rules of Read.
        /// </summary>
        internal uint ExchangeByte(Direction d, ref byte data, DataType t)
        {
            switch (d)
            {
                case Direction.READWRITE:
                    break;
                case Direction.WRITE:
                case Direction.MOCKWRITE:
                    int pwb = 0;
                    byte[] ptr = Utils.NewByte(1);
                    ptr[0] = data;
                    Write(ptr, ref pwb, 1, t, d, 0);
                    break;
                case Direction.READ:
                    data = Get(1, t)[0];
                    break;
            }
            return 1;
        }

        /// <summary>
        /// Strings are handled as ASCII with a fixed field width len, and the return value is
        /// always len.
        /// </summary>
        internal uint ExchangeString(Direction d, ref string data, uint len, byte pad, DataType t)
        {
            switch (d)
            {
                case Direction.READWRITE:
                    break;
                case Direction.WRITE:
                case Direction.MOCKWRITE:
                    int pos = 0;
                    byte[] encoded = defaultencoding.GetBytes(data);
                    // Shorter values are padded out to len with pad, so "AB" with len 4 and a
                    // space pad becomes "AB" followed by two spaces; longer values are cut to
                    // their first len bytes by the Write length.
                    if (encoded.Length < len)
                    {
                        int used = encoded.Length;
                        Array.Resize(ref encoded, (int)len);
                        for (int i = used; i < encoded.Length; i++)
                            encoded[i] = pad;
                    }
                    Write(encoded, ref pos, len, t, d, 0);
                    break;
                case Direction.READ:
                    byte[] indata = Get(len, t);
                    data = defaultencoding.GetString(indata, 0, indata.Length);
                    break;
                case Direction.GETLEN:
                    break;
            }

            return len;
        }

        /// <summary>
        /// On write the UID's own length decides how many bytes go out and len is ignored; on read
        /// exactly len bytes are taken.
        /// </summary>
        internal uint ExchangeUid(Direction d, ref UIDString data, uint len, DataType t)
        {

            switch (d)
            {
                case Direction.READWRITE:
                    break;
                case Direction.WRITE:
                case Direction.MOCKWRITE:
                    int pos = 0;
                    Write(defaultencoding.GetBytes((string)data), ref pos, (uint)data.Length, t, d, 0);
                    break;
                case Direction.READ:
                    byte[] indata = Get(len, t);
                    data = (UIDString)defaultencoding.GetString(indata, 0, indata.Length);
                    // A decoded UID whose length differs from the bytes read is logged as
                    // truncated, and the byte count is still returned.
                    if (data.Length != indata.Length)
                    {
                        CLogger.Log(this, d, LogLevel.WARNING, $"      Data has been truncated {data}");
                    }
                    return (uint)indata.Length;
                case Direction.GETLEN:
                    break;
            }
            return (uint)data.Length;
        }

        internal uint ExchangeEndMarkerConst(Direction d, ushort marker)
        {
            return ExchangeEndMarker(d, ref marker);
        }

        /// <summary>
        /// Exchanges an 8-byte delimiter made of group 0xFFFE, the given element and a 4-byte
        /// length that is written as zero; on READ the element read is returned in marker.
        /// </summary>
        private uint ExchangeEndMarker(Direction d, ref ushort marker)
        {
            uint tot = 0;
            var index = 0;
            var data = new ushort[] { 0xfffe, marker };
            for (var i = 0; i < data.Length; i++)
            {
                // Each 2-byte word is exchanged separately with itemLen 0, so the tag words are
                // not byte-swapped here.
                tot += Exchange(d, data, ref index, 2u, DataType.DATA, 0u);
            }
            var dataword = new uint[1];
            index = 0;
            tot += Exchange(d, dataword, ref index, 4u, DataType.DATA, 4u);
            if (d == Direction.READ)
            {
                marker = data[1];
            }
            return tot;
        }

        /// <summary>
        /// Uses element 0xE000 with the caller's length ll, which on READ receives the length that
        /// was read.
        /// </summary>
        internal uint ExchangeStartMarkerConst(Direction d, ref uint ll)
        {
            ushort marker = 0xe000;
            return ExchangeStartMarker(d, ref marker, ref ll);
        }

        internal uint ExchangeStartMarker(Direction d, ref ushort marker, ref uint ll)
        {
            uint tot = 0;
            var index = 0;
            var data = new ushort[] { 0xfffe, marker };
            for (var i = 0; i < data.Length; i++)
            {
                // Tag words and the length are byte-swapped only when the current transfer syntax
                // is big-endian; the total returned is 8 bytes.
                tot += Exchange(d, data, ref index, 2u, DataType.DATA, IsBigEndian ? 2u : 0u);
            }
            var dataword = new uint[] { ll };
            index = 0;
            tot += Exchange(d, dataword, ref index, 4u, DataType.DATA, IsBigEndian ? 4u : 0u);
            if (d == Direction.READ)
            {
                marker = data[1];
                ll = dataword[0];
            }
            return tot;
        }

        /// <summary>
        /// Skips bytes in the input stream
        /// </summary>
        /// <param name="length">the number left to read</param>
        /// <param name="dataType">data type</param>
        /// <param name="errorIfShort">errorIfShort</param>
        /// <returns>Number read</returns>
        public uint Seek(uint length, DataType dataType, bool errorIfShort)
        {
            uint originalLength = length;
            DataType bufType = dataType;
            if (bufType == DataType.PDUTYPE)
                bufType = DataType.PDUHDR;
            if (dataType == DataType.PDUTYPE && LastDataType == DataType.PDUTYPE)
                BackSpace(bufType);

            while (length > 0)
            {
                uint samt = Math.Min(length, buffers.RemainIn(bufType));
                if (samt > 0)
                {
                    buffers.Seek(samt, bufType);
                    length -= samt;
                    totalin += samt;
                }
                if (length == 0)
                    break;
                try
                {
                    ReadBlock(bufType, BufferSize);
                    if (buffers.RemainIn(bufType) == 0)
                    {
                        if (!errorIfShort)
                            return originalLength - length;
                        if (length == 1)
                        {
                            buffers.PutBack(dataType, 0);
                        }
                        else
                        {
                            IsReadOk = false;
                            if (ReadBehaviour.SilentEndOfFileReached)
                                return 0;
                            throw new DicomException(this, 58);
                        }
                    }
                }
                catch (DicomException e)
                {
                    if (errorIfShort)
                    {
                        if (e.Code == 406)
                        {
                            OutgoingAbort(0, 0);
                        }

                        throw;
                    }
                    return originalLength - length;
                }
            }
            LastDataType = dataType;
            return originalLength;
        }

        #region "Buffers"

        /// <summary>
        /// Holds four input buffers indexed by the DataType value and one output array that all
        /// types share; per-type position, size and start arrays track progress in each.
        /// </summary>
        internal class CBuffers
        {
            protected const int NUMBEROFBUF = 4;
            protected byte[][] bufferin;
            /// <summary>
            /// One output array serves every DataType slot, so the slots' write positions all point
            /// into the same storage.
            /// </summary>
            protected byte[] bufferout;
            protected uint BufOutMax;
            protected uint[] bufposin;
            protected uint[] bufposout;
            protected uint[] bufsizein;
            protected uint[] bufsizeout;
            protected uint[] bufstartout;
            private readonly byte[] _readBuffer;
            private readonly byte[] _writeBuffer;

            internal CBuffers()
            {
                bufsizein = Utils.NewUint(NUMBEROFBUF);
                bufsizeout = Utils.NewUint(NUMBEROFBUF);
                bufposin = Utils.NewUint(NUMBEROFBUF);
                bufposout = Utils.NewUint(NUMBEROFBUF);
                bufferin = new byte[NUMBEROFBUF][];
                bufstartout = Utils.NewUint(NUMBEROFBUF);
                for (int t = 0; t < NUMBEROFBUF; t++)
                {
                    bufposin[t] = 0;
                    bufferin[t] = null;
                    bufposout[t] = 0;
                }
                _readBuffer = Utils.NewByte(BufferSize);
                _writeBuffer = Utils.NewByte(BufferSize);
            }

            internal uint Sizein(DataType d)
            {
                return bufsizein[(int)d];
            }

            internal uint Sizeout(DataType d)
            {
                return bufsizeout[(int)d];
            }

            internal uint Posin(DataType d)
            {
                return bufposin[(int)d];
            }

            internal uint Posout(DataType d)
            {
                return bufposout[(int)d];
            }

            /// <summary>
            /// Counts the bytes written since the last SetPositionOut for that type.
            /// </summary>
            internal uint Lenout(DataType d)
            {
                return (bufposout[(int)d] - bufstartout[(int)d]);
            }

            /// <summary>
            /// Marks all buffered input of that type as consumed, so the next read triggers a
            /// refill.
            /// </summary>
            internal void FlushIn(DataType d)
            {
                bufposin[(int)d] = bufsizein[(int)d];
            }

            internal void AllocateReadOnly(uint max)
            {
                // Position equals size from the start, so the first read finds nothing remaining
                // and calls ReadBlock.
                bufferin[0] = Utils.NewByte(max);
                bufsizein[0] = max;
                bufposin[0] = max;
            }

            internal void AllocateWriteOnly(uint max)
            {
                BufOutMax = max;
                bufferout = Utils.NewByte(BufOutMax);
                bufsizeout[0] = BufOutMax;
                bufposout[0] = 0;
            }

            internal void AllocateSocketIn(uint size)
            {
                // Slots 1 and 2 are 6 bytes, the size of the header whose length LogOut decodes,
                // while slots 0 and 3 take the full size.
                bufferin[2] = Utils.NewByte(6);
                bufferin[3] = Utils.NewByte(size);
                bufferin[1] = Utils.NewByte(6);
                bufferin[0] = Utils.NewByte(size);
            }

            internal uint RemainIn(DataType d)
            {
                return Sizein(d) - Posin(d);
            }

            internal uint RemainOut(DataType d)
            {
                return Sizeout(d) - Posout(d);
            }

            internal void SetPositionIn(DataType d, uint s)
            {
                bufposin[(int)d] = s;
            }

            internal void SetPositionOut(DataType d, uint pos)
            {
                // Also resets the start mark used by Lenout and restores the slot's capacity to
                // BufOutMax.
                bufposout[(int)d] = pos;
                bufstartout[(int)d] = pos;
                bufsizeout[(int)d] = BufOutMax;
            }

            internal void SetSizeIn(DataType d, uint s)
            {
                bufsizein[(int)d] = s;
            }

            internal byte PeekByte(uint offset, DataType d)
            {
                return bufferin[(int)d][offset];
            }

            internal void Seek(uint lengthInBytes, DataType d)
            {
                bufposin[(int)d] += lengthInBytes;
            }

            internal void Read(Array dest, int offset, uint lengthInBytes, DataType d, uint itemLen)
            {
                if (itemLen > 1)
                {
                    while (lengthInBytes > 0)
                    {
                        // Swapped reads go through _readBuffer in chunks of at most BufferSize,
                        // reversing each itemLen group before copying into dest.
                        var s = Math.Min(lengthInBytes, BufferSize);
                        Array.Clear(_readBuffer, 0, (int)itemLen);
                        Buffer.BlockCopy(bufferin[(int)d], (int)bufposin[(int)d], _readBuffer, 0, (int)s);
                        Swap(_readBuffer, s, itemLen);
                        Buffer.BlockCopy(_readBuffer, 0, dest, offset, (int)s);
                        lengthInBytes -= s;
                        offset += (int)s;
                        bufposin[(int)d] += s;
                    }
                }
                else
                {
                    // Unswapped data is copied straight from the input buffer at its current
                    // position.
                    Buffer.BlockCopy(bufferin[(int)d], (int)bufposin[(int)d], dest, offset, (int)lengthInBytes);
                    bufposin[(int)d] += lengthInBytes;
                }
            }

            internal void Write(Array src, int offset, uint lengthInBytes, DataType d, uint itemLen)
            {
                if (itemLen > 1)
                {
                    while (lengthInBytes > 0)
                    {
                        // Swapped writes are staged in _writeBuffer in BufferSize chunks, so the
                        // caller's array is never modified.
                        var s = Math.Min(lengthInBytes, BufferSize);
                        Array.Clear(_writeBuffer, 0, (int)itemLen);
                        Buffer.BlockCopy(src, offset, _writeBuffer, 0, (int)s);
                        Swap(_writeBuffer, s, itemLen);
                        Buffer.BlockCopy(_writeBuffer, 0, bufferout, (int)bufposout[(int)d], (int)s);
                        lengthInBytes -= s;
                        offset += (int)s;
                        bufposout[(int)d] += s;
                    }
                }
                else
                {
                    Buffer.BlockCopy(src, offset, bufferout, (int)bufposout[(int)d], (int)lengthInBytes);
                    bufposout[(int)d] += lengthInBytes;
                }
            }

            /// <summary>
            /// Reads until n bytes arrive or the stream returns 0, then sets the buffer size to the
            /// count actually read and rewinds its position to 0.
            /// </summary>
            internal void Fill(Stream stream, uint n, DataType d, bool ErrorOnZeroBytes)
            {
                try
                {
                    uint a = 0;
                    while (a < n)
                    {
                        uint bytesread = (uint)stream.Read(bufferin[(int)d], (int)a, (int)(n - a));
                        // With ErrorOnZeroBytes an end of stream raises error 470; without it the
                        // loop stops and the shorter fill is kept.
                        if (bytesread == 0 && ErrorOnZeroBytes)
                        {
                            throw new DicomException((CAssociationBase)null, 470);
                        }
                        a += bytesread;
                        if (bytesread == 0)
                        {
                            break;
                        }
                    }
                    bufsizein[(int)d] = a;
                    bufposin[(int)d] = 0;
                }
                catch (SocketException e) when (e.ErrorCode == 99)
                {
                    throw new DicomException((CAssociationBase)null, 471);
                }
            }

            internal void Send(Stream stream, int bytes)
            {
                // Locking on the stream keeps concurrent sends on the same stream from
                // interleaving their bytes.
                lock (stream)
                {
                    if (bytes > 0)
                    {
                        stream.Write(bufferout, 0, bytes);
                    }
                }
            }

            internal void BackSpace(DataType d)
            {
                bufposin[(int)d]--;
            }

            /// <summary>
            /// Appends val just past the valid data and grows the size by one, so the buffer needs
            /// spare capacity beyond its current size.
            /// </summary>
            internal void PutBack(DataType d, byte val)
            {
                bufferin[(int)d][bufsizein[(int)d]] = val;
                bufsizein[(int)d]++;
            }

            internal void LogIn(CAssociationBase a, LogLevel level, DataType d)
            {
                CLogger.LogBinary(a, Direction.READ, level, "", bufferin[(int)d], Sizein(d));
            }

            internal void LogOut(CAssociationBase a, LogLevel level, DataType d)
            {
                uint m;
                // In LIMITEDBYTESOUT mode an output block whose first byte is 4 logs only 12
                // bytes.
                if (level == LogLevel.LIMITEDBYTESOUT && bufferout[0] == 4)
                {
                    m = 12;
                }
                else
                {
                    // Otherwise bytes 2 to 5 form a big-endian length, and 6 header bytes are
                    // added, so 00 00 01 00 gives 256 + 6 = 262 bytes logged.
                    m = ((uint)bufferout[2] << 24) + ((uint)bufferout[3] << 16) + ((uint)bufferout[4] << 8) + bufferout[5] + 6u;
                }
                CLogger.LogBinary(a, Direction.WRITE, level, "", bufferout, m);
            }

            internal void AllocateSocketOut(uint bom)
            {
                // The output array is replaced only when the requested size changes, and any
                // unsent bytes in the old array are lost.
                if (BufOutMax != bom)
                {
                    BufOutMax = bom;
                    bufferout = Utils.NewByte(BufOutMax);
                }
            }
        }

        #endregion
    }
}
