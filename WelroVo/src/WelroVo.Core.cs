/*
 * Parses and writes the marker structure of JPEG streams for codec subclasses; the entropy-coded
 * data itself is left to them. A read-side instance pulls markers from DataStream in
 * ReadNextMarker, which hands each segment to a parser that fills the shared header and table
 * fields, and uses the BitBuffer routines to decode Huffman symbols. A write-side instance emits
 * the same fields through the Write* methods, either after reading them or after
 * InitializeFromDataSet, and encodes bits with 0-byte stuffing. All output is staged in a pooled
 * buffer and reaches the BinaryWriter only through FlushOutput, which WriteEndOfImage calls last.
 */
using System;
using System.Buffers;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using WelroVo;

internal abstract partial class JpegCodecBase : IDisposable
{
    protected bool HasAdobeMarker;
    /// <summary>
    /// BitBuffer holds bits left-aligned. When reading, its top bits are the next unread ones, and
    /// FillBitBuffer keeps at least 24 valid bits there. When writing, BitCount counts the pending
    /// bits at the top and is under 8 between calls.
    /// </summary>
    protected uint BitBuffer;
    protected int BitCount;
    protected byte[] ComponentIds;
    protected byte[] HorizontalSampling;
    protected byte[] VerticalSampling;
    protected byte[] QuantTableIds;
    internal string ColorSpace;
    protected byte[] ScanComponentIds;
    protected bool IsImageComplete;
    /// <summary>
    /// Set by ReadFrameHeader and reused by WriteFrameHeader as the frame marker to emit.
    /// </summary>
    internal JpegMarker CurrentMarker;
    protected byte[] WriteSource;
    protected Stream DataStream;
    protected ushort[] WriteWords;
    protected bool HasRestartInterval;
    protected int PendingCount;
    /// <summary>
    /// Filled per scan by ReadScanHeader and written back by WriteScanHeader; ReadNextMarker
    /// compares ScanComponentCount with FrameComponentCount to decide whether the image is
    /// complete.
    /// </summary>
    internal byte ScanComponentCount;
    internal byte SpectralStart;
    internal byte SpectralEnd;
    internal byte SuccessiveHigh;
    internal byte SuccessiveLow;
    internal byte FrameComponentCount;
    protected byte[] ReadSource;
    protected ushort[] ReadWords;
    private readonly BinaryWriter writer;
    protected byte Precision;
    protected byte MaxHorizontalSampling;
    protected byte MaxVerticalSampling;
    protected bool IsProgressive;
    protected bool UsesAdobeTransform;
    protected ushort RestartInterval;
    protected byte[] DcTableIds;
    protected byte[] AcTableIds;
    private readonly WriteBehaviours writeBehaviours;
    internal ushort Height;
    internal ushort Width;
    /// <summary>
    /// Staging buffer for all output; outputCount is the number of bytes in it not yet passed to
    /// writer.
    /// </summary>
    private readonly byte[] outputBuffer;
    private int outputCount;

    /// <summary>
    /// Subclasses supply the entropy-data step that ReadNextMarker runs after each scan header, and
    /// the set of frame markers that ValidateMarker accepts.
    /// </summary>
    protected abstract void WriteEntropyData();
    protected abstract void WriteEntropyByte(byte value);
    protected abstract JpegMarker[] GetValidMarkers();

    /// <summary>
    /// Each table array has four slots, indexed by the table-id nibble; when reading, ids of 4 and
    /// above are rejected with DicomException 740.
    /// </summary>
    protected HuffmanTable[] DcTables = new HuffmanTable[4];
    /// <summary>
    /// BitShift is the bit position where FillBitBuffer places the next byte; with the reset value
    /// of 24, a refill from empty loads three bytes.
    /// </summary>
    protected int BitShift = 24;
    public StringCollection Comments = new StringCollection();
    protected HuffmanTable[] AcTables = new HuffmanTable[4];
    protected QuantizationTable[] QuantTables = new QuantizationTable[4];

    /// <summary>
    /// Read constructor: pixels go to ReadSource when they are a byte array, otherwise to
    /// ReadWords, which is null for any other array type. No writer or output buffer is created
    /// here, so the write methods need the other constructor.
    /// </summary>
    protected JpegCodecBase(Stream stream, Array pixels, ReadBehaviours behaviours)
    {
        DataStream = stream;
        byte[] bytes = pixels as byte[];
        if (bytes != null)
        {
            ReadSource = bytes;
            return;
        }
        ReadWords = pixels as ushort[];
    }

    /// <summary>
    /// Write constructor: rents a buffer of at least 65535 bytes, which Dispose returns to the
    /// pool, and wraps the target stream in the BinaryWriter that FlushOutput writes through.
    /// </summary>
    protected JpegCodecBase(Array pixels, Stream stream, WriteBehaviours behaviours)
    {
        outputBuffer = ArrayPool<byte>.Shared.Rent(65535);
        outputCount = 0;
        writer = new BinaryWriter(stream);
        byte[] bytes = pixels as byte[];
        if (bytes != null)
            WriteSource = bytes;
        else
            WriteWords = pixels as ushort[];
        writeBehaviours = behaviours;
    }

    protected virtual void ProcessRestart0()
    {
    }

    protected virtual void ProcessTemMarker()
    {
    }

    /// <summary>
    /// The stored length counts its own two bytes, so 2 is subtracted before the body is read.
    /// Bodies shorter than 6 bytes are consumed and ignored.
    /// </summary>
    protected virtual void ReadJfifSegment(JpegMarker marker)
    {
        ushort length = (ushort)(ReadUInt16() - 2);
        length = ValidateSegmentLength(DataStream, length);
        byte[] data = new byte[length];
        DataStream.Read(data, 0, length);
        if (length < 6)
            return;
        // HasRestartInterval is set only when the first four bytes match the fixed signature; any
        // other segment is read past with no effect.
        if (data[0] == 74 && data[1] == 70 && data[2] == 73 && data[3] == 70)
            HasRestartInterval = true;
    }

