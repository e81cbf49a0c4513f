/*
 * Provides the shared byte-level engine for DICOM stream readers and writers. Subclasses supply
 * refilling (ProcessBlock), flushing (CloseSegment), reset and seeking, while this base class
 * moves bytes between caller arrays and the nested DataChunkBuffers. Reads go through
 * TransferBytes, which drains the per-state read segment and asks ProcessBlock for more. Writes go
 * through WriteBytes, which fills the shared Payload and calls CloseSegment when it is full. The
 * typed helpers route by ProcessPhase: Unset reads, Pending writes, and Finished only adds to
 * ByteCount so a length can be measured without output. Position, ByteCount and CurrentContext are
 * updated by every transfer, and SetTransferSyntax decides whether the tag helpers byte-swap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using WelroVo;
using WelroVo.Enums;

/// <summary>
/// Implements ILogTarget through Level and Label, so log entries from a stream carry its own
/// instance number and verbosity.
/// </summary>
internal abstract class DicomStreamBase : ILogTarget, DicomErrorSource
{
    #region Variables
    protected const int MaxChunks = 4;
    /// <summary>
    /// Shared across all instances and incremented atomically in the constructor, so each stream
    /// gets a distinct InstanceId even when streams are created on several threads.
    /// </summary>
    private static int instanceCount = 0;
    /// <summary>
    /// ASCII encoding, set once in the static constructor and used for every string and UID value
    /// below.
    /// </summary>
    private static readonly System.Text.Encoding encoding;

    internal int InstanceId;
    protected DataChunkBuffers Buffers;
    internal string TransferSyntax;
    internal bool IsFinished;
    internal bool IsBuffered;
    internal bool IsExplicitVr;
    internal bool IsEncapsulated;
    internal bool IsImplicitVr;
    internal bool IsBigEndian;
    internal bool IsStreamOpen;
    /// <summary>
    /// Context of the previous transfer; TransferBytes and WriteBytes read it to detect
    /// back-to-back Stopping calls and overwrite it at the end of each call.
    /// </summary>
    protected WorkflowState CurrentContext;
    internal bool IsCompressed;
    internal Dictionary<string, object> ExtraValues;
    internal string Description;
    internal bool IsTolerant;
    internal bool IgnoreTrailingBytes;
    /// <summary>
    /// Bytes consumed by reads; advanced by TransferBytes, decremented by RewindSegment and reset
    /// by RestorePosition.
    /// </summary>
    internal long Position;
    /// <summary>
    /// Bytes passed to WriteBytes, counted in every phase including the Finished measuring pass.
    /// </summary>
    internal long ByteCount;
    internal ImageTranscoder Counter;
    internal bool IsInitialized;
    private int stage;
    private long savedPosition;
    private LogLevel logLevel = DicomLogger.GetLevel();
    /// <summary>
    /// Sixteen-byte scratch used by WriteUInt16Value, so that method can handle at most 16 bytes
    /// per call.
    /// </summary>
    private readonly byte[] padBuffer = DicomMediaUtilities.CreateByteArray(16L);
    #endregion

    #region Abstract members
    internal abstract ReadBehaviours ReadBehaviours();
    internal abstract WriteBehaviours WriteOptions();
    internal abstract bool HasMoreData();
    internal abstract uint GetValueLength(DicomDataSet dataSet, ProcessPhase phase);
    /// <summary>
    /// Expected to refill the read segment of the given state; TransferBytes treats a call that
    /// leaves zero bytes remaining as end of data.
    /// </summary>
    internal abstract void ProcessBlock(WorkflowState state, uint blockSize);
    /// <summary>
    /// Called by WriteBytes whenever the Payload has no room left; WriteBytes keeps looping until
    /// all data fits, so an implementation must free write space.
    /// </summary>
    internal abstract void CloseSegment(WorkflowState state);
    internal abstract Stream OpenStream();
    internal abstract void Reset();
    internal abstract void WritePadding(byte first, byte second);
    internal abstract void SeekTo(long position);
    #endregion

    /// <summary>
    /// Reads the BlockSize setting (default 65535) and rounds an odd value up to even: 65535
    /// becomes 65536, while 4096 stays 4096. Every chunked copy in this file and the
    /// DataChunkBuffers scratch arrays are sized from it, and it is re-read on each call.
    /// </summary>
    protected static uint GetBlockSize()
    {
        int blockSize = DicomGlobal.GetRegWord("BlockSize", 65535);
        if (blockSize % 2 != 0)
            return (uint)(blockSize + 1);
        return (uint)blockSize;
    }

    #region Constructors
    protected DicomStreamBase()
    {
        IsFinished = false;
        Stage(0);
        CurrentContext = WorkflowState.Stopped;
        IsExplicitVr = false;
        IsEncapsulated = false;
        IsImplicitVr = false;
        IsStreamOpen = true;
        Position = ByteCount = 0L;
        // Tolerant is a bit mask: bit 0 enables IsTolerant and bit 1 IgnoreTrailingBytes. The
        // default 1 gives tolerant reading without ignoring trailing bytes, and 3 enables both.
        int tolerate = DicomGlobal.GetRegWord("Tolerant", 1);
        IsTolerant = (tolerate & 1) > 0;
        IgnoreTrailingBytes = (tolerate & 2) > 0;
        InstanceId = Interlocked.Increment(ref instanceCount);
        Counter = new ImageTranscoder();
        Buffers = new DataChunkBuffers();
        ExtraValues = new Dictionary<string, object>();
        IsInitialized = true;
    }

    static DicomStreamBase()
    {
        encoding = DicomMediaUtilities.GetAsciiEncoding();
    }
    #endregion

    #region Properties
    public int Stage()
    {
        return stage;
    }

    public void Stage(int value)
    {
        stage = value;
    }

    public LogLevel Level
    {
        get
        {
            return logLevel;
        }
    }

    public LogLevel Verbosity
    {
        set
        {
            logLevel = value;
        }
    }

    /// <summary>
    /// The log label is the instance number, so messages from concurrent streams can be told apart.
    /// </summary>
    public string Label
    {
        get
        {
            return InstanceId.ToString();
        }
    }
    #endregion

    internal ReadBehaviours GetReadOptions()
    {
        return ReadBehaviours();
    }

    internal virtual bool SupportsRandomAccess()
    {
        return false;
    }

    internal void SavePosition()
    {
        savedPosition = Position;
    }

    internal void RestorePosition()
    {
        // Pixel-data streams must also reposition their underlying source before the buffer is
        // refilled.
        if (this is StreamPixelData pixelData)
            pixelData.SeekTo(savedPosition);
        Position = savedPosition;
        // Refills the Idle read segment so the next read starts from the restored position rather
        // than from stale buffered bytes.
        ProcessBlock(WorkflowState.Idle, GetBlockSize());
    }

    /// <summary>
    /// Steps back one byte in the state's read segment and in Position. At least one byte must
    /// already have been consumed from the current segment, because the offset is unsigned.
    /// </summary>
    internal void RewindSegment(WorkflowState state)
    {
        Buffers.DecrementPosition(state);
        Position--;
    }

    internal void RewindSegmentRange(WorkflowState state, int count)
    {
        for (int i = 0; i < count; i++)
            RewindSegment(state);
    }

    internal virtual ulong GetEncodedLength(ProcessPhase phase)
    {
        return 0ul;
    }

    /// <summary>
    /// Pending flushes the write buffer through CloseSegment. Unset sets the read offset equal to
    /// the buffered byte count, so GetRemaining becomes zero and the next read refills. Other
    /// phases do nothing.
    /// </summary>
    internal virtual void WriteSegmentValue(WorkflowState state, ProcessPhase phase, bool final)
    {
        if (phase == ProcessPhase.Pending)
            CloseSegment(state);
        else if (phase == ProcessPhase.Unset)
            Buffers.ResetPosition(state);
    }

    internal virtual void ProcessDataSet(DicomDataSet dataSet)
    {
    }

    internal void SetTransferSyntax(string ts)
    {
        // A null or empty syntax falls back to the read behaviour's blank transfer syntax before
        // trimming.
        if (String.IsNullOrEmpty(ts))
            ts = ReadBehaviours().BlankTransferSyntax;
        ts = ts.Trim();
        TransferSyntax = ts;
        // The four flags are used by the readers and writers as, in order: swap bytes (big endian),
        // VR on the wire (explicit), encapsulated pixel data, deflated.
        IsExplicitVr = DicomMediaUtilities.IsBigEndianSyntax(ts);
        IsEncapsulated = DicomMediaUtilities.IsExplicitSyntax(ts);
        IsImplicitVr = DicomMediaUtilities.IsEncapsulated(ts);
        IsBigEndian = DicomMediaUtilities.IsDeflatedSyntax(ts);
    }

    internal void MarkAsFinished()
    {
        IsFinished = true;
    }

    internal virtual bool CanSeekBot()
    {
        return false;
    }

    /// <summary>
    /// Copies length bytes from this stream to target in block-size pieces through one reused
    /// buffer; for 100000 bytes with a 65536-byte block, the pieces are 65536 then 34464. Reads use
    /// requireAll false, and each piece is written with Pending so it reaches the target's output.
    /// </summary>
    internal void CopyValueTo(DicomStreamBase target, uint length)
    {
        byte[] buffer = DicomMediaUtilities.CreateByteArray((long)GetBlockSize());
        while (length > 0u)
        {
            uint chunk = Math.Min(length, GetBlockSize());
            int offset = 0;
            TransferBytes(buffer, ref offset, chunk, WorkflowState.Idle, false, 0u);
            offset = 0;
            target.WriteBytes(buffer, ref offset, chunk, WorkflowState.Idle, ProcessPhase.Pending, 0u);
            length -= chunk;
        }
    }

    /// <summary>
    /// Checks run in priority order: an explicit OmitBOT option, then a syntax matched by
    /// IsReservedName, then the seekable or non-seekable setting chosen by CanSeekBot.
    /// </summary>
    internal BasicOffsetTableHandling GetOffsetTableMode()
    {
        if (WriteOptions().OmitBOT)
            return BasicOffsetTableHandling.Omit;
        if (DicomMediaUtilities.IsReservedName(TransferSyntax))
            return BasicOffsetTableHandling.Omit;
        if (CanSeekBot())
            return WriteOptions().SeekableBotHandling;
        return WriteOptions().NonSeekableBotHandling;
    }

    /// <summary>
    /// Reverses bytes within each itemLength-sized group, turning AA BB CC DD with itemLength 2
    /// into BB AA DD CC. Length must be a multiple of itemLength and itemLength nonzero; the
    /// callers here only reach it with itemLength above 1.
    /// </summary>
    internal static void convertEndianness(byte[] buffer, uint length, uint itemLength)
    {
        for (int i = 0; i < length; i += (int)itemLength)
            Array.Reverse(buffer, i, (int)itemLength);
    }

    /// <summary>
    /// Returns a new array of exactly length bytes, reading with requireAll so a short stream fails
    /// instead of returning partial data. A zero length skips the read entirely.
    /// </summary>
    private byte[] readBytes(uint length, WorkflowState state)
    {
        int pos = 0;
        byte[] target = DicomMediaUtilities.CreateByteArray((long)length);
        if (target.Length != 0)
            TransferBytes(target, ref pos, length, state, true, 0u);
        return target;
    }

    /// <summary>
    /// Copies length bytes from the state's read segment into target at offset, a byte offset,
    /// advancing Position and calling ProcessBlock whenever the segment runs dry. With requireAll
    /// false it returns how many bytes were copied once no more arrive or a DicomException occurs.
    /// With requireAll true it delivers everything, pads a single missing final byte with zero, or
    /// ends with error 58 or a rethrown exception.
    /// </summary>
    internal uint TransferBytes(Array target, ref int offset, uint length, WorkflowState state, bool requireAll, uint itemLength)
    {
        uint requested = length;
        WorkflowState source = state;
        // Stopping shares the Running segment; when the previous call was also Stopping, one byte
        // is rewound so this call reads it again.
        if (source == WorkflowState.Stopping)
        {
            source = WorkflowState.Running;
            if (CurrentContext == WorkflowState.Stopping)
                RewindSegment(source);
        }

        while (length > 0u)
        {
            uint available = Buffers.GetRemaining(source);
            uint chunk = Math.Min(length, available);
            if (chunk > 0u)
            {
                Buffers.CopyOut(target, offset, chunk, source, itemLength);
                length -= chunk;
                Position += chunk;
                offset += (int)chunk;
            }
            if (length <= 0u)
                break;
            try
            {
                ProcessBlock(source, GetBlockSize());
                if (Buffers.GetRemaining(source) == 0u)
                {
                    if (!requireAll)
                        return requested - length;
                    // Exactly one byte short: a zero byte is appended to the segment, extending
                    // its valid length by one, so the next loop pass consumes it and the read
                    // completes.
                    if (length == 1u)
                    {
                        Buffers.WriteByte(state, (byte)0);
                    }
                    else
                    {
                        // More than one byte missing counts as end of stream: IsStreamOpen is
                        // cleared and, unless silent end of file is configured, error 58 is
                        // raised. In the silent case the method returns 0, not the count already
                        // copied.
                        IsStreamOpen = false;
                        if (!ReadBehaviours().SilentEndOfFileReached)
                            throw new DicomException(this, 58);
                        return 0u;
                    }
                }
            }
            catch (DicomException exception)
            {
                if (requireAll)
                {
                    // Error 406 triggers WritePadding(0, 0) before the exception continues
                    // outward.
                    if (exception.Code == 406)
                        WritePadding(0, 0);
                    throw;
                }
                return requested - length;
            }
        }

        // A Stopping read entered from a different context whose first delivered byte is 7 records
        // the context and calls Reset; CurrentContext is then set to the caller's state in every
        // case.
        if (state == WorkflowState.Stopping && CurrentContext != WorkflowState.Stopping && Convert.ToByte(target.GetValue(0)) == 7)
        {
            CurrentContext = state;
            Reset();
        }
        CurrentContext = state;
        return requested;
    }

    /// <summary>
    /// Any phase other than Pending only adds length to ByteCount, which lets a Finished pass
    /// measure encoded size without touching the buffer. Pending copies into the Payload at the
    /// state's write offset, calling CloseSegment each time the remaining room is used up.
    /// </summary>
    internal void WriteBytes(Array source, ref int offset, uint length, WorkflowState state, ProcessPhase phase, uint itemLength)
    {
        if (phase != ProcessPhase.Pending)
        {
            ByteCount += length;
            return;
        }
        WorkflowState target = state;
        // Stopping writes go to the Running slot, and a second Stopping write in a row is dropped
        // entirely, without counting its bytes.
        if (target == WorkflowState.Stopping)
        {
            if (CurrentContext == WorkflowState.Stopping)
                return;
            target = WorkflowState.Running;
        }
        while (length > 0u)
        {
            uint available = Buffers.GetRemainingWrite(target);
            uint chunk = Math.Min(length, available);
            if (chunk > 0u)
            {
                ByteCount += chunk;
                Buffers.CopyIn(source, offset, chunk, target, itemLength);
                length -= chunk;
                offset += (int)chunk;
            }
            if (length > 0u)
                CloseSegment(target);
        }
        CurrentContext = state;
    }

    /// <summary>
    /// Pulls up to length bytes from stream in block-size pieces through a pooled array and writes
    /// each piece through WriteBytes. It stops early when the stream returns 0 but still returns
    /// the requested length.
    /// </summary>
    internal uint ReadFromStream(ProcessPhase phase, Stream stream, uint length, WorkflowState state)
    {
        uint total = length;
        byte[] buffer = DicomMediaUtilities.RentByteArray(GetBlockSize());
        while (length > 0u)
        {
            uint toRead = Math.Min(length, (uint)buffer.Length);
            uint read = (uint)stream.Read(buffer, 0, (int)toRead);
            if (read == 0u)
                break;
            int offset = 0;
            WriteBytes(buffer, ref offset, read, state, phase, 0u);
            length -= read;
        }
        DicomMediaUtilities.ReturnArray<byte>(buffer);
        return total;
    }

    /// <summary>
    /// Transfers count bytes through the 16-byte padBuffer: writing sends count zero bytes, and
    /// reading fills padBuffer and discards the result. A count above 16 does not fit padBuffer.
    /// </summary>
    internal uint WriteUInt16Value(ProcessPhase phase, ushort count, WorkflowState state)
    {
        if (phase == ProcessPhase.Pending)
            Array.Clear(padBuffer, 0, (int)count);
        int offset = 0;
        TransferValue(phase, padBuffer, ref offset, (uint)count, state, 0u);
        return count;
    }

    /// <summary>
    /// Wraps value in a one-element array so TransferValue can copy it as raw bytes; the size comes
    /// from Marshal.SizeOf, for example 4 for uint. Write phases copy value in first, only Unset
    /// copies the result back, and the returned count is whatever TransferValue reports.
    /// </summary>
    internal uint ReadStructValue<T>(ProcessPhase phase, ref T value, WorkflowState state, uint itemLength)
    {
        T[] values = DicomMediaUtilities.CreateArray<T>(1L);
        uint size = (uint)Marshal.SizeOf(typeof(T));
        int offset = 0;
        if (phase == ProcessPhase.Pending || phase == ProcessPhase.Finished)
            values[0] = value;
        size = TransferValue(phase, values, ref offset, size, state, itemLength);
        if (phase == ProcessPhase.Unset)
            value = values.First();
        return size;
    }

    /// <summary>
    /// Pending and Finished go to WriteBytes and return length unchanged; Unset reads with
    /// requireAll and returns the count TransferBytes reports. Any other phase moves nothing but
    /// still returns length.
    /// </summary>
    internal uint TransferValue(ProcessPhase phase, Array data, ref int offset, uint length, WorkflowState state, uint itemLength)
    {
        switch (phase)
        {
            case ProcessPhase.Pending:
            case ProcessPhase.Finished:
                WriteBytes(data, ref offset, length, state, phase, itemLength);
                break;
            case ProcessPhase.Unset:
                length = TransferBytes(data, ref offset, length, state, true, itemLength);
                break;
        }
        return length;
    }

    /// <summary>
    /// Returns 1 for every phase, even one that neither reads nor writes.
    /// </summary>
    internal uint ReadByteValue(ProcessPhase phase, ref byte value, WorkflowState state)
    {
        if (phase == ProcessPhase.Unset)
        {
            value = readBytes(1u, state)[0];
        }
        else if (phase == ProcessPhase.Pending || phase == ProcessPhase.Finished)
        {
            int offset = 0;
            byte[] buffer = DicomMediaUtilities.CreateByteArray(1L);
            buffer[0] = value;
            WriteBytes(buffer, ref offset, 1u, state, phase, 0u);
        }
        return 1u;
    }

    internal uint ReadStringValue(ProcessPhase phase, ref string value, uint length, byte padding, WorkflowState state)
    {
        switch (phase)
        {
            case ProcessPhase.Pending:
            case ProcessPhase.Finished:
                int offset = 0;
                // Shorter strings are padded to length with the padding byte, so "AB" with length
                // 4 and a 0x20 pad becomes 41 42 20 20. A longer string is cut off, because only
                // length bytes are written.
                byte[] encoded = encoding.GetBytes(value);
                if (encoded.Length < length)
                {
                    int used = encoded.Length;
                    Array.Resize(ref encoded, (int)length);
                    for (int i = used; i < encoded.Length; i++)
                        encoded[i] = padding;
                }
                WriteBytes(encoded, ref offset, length, state, phase, 0u);
                break;
            case ProcessPhase.Unset:
                byte[] bytes = readBytes(length, state);
                // Decoding keeps all length bytes, including any trailing padding.
                value = encoding.GetString(bytes, 0, bytes.Length);
                break;
        }
        return length;
    }

    internal uint ReadEncodedValue(ProcessPhase phase, ref DicomUid uid, uint length, WorkflowState state)
    {
        switch (phase)
        {
            case ProcessPhase.Pending:
            case ProcessPhase.Finished:
                int offset = 0;
                // Writing sends uid.GetLength() bytes from the UID's string form and ignores the
                // length argument.
                WriteBytes(encoding.GetBytes(DicomUid.ToUidString(uid)), ref offset, uid.GetLength(), state, phase, 0u);
                break;
            case ProcessPhase.Unset:
                byte[] bytes = readBytes(length, state);
                uid = DicomUid.FromString(encoding.GetString(bytes, 0, bytes.Length));
                // A parsed UID whose length differs from the byte count read is logged as a
                // warning rather than rejected, and the byte count read is returned.
                if ((int)uid.GetLength() != bytes.Length)
                    DicomLogger.LogEntry(this, phase, LogLevel.WARNING, string.Format("      Data has been truncated {0}", (object)uid));
                return (uint)bytes.Length;
        }
        return uid.GetLength();
    }

    internal uint ReadUInt16Value(ProcessPhase phase, ushort element)
    {
        return TransferItemTag(phase, ref element);
    }

    /// <summary>
    /// Transfers an item header: group 65534 (0xFFFE), the element, then a 4-byte length that is
    /// zero when written. Offsets are byte offsets, so the second tag half lands at byte 2. Only
    /// the element is copied back on read, the read length is discarded, and the total is 8 bytes
    /// when every transfer completes.
    /// </summary>
    private uint TransferItemTag(ProcessPhase phase, ref ushort element)
    {
        uint total = 0u;
        int offset = 0;
        ushort[] tag = new ushort[] { 65534, element };
        for (int i = 0; i < tag.Length; i++)
            total += TransferValue(phase, tag, ref offset, 2u, WorkflowState.Idle, 0u);
        uint[] itemLength = new uint[1];
        offset = 0;
        total += TransferValue(phase, itemLength, ref offset, 4u, WorkflowState.Idle, 4u);
        if (phase == ProcessPhase.Unset)
            element = tag[1];
        return total;
    }

    /// <summary>
    /// 57344 is 0xE000, so this transfers an (FFFE,E000) item header, with the length passed in and
    /// out through the ref parameter.
    /// </summary>
    internal uint ReadUInt32Value(ProcessPhase phase, ref uint length)
    {
        ushort element = 57344;
        return ReadTagWithLength(phase, ref element, ref length);
    }

    /// <summary>
    /// Like TransferItemTag, but the length is written and returned, and byte swapping is on only
    /// when IsExplicitVr is set: 2-byte groups for the tag halves and 4 bytes for the length.
    /// </summary>
    internal uint ReadTagWithLength(ProcessPhase phase, ref ushort element, ref uint length)
    {
        uint total = 0u;
        int offset = 0;
        ushort[] tag = new ushort[] { 65534, element };
        for (int i = 0; i < tag.Length; i++)
            total += TransferValue(phase, tag, ref offset, 2u, WorkflowState.Idle, (uint)(IsExplicitVr ? 2 : 0));
        uint[] lengths = new uint[] { length };
        offset = 0;
        total += TransferValue(phase, lengths, ref offset, 4u, WorkflowState.Idle, (uint)(IsExplicitVr ? 4 : 0));
        if (phase == ProcessPhase.Unset)
        {
            element = tag[1];
            length = lengths[0];
        }
        return total;
    }

    /// <summary>
    /// Keeps four read segments and one shared write Payload, indexed by the integer value of
    /// WorkflowState, so every state used must map to 0 through 3. For reading, StartOffsets holds
    /// a segment's count of valid bytes and ReadOffsets the next byte to hand out. For writing,
    /// WriteOffsets is the next free Payload byte and EndOffsets the limit, so all write states
    /// share one Payload.
    /// </summary>
    internal class DataChunkBuffers
    {
        protected const int SegmentCount = 4;
        protected byte[][] Segments;
        protected byte[] Payload;
        protected uint BufferLength;
        protected uint[] ReadOffsets;
        protected uint[] WriteOffsets;
        protected uint[] StartOffsets;
        protected uint[] EndOffsets;
        protected uint[] MarkOffsets;
        private readonly byte[] readScratch;
        private readonly byte[] writeScratch;

        internal DataChunkBuffers()
        {
            StartOffsets = DicomMediaUtilities.CreateUInt32Array(4L);
            EndOffsets = DicomMediaUtilities.CreateUInt32Array(4L);
            ReadOffsets = DicomMediaUtilities.CreateUInt32Array(4L);
            WriteOffsets = DicomMediaUtilities.CreateUInt32Array(4L);
            Segments = new byte[4][];
            MarkOffsets = DicomMediaUtilities.CreateUInt32Array(4L);
            for (int i = 0; i < 4; i++)
            {
                ReadOffsets[i] = 0u;
                Segments[i] = null;
                WriteOffsets[i] = 0u;
            }
            readScratch = DicomMediaUtilities.CreateByteArray((long)DicomStreamBase.GetBlockSize());
            writeScratch = DicomMediaUtilities.CreateByteArray((long)DicomStreamBase.GetBlockSize());
        }

        internal uint GetBaseOffset(WorkflowState state)
        {
            return StartOffsets[(int)state];
        }

        internal uint GetLimit(WorkflowState state)
        {
            return EndOffsets[(int)state];
        }

        internal uint GetPosition(WorkflowState state)
        {
            return ReadOffsets[(int)state];
        }

        internal uint GetEndPosition(WorkflowState state)
        {
            return WriteOffsets[(int)state];
        }

        /// <summary>
        /// Counts bytes written since the mark placed by SetEnd.
        /// </summary>
        internal uint GetAvailable(WorkflowState state)
        {
            return WriteOffsets[(int)state] - MarkOffsets[(int)state];
        }

        internal void ResetPosition(WorkflowState state)
        {
            ReadOffsets[(int)state] = StartOffsets[(int)state];
        }

        /// <summary>
        /// Allocates segment 0 and sets both offsets to length, so it starts with zero bytes
        /// remaining and the first read must refill it.
        /// </summary>
        internal void InitializeFirst(uint length)
        {
            Segments[0] = DicomMediaUtilities.CreateByteArray((long)length);
            StartOffsets[0] = length;
            ReadOffsets[0] = length;
        }

        /// <summary>
        /// Allocates the Payload and opens slot 0 for writing across its whole length.
        /// </summary>
        internal void InitializeBuffer(uint length)
        {
            BufferLength = length;
            Payload = DicomMediaUtilities.CreateByteArray((long)BufferLength);
            EndOffsets[0] = BufferLength;
            WriteOffsets[0] = 0u;
        }

        internal void AllocateSegments(uint length)
        {
            Segments[2] = DicomMediaUtilities.CreateByteArray(6L);
            Segments[3] = DicomMediaUtilities.CreateByteArray((long)length);
            Segments[1] = DicomMediaUtilities.CreateByteArray(6L);
            Segments[0] = DicomMediaUtilities.CreateByteArray((long)length);
        }

        /// <summary>
        /// Unsigned subtraction, so the read offset must never pass the valid byte count.
        /// </summary>
        internal uint GetRemaining(WorkflowState state)
        {
            return GetBaseOffset(state) - GetPosition(state);
        }

        internal uint GetRemainingWrite(WorkflowState state)
        {
            return GetLimit(state) - GetEndPosition(state);
        }

        internal void SetPosition(WorkflowState state, uint value)
        {
            ReadOffsets[(int)state] = value;
        }

        /// <summary>
        /// Moves the write offset and mark to value and the limit to BufferLength, so GetAvailable
        /// reads 0 until further writes arrive.
        /// </summary>
        internal void SetEnd(WorkflowState state, uint value)
        {
            WriteOffsets[(int)state] = value;
            MarkOffsets[(int)state] = value;
            EndOffsets[(int)state] = BufferLength;
        }

        internal void SetBase(WorkflowState state, uint value)
        {
            StartOffsets[(int)state] = value;
        }

        internal byte ReadByteAt(uint index, WorkflowState state)
        {
            return Segments[(int)state][(int)index];
        }

        /// <summary>
        /// Moves bytes from the state's read segment to target and advances the read offset. With
        /// itemLength above 1 the bytes pass through readScratch in block-size pieces, and each
        /// item is reversed on the way.
        /// </summary>
        internal void CopyOut(Array target, int offset, uint length, WorkflowState state, uint itemLength)
        {
            if (itemLength <= 1u)
            {
                Buffer.BlockCopy(Segments[(int)state], (int)ReadOffsets[(int)state], target, offset, (int)length);
                ReadOffsets[(int)state] += length;
                return;
            }
            while (length > 0u)
            {
                uint chunk = Math.Min(length, DicomStreamBase.GetBlockSize());
                Buffer.BlockCopy(Segments[(int)state], (int)ReadOffsets[(int)state], readScratch, 0, (int)chunk);
                convertEndianness(readScratch, chunk, itemLength);
                Buffer.BlockCopy(readScratch, 0, target, offset, (int)chunk);
                length -= chunk;
                offset += (int)chunk;
                ReadOffsets[(int)state] += chunk;
            }
        }

        /// <summary>
        /// Mirrors CopyOut for writes: bytes go into Payload at the state's write offset,
        /// byte-swapped per item through writeScratch when itemLength is above 1. It does not check
        /// room; WriteBytes limits length to GetRemainingWrite first.
        /// </summary>
        internal void CopyIn(Array source, int offset, uint length, WorkflowState state, uint itemLength)
        {
            if (itemLength <= 1u)
            {
                Buffer.BlockCopy(source, offset, Payload, (int)WriteOffsets[(int)state], (int)length);
                WriteOffsets[(int)state] += length;
                return;
            }
            while (length > 0u)
            {
                uint chunk = Math.Min(length, DicomStreamBase.GetBlockSize());
                Buffer.BlockCopy(source, offset, writeScratch, 0, (int)chunk);
                convertEndianness(writeScratch, chunk, itemLength);
                Buffer.BlockCopy(writeScratch, 0, Payload, (int)WriteOffsets[(int)state], (int)chunk);
                length -= chunk;
                offset += (int)chunk;
                WriteOffsets[(int)state] += chunk;
            }
        }

        /// <summary>
        /// Reads until length bytes arrive or the stream returns 0. With throwOnEnd a zero read
        /// raises error 470; otherwise the segment keeps the partial count. The valid count becomes
        /// the bytes read and the read offset restarts at 0. A socket error code 99 becomes error
        /// 471, and other socket errors pass through.
        /// </summary>
        internal void FillFromStream(Stream stream, uint length, WorkflowState state, bool throwOnEnd)
        {
            try
            {
                uint total = 0u;
                while (total < length)
                {
                    uint read = (uint)stream.Read(Segments[(int)state], (int)total, (int)(length - total));
                    if (read == 0u & throwOnEnd)
                        throw new DicomException((DicomStreamBase)null, 470);
                    total += read;
                    if (read == 0u)
                        break;
                }
                StartOffsets[(int)state] = total;
                ReadOffsets[(int)state] = 0u;
            }
            catch (SocketException exception)
            {
                if (exception.ErrorCode == 99)
                    throw new DicomException((DicomStreamBase)null, 471);
                throw;
            }
        }

        /// <summary>
        /// Locks on the stream so writers that share it cannot interleave their bytes; a zero or
        /// negative length writes nothing.
        /// </summary>
        internal void WriteBufferTo(Stream stream, int length)
        {
            lock (stream)
            {
                if (length > 0)
                    stream.Write(Payload, 0, length);
            }
        }

        internal void DecrementPosition(WorkflowState state)
        {
            ReadOffsets[(int)state]--;
        }

        /// <summary>
        /// Appends one byte after the segment's valid data and extends its valid count; the segment
        /// array must have room at that index.
        /// </summary>
        internal void WriteByte(WorkflowState state, byte value)
        {
            Segments[(int)state][(int)StartOffsets[(int)state]] = value;
            StartOffsets[(int)state]++;
        }

        internal void LogSegment(DicomStreamBase owner, LogLevel level, WorkflowState state)
        {
            DicomLogger.LogBytes(owner, ProcessPhase.Unset, level, "", Segments[(int)state], GetBaseOffset(state));
        }

        /// <summary>
        /// At the limited level a Payload starting with 4 logs 12 bytes. Otherwise the length is
        /// the big-endian 32-bit value in bytes 2 to 5 plus 6, so 00 00 00 0A gives 16.
        /// </summary>
        internal void LogHeader(DicomStreamBase owner, LogLevel level, WorkflowState state)
        {
            uint length;
            if (level == LogLevel.LIMITEDBYTESOUT && Payload[0] == 4)
                length = 12u;
            else
                length = ((uint)Payload[2] << 24) + ((uint)Payload[3] << 16) + ((uint)Payload[4] << 8) + Payload[5] + 6u;
            DicomLogger.LogBytes(owner, ProcessPhase.Pending, level, "", Payload, length);
        }

        /// <summary>
        /// Reallocates Payload only when the size changes, discarding its contents; write offsets
        /// and limits are left as they were.
        /// </summary>
        internal void EnsureBuffer(uint length)
        {
            if (BufferLength == length)
                return;
            BufferLength = length;
            Payload = DicomMediaUtilities.CreateByteArray((long)BufferLength);
        }
    }
}