    /// <summary>
    /// Unless registry word TolerateFaultyJpegMarkers is at least 1, the length comes back
    /// unchanged. Otherwise the next length bytes are scanned for a 255 followed by a segment-start
    /// code, and the length is cut to that 255's index, so a short segment does not swallow the
    /// next one. For example, length 10 with a 255 at index 4 followed by 218 returns 4.
    /// </summary>
    private ushort ValidateSegmentLength(Stream stream, ushort length)
    {
        if (DicomGlobal.GetRegWord("TolerateFaultyJpegMarkers", 0) < 1)
            return length;

        ushort result = length;
        long position = stream.Position;
        byte[] data = new byte[length];
        stream.Read(data, 0, length);
        for (ushort index = 0; index < length; index++)
        {
            if (data[index] != 255)
                continue;
            byte next;
            // With a length under 2, finding a marker makes the whole segment empty, so 0 is
            // returned.
            if (length < 2)
            {
                next = (byte)stream.ReadByte();
                if (IsSegmentStartMarker(next))
                    return 0;
                continue;
            }
            // A 255 in the last byte has its partner outside the block, so the next stream byte is
            // peeked instead.
            if (index + 1 >= length)
            {
                next = (byte)stream.ReadByte();
                if (IsSegmentStartMarker(next))
                {
                    result = index;
                    break;
                }
                continue;
            }
            next = data[index + 1];
            if (IsSegmentStartMarker(next))
            {
                result = index;
                break;
            }
        }
        // The stream goes back to where it was, including any byte peeked past the block, so the
        // caller then reads the segment itself.
        stream.Position = position;
        return result;
    }

    /// <summary>
    /// These codes equal StartOfImage, ApplicationSegment1, StartOfFrameBaseline,
    /// QuantizationTable, HuffmanTable and StartOfScan in JpegMarker.
    /// </summary>
    private bool IsSegmentStartMarker(byte code)
    {
        if (code == 216 || code == 225 || code == 192 || code == 219 || code == 196)
            return true;
        return code == 218;
    }

    /// <summary>
    /// The length counts its own two bytes, and a value under 2 leaves the body unread. The body
    /// must be at least 12 bytes and begin with the fixed five-byte signature. Then a zero byte at
    /// index 11 sets UsesAdobeTransform, and HasAdobeMarker records that the segment was seen.
    /// </summary>
    protected virtual void ReadAdobeSegment()
    {
        ushort length = ReadUInt16();
        if (length < 2)
            return;
        byte[] data = new byte[length - 2];
        DataStream.Read(data, 0, length - 2);
        if (data.Length < 12)
            return;
        if (data[0] != 65 || data[1] != 100 || data[2] != 111 || data[3] != 98 || data[4] != 101)
            return;
        UsesAdobeTransform = data[11] == 0;
        HasAdobeMarker = true;
    }

    protected virtual void ProcessStartOfImage()
    {
    }

    protected virtual void ProcessReservedMarker()
    {
    }

    /// <summary>
    /// Setting IsImageComplete makes ReadNextMarker return true right after this marker.
    /// </summary>
    protected virtual void ProcessEndOfImage()
    {
        IsImageComplete = true;
    }

    /// <summary>
    /// One marker can hold several tables, so reading goes on until the position reaches the end
    /// worked out from the length, which counts its own two bytes. Each info byte carries the
    /// precision in its high nibble and the table id in its low nibble. The QuantizationTable
    /// constructor reads the entries from the stream.
    /// </summary>
    protected virtual void ReadQuantizationTables()
    {
        ushort length = ReadUInt16();
        long end = DataStream.Position + length - 2L;
        while (DataStream.Position < end)
        {
            int info = DataStream.ReadByte();
            byte precision = (byte)(info >> 4);
            byte tableId = (byte)(info & 15);
            if (tableId >= QuantTables.Length)
                throw new DicomException(740);
            QuantizationTable table = new QuantizationTable(DataStream, precision);
            QuantTables[tableId] = table;
        }
    }

    /// <summary>
    /// The segment length is read and discarded; the interval is the next big-endian word.
    /// </summary>
    protected virtual void ReadRestartInterval()
    {
        ReadUInt16();
        RestartInterval = ReadUInt16();
    }

    /// <summary>
    /// Returns false only when ValidateSegmentLength cuts the length to zero, and then nothing more
    /// is read. For each component, a byte pair gives its id and a table byte, split into
    /// DcTableIds (high nibble) and AcTableIds (low nibble).
    /// </summary>
    protected virtual bool ReadScanHeader()
    {
        ushort length = ReadUInt16();
        length = ValidateSegmentLength(DataStream, length);
        if (length == 0)
            return false;

        ScanComponentCount = (byte)DataStream.ReadByte();
        ScanComponentIds = DicomMediaUtilities.CreateByteArray((long)ScanComponentCount);
        DcTableIds = DicomMediaUtilities.CreateByteArray((long)ScanComponentCount);
        AcTableIds = DicomMediaUtilities.CreateByteArray((long)ScanComponentCount);
        for (int i = 0; i < ScanComponentCount; i++)
        {
            ScanComponentIds[i] = (byte)DataStream.ReadByte();
            byte tables = (byte)DataStream.ReadByte();
            DcTableIds[i] = (byte)(tables >> 4);
            AcTableIds[i] = (byte)(tables & 15);
        }

        SpectralStart = (byte)DataStream.ReadByte();
        SpectralEnd = (byte)DataStream.ReadByte();
        // The byte is split into nibbles, so 0x21 gives SuccessiveHigh 2 and SuccessiveLow 1.
        byte approximation = (byte)DataStream.ReadByte();
        SuccessiveHigh = (byte)(approximation >> 4);
        SuccessiveLow = (byte)(approximation & 15);
        // Entropy-coded data starts right after the header, so the bit buffer is reloaded from
        // here; bits left over from earlier would throw decoding out of alignment.
        ResetBitBuffer();
        return true;
    }

    /// <summary>
    /// The check against GetValidMarkers is skipped when registry word SkipSOFMarkerCheck is
    /// non-zero. The segment length is read but not used. After it comes precision, height, width
    /// and component count, then three bytes per component.
    /// </summary>
    protected virtual void ReadFrameHeader(JpegMarker marker)
    {
        if (DicomGlobal.GetRegWord("SkipSOFMarkerCheck", 0) == 0)
            ValidateMarker(marker);

        CurrentMarker = marker;
        ReadUInt16();
        Precision = (byte)DataStream.ReadByte();
        Height = ReadUInt16();
        Width = ReadUInt16();
        FrameComponentCount = (byte)DataStream.ReadByte();
        ComponentIds = DicomMediaUtilities.CreateByteArray((long)FrameComponentCount);
        HorizontalSampling = DicomMediaUtilities.CreateByteArray((long)FrameComponentCount);
        VerticalSampling = DicomMediaUtilities.CreateByteArray((long)FrameComponentCount);
        QuantTableIds = DicomMediaUtilities.CreateByteArray((long)FrameComponentCount);
        MaxHorizontalSampling = 0;
        MaxVerticalSampling = 0;
        for (int i = 0; i < FrameComponentCount; i++)
        {
            ComponentIds[i] = (byte)DataStream.ReadByte();
            // The sampling byte holds the horizontal factor in its high nibble and the vertical
            // factor in its low nibble, so 0x21 is 2 by 1. The largest factors over all components
            // are kept in MaxHorizontalSampling and MaxVerticalSampling.
            byte sampling = (byte)DataStream.ReadByte();
            HorizontalSampling[i] = (byte)(sampling >> 4);
            VerticalSampling[i] = (byte)(sampling & 15);
            QuantTableIds[i] = (byte)DataStream.ReadByte();
            MaxHorizontalSampling = Math.Max(MaxHorizontalSampling, HorizontalSampling[i]);
            MaxVerticalSampling = Math.Max(MaxVerticalSampling, VerticalSampling[i]);
        }

        // ColorSpace is set only for three components; for other counts, or sampling patterns not
        // listed below, it is left as it was.
        if (HorizontalSampling.Length != 3 || VerticalSampling.Length != 3)
            return;

        // All three components at 1x1 give YBR_FULL. A first component at 2x1 with the others at
        // 1x1 gives YBR_FULL_422, and a first component at 2x2 gives YBR_PARTIAL_420.
        if (HorizontalSampling[0] == 1 && HorizontalSampling[1] == 1 && HorizontalSampling[2] == 1
            && VerticalSampling[0] == 1 && VerticalSampling[1] == 1 && VerticalSampling[2] == 1)
        {
            ColorSpace = "YBR_FULL";
            return;
        }

        if (HorizontalSampling[0] == 2 && HorizontalSampling[1] == 1 && HorizontalSampling[2] == 1
            && VerticalSampling[0] == 1 && VerticalSampling[1] == 1 && VerticalSampling[2] == 1)
        {
            ColorSpace = "YBR_FULL_422";
            return;
        }

        if (HorizontalSampling[0] == 2 && HorizontalSampling[1] == 1 && HorizontalSampling[2] == 1
            && VerticalSampling[0] == 2 && VerticalSampling[1] == 1 && VerticalSampling[2] == 1)
        {
            ColorSpace = "YBR_PARTIAL_420";
        }
    }

    /// <summary>
    /// Throws DicomException 732, carrying the marker's code, when the subclass does not list the
    /// marker.
    /// </summary>
    protected virtual void ValidateMarker(JpegMarker marker)
    {
        if (!GetValidMarkers().Contains(marker))
            throw new DicomException(732, (long)(int)marker);
    }

    /// <summary>
    /// Comments gathered here go into the same collection that WriteComments emits, so comments
    /// that are read can be written back.
    /// </summary>
    protected virtual void ReadComment()
    {
        string comment = ReadSegmentText();
        Comments.Add(comment);
    }

    /// <summary>
    /// The 16 counts are read into positions 1 to 16 of a 17-byte array, leaving index 0 unused,
    /// and their sum is the number of symbol bytes. The size check rejects a table whose 17 header
    /// bytes plus symbols exceed the segment body. For example, a length of 31 allows 12 symbols,
    /// since 17 + 12 = 29 = 31 - 2.
    /// </summary>
    protected virtual void ReadHuffmanTables()
    {
        ushort length = ReadUInt16();
        long end = DataStream.Position + length - 2L;
        while (DataStream.Position < end)
        {
            byte info = (byte)DataStream.ReadByte();
            int tableClass = info >> 4;
            int tableId = info & 15;
            if (tableId >= DcTables.Length || tableId >= AcTables.Length)
                throw new DicomException(740);
            byte[] counts = DicomMediaUtilities.CreateByteArray(17L);
            DataStream.Read(counts, 1, 16);
            int total = 0;
            for (int i = 1; i < 17; i++)
                total += counts[i];
            if (counts.Length + total > length - 2)
                throw new DicomException(740);

            byte[] values = DicomMediaUtilities.CreateByteArray((long)total);
            DataStream.Read(values, 0, total);
            SetHuffmanTable(tableClass == 0, tableId, counts, values);
            if (tableClass != 0)
                DcTables[tableId] = HuffmanTable.Create(counts, values, true);
            else
                AcTables[tableId] = HuffmanTable.Create(counts, values, false);
        }
    }

    public void SetHuffmanTable(bool isClassZero, int tableId, byte[] counts, byte[] values)
    {
        HuffmanTable table = HuffmanTable.Create(counts, values, !isClassZero);
        if (isClassZero)
        {
            AcTables[tableId] = table;
            return;
        }
        DcTables[tableId] = table;
    }

    /// <summary>
    /// Big-endian: bytes 1 then 2 give 258.
    /// </summary>
    protected ushort ReadUInt16()
    {
        return (ushort)(DataStream.ReadByte() * 256 + DataStream.ReadByte());
    }

    /// <summary>
    /// The length counts its own two bytes; the body is decoded as ASCII.
    /// </summary>
    private string ReadSegmentText()
    {
        ushort length = (ushort)(ReadUInt16() - 2);
        byte[] data = new byte[length];
        DataStream.Read(data, 0, length);
        return Encoding.ASCII.GetString(data);
    }

    /// <summary>
    /// Finds the first frame marker in an in-memory JPEG without using a stream. Scanning starts at
    /// offset 2, past the start-of-image bytes. Each segment must begin with 255, or the scan gives
    /// up and returns null.
    /// </summary>
    public static JpegMarker? FindMarker(byte[] data)
    {
        if (data.Length < 2)
            return null;

        int offset = 2;
        JpegMarker[] frameMarkers = new JpegMarker[]
        {
            JpegMarker.StartOfFrameBaseline, JpegMarker.StartOfFrameExtended, JpegMarker.StartOfFrameProgressive,
            JpegMarker.StartOfFrameLossless, JpegMarker.StartOfFrameDifferential, JpegMarker.StartOfFrameDiffProgressive,
            JpegMarker.StartOfFrameDiffLossless, JpegMarker.ArithmeticCoding, JpegMarker.ArithmeticProgressive,
            JpegMarker.ArithmeticLossless, JpegMarker.ArithmeticDifferential, JpegMarker.ArithmeticDiffProgressive,
            JpegMarker.ArithmeticDiffLossless
        };
        do
        {
            if (data[offset] != 255)
                return null;
            JpegMarker marker = (JpegMarker)data[offset + 1];
            if (frameMarkers.Contains(marker))
                return marker;
            // Skips the segment: its big-endian length plus the two marker bytes, so an
            // application segment of length 16 at offset 2 moves the scan to 20. An offset that
            // does not move past 2 ends the scan.
            offset += (data[offset + 2] << 8) + data[offset + 3] + 2;
            if (offset <= 2)
                return null;
        }
        while (offset < data.Length - 4);
        return null;
    }

    /// <summary>
    /// Reads one byte at a time, skipping 255 fill bytes, and treats the first other byte as the
    /// marker code. End of stream throws EndOfStreamException. After each marker it returns true
    /// once IsImageComplete is set; codes with no case are passed over.
    /// </summary>
    public bool ReadNextMarker(bool stopAfterScanHeader)
    {
        while (true)
        {
            int value = DataStream.ReadByte();
            if (value == -1)
                throw new EndOfStreamException();
            byte code = (byte)value;
            if (code == 255)
                continue;

            JpegMarker marker = (JpegMarker)code;
            if (marker == JpegMarker.Temporary)
            {
                ProcessTemMarker();
            }
            else if (marker == JpegMarker.DefaultSegment)
            {
                ReadFrameHeader(marker);
            }
            else
            {
                switch (marker)
                {
                    case JpegMarker.StartOfFrameBaseline:
                    case JpegMarker.StartOfFrameExtended:
                    case JpegMarker.StartOfFrameLossless:
                    case JpegMarker.StartOfFrameDifferential:
                    case JpegMarker.StartOfFrameDiffProgressive:
                    case JpegMarker.StartOfFrameDiffLossless:
                    case JpegMarker.ArithmeticCoding:
                    case JpegMarker.ArithmeticProgressive:
                    case JpegMarker.ArithmeticLossless:
                    case JpegMarker.ArithmeticDifferential:
                    case JpegMarker.ArithmeticDiffProgressive:
                    case JpegMarker.ArithmeticDiffLossless:
                    case JpegMarker.JpgExtension7:
                        ReadFrameHeader(marker);
                        break;
                    // A progressive frame ends the loop with false before its header is read.
                    case JpegMarker.StartOfFrameProgressive:
                        return false;
                    case JpegMarker.HuffmanTable:
                        ReadHuffmanTables();
                        break;
                    case JpegMarker.JpegExtension:
                        ProcessJpgExtension();
                        break;
                    case JpegMarker.ArithmeticConditioning:
                        ProcessArithmeticTables();
                        break;
                    case JpegMarker.Restart0:
                        ProcessRestart0();
                        break;
                    case JpegMarker.Restart1:
                        ProcessRestart1();
                        break;
                    case JpegMarker.Restart2:
                        ProcessRestart2();
                        break;
                    case JpegMarker.Restart3:
                        ProcessRestart3();
                        break;
                    case JpegMarker.Restart4:
                        ProcessRestart4();
                        break;
                    case JpegMarker.Restart5:
                        ProcessRestart5();
                        break;
                    case JpegMarker.Restart6:
                        ProcessRestart6();
                        break;
                    case JpegMarker.Restart7:
                        ProcessRestart7();
                        break;
                    case JpegMarker.StartOfImage:
                        ProcessStartOfImage();
                        break;
                    case JpegMarker.EndOfImage:
                        ProcessEndOfImage();
                        break;
                    case JpegMarker.StartOfScan:
                        // With stopAfterScanHeader, control returns to the caller with the bit
                        // buffer loaded just after the scan header. Otherwise the subclass handles
                        // the entropy data, and a scan that covers every frame component completes
                        // the image. A scan with fewer components keeps the loop going for further
                        // scans.
                        if (ReadScanHeader())
                        {
                            if (stopAfterScanHeader)
                                return true;
                            WriteEntropyData();
                            if (ScanComponentCount == FrameComponentCount)
                                IsImageComplete = true;
                        }
                        break;
                    case JpegMarker.QuantizationTable:
                        ReadQuantizationTables();
                        break;
                    case JpegMarker.DefineHeight:
                        ProcessDnlMarker();
                        break;
                    case JpegMarker.RestartIntervalMarker:
                        ReadRestartInterval();
                        break;
                    case JpegMarker.HierarchicalMarker:
                        ProcessDhpMarker();
                        break;
                    case JpegMarker.ExpandReference:
                        ProcessExpandMarker();
                        break;
                    case JpegMarker.ApplicationSegment0:
                    case JpegMarker.ApplicationSegment1:
                    case JpegMarker.ApplicationSegment2:
                    case JpegMarker.ApplicationSegment3:
                    case JpegMarker.ApplicationSegment4:
                    case JpegMarker.ApplicationSegment5:
                    case JpegMarker.ApplicationSegment6:
                    case JpegMarker.ApplicationSegment7:
                    case JpegMarker.ApplicationSegment8:
                    case JpegMarker.ApplicationSegment9:
                    case JpegMarker.ApplicationSegment10:
                    case JpegMarker.ApplicationSegment11:
                    case JpegMarker.ApplicationSegment12:
                    case JpegMarker.ApplicationSegment13:
                    case JpegMarker.ApplicationSegment15:
                        ReadJfifSegment(marker);
                        break;
                    case JpegMarker.AdobeSegment:
                        ReadAdobeSegment();
                        break;
                    case JpegMarker.JpgExtension0:
                        ProcessJpg0Marker();
                        break;
                    case JpegMarker.ReservedExtension:
                        ProcessReservedMarker();
                        break;
                    case JpegMarker.JpgExtension13:
                        ProcessJpg13Marker();
                        break;
                    case JpegMarker.CommentMarker:
                        ReadComment();
                        break;
                }
            }

            if (IsImageComplete)
                return true;
        }
    }

    /// <summary>
    /// Values above 128 get 0xFF in the high byte, so 200 (0xC8) becomes 0xFFC8, which is -56 as a
    /// 16-bit value; 128 itself is left as it is.
    /// </summary>
    protected void EncodeByteSymbol(HuffmanTable table, byte symbol)
    {
        ushort value = symbol;
        if (value > 128)
            value |= 65280;
        EncodeCoefficient(table, value);
    }

    /// <summary>
    /// The category from FastLookup selects the code to write, and for category 16 only the code is
    /// written. Values over 32768, which are negative as 16-bit values, are reduced by
    /// CodeOffsets[category] before their low category bits are appended.
    /// </summary>
    protected void EncodeCoefficient(HuffmanTable table, ushort value)
    {
        byte category = HuffmanTable.FastLookup[value];
        ushort code = table.CodeByValue[category];
        byte codeLength = table.LengthByValue[category];
        WriteBitsWithStuffing(code, codeLength);
        if (category == 16)
            return;
        if (value > 32768)
            value -= HuffmanTable.CodeOffsets[category];
        WriteBits(value, category);
    }

    /// <summary>
    /// Run and category share one symbol, with the run in the high nibble, so run 2 with category 3
    /// gives 0x23 (35).
    /// </summary>
    protected void EncodeRunCategory(HuffmanTable table, ushort value, byte run)
    {
        byte category = HuffmanTable.FastLookup[value];
        byte symbol = (byte)(category + (run << 4));
        ushort code = table.CodeByValue[symbol];
        byte codeLength = table.LengthByValue[symbol];
        WriteBitsWithStuffing(code, codeLength);
        if (value > 32768)
            value -= HuffmanTable.CodeOffsets[category];
        WriteBitsWithStuffing(value, category);
    }

    /// <summary>
    /// The top 16 bits of BitBuffer index the table. An entry of at most 16 bits is consumed whole
    /// and its LongCodeMap value returned; longer entries carry appended bits and go to
    /// DecodeExtendedCode.
    /// </summary>
    protected ushort DecodeHuffmanCode(HuffmanTable table)
    {
        uint index = BitBuffer >> 16;
        byte totalBits = table.TotalBits[index];
        if (totalBits <= 16)
        {
            FillBitBuffer(totalBits);
            return table.LongCodeMap[index];
        }
        return DecodeExtendedCode(table, (ushort)index, totalBits);
    }

    /// <summary>
    /// Does the same lookup as DecodeHuffmanCode but without the long-entry path, always consuming
    /// the entry's TotalBits.
    /// </summary>
    protected ushort PeekHuffmanCode(HuffmanTable table)
    {
        uint index = BitBuffer >> 16;
        FillBitBuffer(table.TotalBits[index]);
        return table.LongCodeMap[index];
    }

    /// <summary>
    /// When the code and its extra bits fit in 24 bits, all of them are already in the buffer. The
    /// value is the low extraBits of the first totalBits bits; totalBits 20 and extraBits 6 take
    /// bits 14 to 19 counted from the top. Values below BaseLimits[extraBits] are offset by
    /// CodeOffsets.
    /// </summary>
    private ushort DecodeExtendedCode(HuffmanTable table, ushort index, byte totalBits)
    {
        byte extraBits = table.DecodedValues[index];
        if (totalBits <= 24)
        {
            ushort value = (ushort)((BitBuffer >> (32 - totalBits)) & HuffmanTable.CodeMasks[extraBits]);
            if (value < HuffmanTable.BaseLimits[extraBits])
                value += HuffmanTable.CodeOffsets[extraBits];
            FillBitBuffer(totalBits);
            return value;
        }

        // Past 24 bits the buffer may not hold everything, so the code part is consumed first to
        // force a refill. Then the next extraBits + 1 bits are read, masked to extraBits, and
        // consumed. With totalBits 27 and extraBits 10, 16 bits go first, then 11.
        int codeBits = totalBits - extraBits - 1;
        FillBitBuffer(codeBits);
        ushort result = (ushort)((BitBuffer >> (32 - extraBits - 1)) & HuffmanTable.CodeMasks[extraBits]);
        if (result < HuffmanTable.BaseLimits[extraBits])
            result += HuffmanTable.CodeOffsets[extraBits];
        FillBitBuffer(extraBits + 1);
        return result;
    }

    /// <summary>
    /// The symbol's high nibble is the run, and its low nibble is the number of extra bits after
    /// the code. Symbol 0x23 with a 5-bit code gives run 2, reads the 3 bits after the code as
    /// (BitBuffer &gt;&gt; 24) masked, and consumes 8 bits.
    /// </summary>
    protected short DecodeRunLength(HuffmanTable table, out byte run)
    {
        ushort index = (ushort)(BitBuffer >> 16);
        byte codeLength = table.CodeLengths[index];
        byte symbol = table.DecodedValues[index];
        run = (byte)(symbol >> 4);
        byte extraBits = (byte)(symbol & 15);
        ushort value = (ushort)((BitBuffer >> (32 - codeLength - extraBits)) & HuffmanTable.CodeMaxes[extraBits]);
        if (value < HuffmanTable.BaseLimits[extraBits])
            value += HuffmanTable.CodeOffsets[extraBits];
        FillBitBuffer(codeLength + extraBits);
        return (short)value;
    }

    /// <summary>
    /// New bits go just below the BitCount bits already pending: with 5 pending and a 6-bit value
    /// the shift is 21, 11 bits are pending, one byte is emitted and 3 remain. Each emitted 255 is
    /// followed by a 0 byte so it is not read as a marker; FillBitBuffer drops that 0 on reading.
    /// </summary>
    protected void WriteBits(ushort value, byte length)
    {
        BitBuffer |= ((uint)value & (uint)HuffmanTable.CodeMasks[length]) << (32 - BitCount - length);
        BitCount += length;
        while (BitCount >= 8)
        {
            byte current = (byte)(BitBuffer >> 24);
            WriteRawByte(current);
            if (current == 255)
                WriteRawByte(0);
            BitBuffer <<= 8;
            BitCount -= 8;
        }
    }

    /// <summary>
    /// Works like WriteBits but masks the value with CodeMaxes instead of CodeMasks.
    /// </summary>
    protected void WriteBitsWithStuffing(ushort value, byte length)
    {
        BitBuffer |= ((uint)value & (uint)HuffmanTable.CodeMaxes[length]) << (32 - BitCount - length);
        BitCount += length;
        while (BitCount >= 8)
        {
            byte current = (byte)(BitBuffer >> 24);
            WriteRawByte(current);
            if (current == 255)
                WriteRawByte(0);
            BitBuffer <<= 8;
            BitCount -= 8;
        }
    }

    /// <summary>
    /// Fills out the last partial byte with 8 - BitCount bits of padding, so 3 pending bits take 5
    /// padding bits. Nothing is written when the bits already end on a byte boundary.
    /// </summary>
    protected void FlushBits(ushort padding)
    {
        if (BitCount > 0)
        {
            byte length = (byte)(8 - BitCount);
            WriteBitsWithStuffing(padding, length);
        }
    }

    /// <summary>
    /// Shifts out the consumed bits, then loads whole bytes at BitShift until it reaches zero or
    /// below, so at least 24 valid bits stay at the top. A 255 followed by a nonzero byte is a
    /// marker: both bytes are stepped back over and zero bits are fed in instead, leaving the
    /// stream at the marker. A 255 followed by 0 consumes the 0 and keeps 255.
    /// </summary>
    internal virtual void FillBitBuffer(int bits)
    {
        BitBuffer <<= bits;
        BitShift += bits;
        while (BitShift > 0)
        {
            int value = DataStream.ReadByte();
            if (value == 255 && DataStream.ReadByte() != 0)
            {
                DataStream.Position -= 2L;
                value = 0;
            }
            BitBuffer += (uint)(value << BitShift);
            BitShift -= 8;
        }
    }

    /// <summary>
    /// Steps over the two bytes of the marker that FillBitBuffer left unread, then reloads the bit
    /// buffer for the next interval.
    /// </summary>
    protected void SkipRestartInterval(int index)
    {
        DataStream.ReadByte();
        DataStream.ReadByte();
        ResetBitBuffer();
    }

    /// <summary>
    /// Clears the buffer and loads three bytes, as BitShift goes 24, 16, 8 and stops at 0.
    /// </summary>
    protected void ResetBitBuffer()
    {
        BitShift = 24;
        BitBuffer = 0u;
        FillBitBuffer(0);
    }

    /// <summary>
    /// These tally symbols formed exactly as EncodeCoefficient and EncodeRunCategory form them, so
    /// a histogram matches what encoding would write.
    /// </summary>
    protected void CountSymbol(int[] histogram, ushort value)
    {
        byte category = HuffmanTable.FastLookup[value];
        histogram[category]++;
    }

    protected void CountCoefficient(int[] histogram, ushort value, byte run)
    {
        byte symbol = (byte)(HuffmanTable.FastLookup[value] + (run << 4));
        histogram[symbol]++;
    }

    protected void WriteByteValue(byte value)
    {
        WriteRawByte(value);
    }

    protected void WriteUInt16(ushort value)
    {
        WriteRawByte((byte)(value >> 8));
        WriteRawByte((byte)(value & 255));
    }

    /// <summary>
    /// A length of 0 means a marker with no length field, as for StartOfImage and EndOfImage.
    /// Otherwise the given length is written, which callers work out to include its own two bytes.
    /// </summary>
    protected void WriteMarkerHeader(JpegMarker marker, int length)
    {
        WriteByteValue(255);
        WriteByteValue((byte)marker);
        if (length != 0)
            WriteUInt16((ushort)length);
    }

    private void WriteStartOfImage()
    {
        WriteMarkerHeader(JpegMarker.StartOfImage, 0);
    }

    /// <summary>
    /// The length field is 2 plus the comment's character count, and the body is its ASCII bytes.
    /// </summary>
    private void WriteComment(string comment)
    {
        byte[] data = Encoding.ASCII.GetBytes(comment);
        ushort length = (ushort)(2 + (ushort)comment.Length);
        WriteMarkerHeader(JpegMarker.CommentMarker, length);
        WriteBytes(data, 0, data.Length);
    }

    /// <summary>
    /// The 8 covers the length (2), precision (1), height and width (4) and component count (1);
    /// each component adds 3, so three components give 17.
    /// </summary>
    protected virtual void WriteFrameHeader()
    {
        WriteMarkerHeader(CurrentMarker, (ushort)(8 + FrameComponentCount * 3));
        WriteByteValue(Precision);
        WriteUInt16(Height);
        WriteUInt16(Width);
        WriteByteValue(FrameComponentCount);
        for (int i = 0; i < FrameComponentCount; i++)
        {
            WriteByteValue(ComponentIds[i]);
            WriteByteValue((byte)((HorizontalSampling[i] << 4) + VerticalSampling[i]));
            WriteByteValue(QuantTableIds[i]);
        }
    }

    /// <summary>
    /// Writes scan components first through last. The 6 covers the length, the count byte and the
    /// three closing bytes, and each component adds 2, so three components give 12.
    /// </summary>
    protected virtual void WriteScanHeader(byte first, byte last)
    {
        WriteMarkerHeader(JpegMarker.StartOfScan, 6 + (last - first + 1) * 2);
        WriteByteValue((byte)(last - first + 1));
        for (int i = first; i <= last; i++)
        {
            WriteByteValue(ScanComponentIds[i]);
            WriteByteValue((byte)((DcTableIds[i] << 4) + AcTableIds[i]));
        }
        WriteByteValue(SpectralStart);
        WriteByteValue(SpectralEnd);
        WriteByteValue((byte)((SuccessiveHigh << 4) + SuccessiveLow));
    }

    /// <summary>
    /// Each present table adds an info byte plus 64 entries of one byte each, or two bytes each
    /// when field a is non-zero, so one such one-byte table gives 2 + 65 = 67. Slots go out in
    /// order 0 to 3, with the slot index in the info byte's low nibble.
    /// </summary>
    protected virtual void WriteQuantTables()
    {
        ushort length = 2;
        foreach (QuantizationTable table in QuantTables)
        {
            if (table != null)
                length += (ushort)(65 + 64 * table.a);
        }

        WriteMarkerHeader(JpegMarker.QuantizationTable, length);
        for (int i = 0; i < 4; i++)
        {
            QuantizationTable table = QuantTables[i];
            if (table == null)
                continue;

            byte info = (byte)((table.a << 4) + i);
            WriteByteValue(info);
            if (table.a != 0)
            {
                // Two-byte entries are written big-endian, high byte first.
                byte[] wide = DicomMediaUtilities.CreateByteArray(128L);
                for (int j = 0; j < 64; j++)
                {
                    wide[j * 2] = (byte)(table.b[j] >> 8);
                    wide[j * 2 + 1] = (byte)(table.b[j] & 255);
                }
                WriteBytes(wide, 0, 128);
            }
            else
            {
                byte[] narrow = DicomMediaUtilities.CreateByteArray(64L);
                for (int j = 0; j < 64; j++)
                    narrow[j] = (byte)table.b[j];
                WriteBytes(narrow, 0, 64);
            }
        }
    }

    /// <summary>
    /// Each present table adds 17 bytes (an info byte plus 16 counts) and its symbols. AcTables
    /// entries go out with class nibble 0, and DcTables entries with class 1 (16 + i).
    /// </summary>
    protected virtual void WriteHuffmanTables()
    {
        int length = 2;
        for (byte i = 0; i < 4; i++)
        {
            HuffmanTable table = AcTables[i];
            if (table != null)
            {
                int count = table.TotalCodeCount();
                length += 17 + count;
            }
            table = DcTables[i];
            if (table != null)
            {
                int count = table.TotalCodeCount();
                length += 17 + count;
            }
        }

        WriteMarkerHeader(JpegMarker.HuffmanTable, length);
        for (byte i = 0; i < 4; i++)
        {
            HuffmanTable table = AcTables[i];
            if (table != null)
            {
                WriteByteValue(i);
                WriteBytes(table.CodeCounts, 1, 16);
                WriteBytes(table.Symbols, 0, table.TotalCodeCount());
            }
            table = DcTables[i];
            if (table != null)
            {
                WriteByteValue((byte)(16 + i));
                WriteBytes(table.CodeCounts, 1, 16);
                WriteBytes(table.Symbols, 0, table.TotalCodeCount());
            }
        }
    }

    /// <summary>
    /// Takes the size and plane count from the data set, and both component counts are set to the
    /// plane count. Lossless and JPEG-LS coders keep BitsStored as precision; the others round up
    /// to 8 or 12, so BitsStored 10 gives 12 and 8 gives 8.
    /// </summary>
    public void InitializeFromDataSet(DicomDataSet dataSet)
    {
        System.Drawing.Size size = dataSet.Size;
        Width = (ushort)size.Width;
        Height = (ushort)size.Height;
        ScanComponentCount = FrameComponentCount = (byte)dataSet.Planes;
        if (this is JpegLosslessDecoder || this is JpegLsCodec)
        {
            Precision = (byte)dataSet.BitsStored;
            return;
        }
        Precision = (byte)(dataSet.BitsStored > 8 ? 12 : 8);
    }

    /// <summary>
    /// StartOfImage is written first in every case, so this call has to open the output; comments
    /// follow unless OmitJpegComments is set.
    /// </summary>
    protected void WriteComments()
    {
        WriteStartOfImage();
        if (writeBehaviours.OmitJpegComments)
            return;
        foreach (string comment in Comments)
            WriteComment(comment);
    }

    /// <summary>
    /// With padToEven and an odd outputCount, a 255 fill byte goes before the marker. The final
    /// FlushOutput is what moves the remaining buffered bytes to the writer.
    /// </summary>
    protected void WriteEndOfImage(bool padToEven)
    {
        if (padToEven && (outputCount & 1) == 1)
            WriteByteValue(255);
        WriteMarkerHeader(JpegMarker.EndOfImage, 0);
        FlushOutput();
    }

    /// <summary>
    /// Flushes once the buffer would reach 65535 bytes, which keeps writes within the rented size.
    /// </summary>
    protected void WriteRawByte(byte value)
    {
        if (outputCount + 1 >= 65535)
            FlushOutput();
        outputBuffer[outputCount++] = value;
    }

    /// <summary>
    /// Drops offset bytes and keeps at most count of the rest; offset 1 with count 16 on the
    /// 17-byte counts array gives indexes 1 to 16.
    /// </summary>
    private void WriteBytes(byte[] data, int offset, int count)
    {
        if (offset > 0)
            data = data.Skip(offset).ToArray();
        WriteByteArray(data.Length > count ? data.Take(count).ToArray() : data);
    }

    /// <summary>
    /// Copies in chunks of up to 65535 bytes, flushing first whenever a chunk would fill the
    /// buffer.
    /// </summary>
    private void WriteByteArray(byte[] data)
    {
        int chunk = Math.Min(data.Length, 65535);
        int offset = 0;
        int remaining = data.Length;
        while (remaining > 0)
        {
            if (outputCount + chunk >= 65535)
                FlushOutput();
            Array.Copy(data, offset, outputBuffer, outputCount, chunk);
            outputCount += chunk;
            offset += chunk;
            remaining -= chunk;
        }
    }

    /// <summary>
    /// Passes the buffered bytes to the writer and empties the buffer; it is called when the buffer
    /// is full and at end of image.
    /// </summary>
    private void FlushOutput()
    {
        if (outputCount > 0)
            writer.Write(outputBuffer, 0, outputCount);
        outputCount = 0;
    }

    /// <summary>
    /// Returns the pooled buffer, then disposes DataStream and the BinaryWriter, which also closes
    /// the stream it wraps. Bytes still in the buffer are not written here.
    /// </summary>
    public void Dispose()
    {
        if (outputBuffer != null && outputBuffer.Any())
            ArrayPool<byte>.Shared.Return(outputBuffer, false);
        Stream stream = DataStream;
        if (stream != null)
            stream.Dispose();
        writer?.Dispose();
    }

    private delegate byte ByteSource();

    /// <summary>
    /// Each value is the byte that follows 255 in a marker. EndOfImage and EndOfFrame share 217, so
    /// both names match the same code.
    /// </summary>
    internal enum JpegMarker
    {
        DefaultSegment = 79,
        ExtensionSegment = 144,
        PaddingSegment = 147,
        EndOfImage = 217,
        ExpansionSegment = 81,
        HierarchicalSegment = 82,
        FrameSegment = 83,
        QuantizationSegment = 94,
        TableSegment = 92,
        ScanSegment = 93,
        BinarySegment = 95,
        SpectralSegment = 85,
        ConfigSegment = 87,
        MetaSegment = 88,
        ProfileSegment = 96,
        SampleSegment = 97,
        TrailerSegment = 145,
        HeaderSegment = 146,
        MarkerSegment = 100,
        StartOfFrameBaseline = 192,
        StartOfFrameExtended = 193,
        StartOfFrameProgressive = 194,
        StartOfFrameLossless = 195,
        StartOfFrameDifferential = 197,
        StartOfFrameDiffProgressive = 198,
        StartOfFrameDiffLossless = 199,
        JpegExtension = 200,
        ArithmeticCoding = 201,
        ArithmeticProgressive = 202,
        ArithmeticLossless = 203,
        ArithmeticDifferential = 205,
        ArithmeticDiffProgressive = 206,
        ArithmeticDiffLossless = 207,
        HuffmanTable = 196,
        ArithmeticConditioning = 204,
        Restart0 = 208,
        Restart1 = 209,
        Restart2 = 210,
        Restart3 = 211,
        Restart4 = 212,
        Restart5 = 213,
        Restart6 = 214,
        Restart7 = 215,
        StartOfImage = 216,
        EndOfFrame = 217,
        StartOfScan = 218,
        QuantizationTable = 219,
        DefineHeight = 220,
        RestartIntervalMarker = 221,
        HierarchicalMarker = 222,
        ExpandReference = 223,
        ApplicationSegment0 = 224,
        ApplicationSegment1 = 225,
        ApplicationSegment2 = 226,
        ApplicationSegment3 = 227,
        ApplicationSegment4 = 228,
        ApplicationSegment5 = 229,
        ApplicationSegment6 = 230,
        ApplicationSegment7 = 231,
        ApplicationSegment8 = 232,
        ApplicationSegment9 = 233,
        ApplicationSegment10 = 234,
        ApplicationSegment11 = 235,
        ApplicationSegment12 = 236,
        ApplicationSegment13 = 237,
        AdobeSegment = 238,
        ApplicationSegment15 = 239,
        JpgExtension0 = 240,
        JpgExtension13 = 253,
        CommentMarker = 254,
        JpgExtension7 = 247,
        ReservedExtension = 248,
        Temporary = 1,
        Extra = 256,
    }
}
