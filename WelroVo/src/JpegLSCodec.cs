/*
 * Encodes and decodes JPEG-LS scans using context modelling, run mode and limited-length Golomb
 * codes. To encode, EncodeImage fills the component tables, writes the headers and then writes one
 * scan per component. EncodeInterleaved predicts each sample and maps its error, then emits code
 * words through EncodeRunLength, EncodeMappedError and AppendBits, which stuffs a zero bit after
 * each 0xFF byte. To decode, ProcessReservedMarker reads the preset parameters, and
 * WriteEntropyData chooses DecodeWithMode, DecodeInterleaved or DecodePlanar from the interleave
 * value in SpectralEnd. Each decoder pulls bits through DecodeGolomb, ReadBits and FillBitBuffer2.
 * Every encode or decode call recomputes near, range, qbpp and limit and starts new context
 * models, so these shared fields only describe the scan in progress.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.Codecs;

/// <summary>
/// JPEG-LS (ITU-T T.87) codec for lossless and near-lossless images.
/// </summary>
internal class JpegLsCodec : JpegCodecBase
{
    /// <summary>
    /// ContextModel.Update keeps Bias inside this range, and Bias starts at zero.
    /// </summary>
    private const int MinBias = -128;
    private const int MaxBias = 127;

    #region Context model parameters

    // Run length order table J
    static readonly int[] RunOrder =
        {
            0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3,
            4, 4, 5, 5, 6, 6, 7, 7, 8, 9, 10, 11, 12, 13, 14, 15
        };
    #endregion

    #region Golomb coding variables and tables

    static readonly int InvalidEntry = 99;

    // Table to determine the number of leading zero bits of a codeword.
    static readonly int[] LeadingZeroTable =
        {
             32,  31,  InvalidEntry,  16,  InvalidEntry,  30,   3,  InvalidEntry,
             15,  InvalidEntry,  InvalidEntry,  InvalidEntry,  29,  10,   2,  InvalidEntry,
             InvalidEntry,  InvalidEntry,  12,  14,  21,  InvalidEntry,  19,  InvalidEntry,
             InvalidEntry,  28,  InvalidEntry,  25,  InvalidEntry,   9,   1,  InvalidEntry,
             17,  InvalidEntry,   4,  InvalidEntry,  InvalidEntry,  InvalidEntry,  11,  InvalidEntry,
             13,  22,  20,  InvalidEntry,  26,  InvalidEntry,  InvalidEntry,  18,
              5,  InvalidEntry,  InvalidEntry,  23,  InvalidEntry,  27,  InvalidEntry,   6,
             InvalidEntry,  24,   7,  InvalidEntry,   8,  InvalidEntry,   0,  InvalidEntry
        };
    #endregion

    #region Private fields

    /// <summary>
    /// FillBitBuffer2 sets this after it reads an 0xFF data byte. The following byte then supplies
    /// only its low seven bits, because its top bit is a stuffed zero.
    /// </summary>
    bool skipStuffedBit;
    /// <summary>
    /// Largest sample value. Zero means not yet known: ProcessReservedMarker may set it, and
    /// otherwise each encode or decode call derives it from Precision. For example, 12 bits gives
    /// 4095.
    /// </summary>
    int maxValue;
    /// <summary>
    /// Number of distinct quantized error values, (maxValue + 2 * near) / nearStep + 1. Modulo
    /// reduction keeps every error inside this range.
    /// </summary>
    int range;
    /// <summary>
    /// Longest allowed Golomb code, 2 * (bitsPerPixel + max(8, bitsPerPixel)). For 8-bit samples
    /// this is 32.
    /// </summary>
    int limit;
    /// <summary>
    /// Largest allowed absolute difference per sample; zero means lossless. Each encode and decode
    /// call reloads it from SpectralStart.
    /// </summary>
    byte near;
    /// <summary>
    /// 2 * near + 1, the step that prediction errors are quantized to. It is 1 when lossless.
    /// </summary>
    int nearStep;
    /// <summary>
    /// Bit count of an escaped value, floor(log2(range - 1)) + 1. This is 8 for lossless 8-bit
    /// data, where range is 256.
    /// </summary>
    int qbpp;
    /// <summary>
    /// max(2, floor(log2(maxValue + 1))), used only to derive limit.
    /// </summary>
    int bitsPerPixel;
    /// <summary>
    /// Prefix length at which DecodeGolomb treats a regular-mode code as an escape, limit - qbpp -
    /// 1. Only the decoders set it.
    /// </summary>
    int limitThreshold;
    /// <summary>
    /// Index into RunOrder for the current run. It rises after each full run segment and falls
    /// after each interrupted run, and it never exceeds 31.
    /// </summary>
    int runIndex;
    /// <summary>
    /// Gradient quantization thresholds. Zero means InitializeThresholds picks a default once
    /// maxValue and near are known.
    /// </summary>
    ushort threshold1;
    ushort threshold2;
    ushort threshold3;
    /// <summary>
    /// Count at which context statistics are halved. A preset segment may override it, and a value
    /// of zero falls back to 64.
    /// </summary>
    int resetInterval = 64;
    /// <summary>
    /// One-byte buffer that FillBitBuffer2 reuses for every stream read.
    /// </summary>
    readonly byte[] readBuffer = new byte[1];
    #endregion

    #region Private classes

    /// <summary>
    /// Adaptive statistics for one coding context. Regular mode uses Update and ComputeK, and
    /// RunContext adds the update used after run interruptions.
    /// </summary>
    private class ContextModel
    {
        /// <summary>
        /// Number of occurrences of the context.
        /// </summary>
        public int Count;

        /// <summary>
        /// Accumulated prediction error magnitudes.
        /// </summary>
        public int AccumulatedMagnitude;

        /// <summary>
        /// Accumulated prediction errors.
        /// </summary>
        public int AccumulatedError;

        /// <summary>
        /// Prediction correction value.
        /// </summary>
        public int Bias;

        /// <summary>
        /// Count starts at 1, which lets ComputeK's loop end; with Count at zero, Count &lt;&lt; k
        /// would stay zero. AccumulatedError and Bias start at zero.
        /// </summary>
        public ContextModel(int initialMagnitude)
        {
            this.AccumulatedMagnitude = initialMagnitude;
            this.Count = 1;
        }

        /// <summary>
        /// Updates the context variables after a regular mode sample.
        /// </summary>
        internal void Update(int error, int nearStep, int resetInterval)
        {
            // error is the quantized error. Multiplying by nearStep puts the signed sum in sample
            // units, while the magnitude sum keeps quantized units.
            this.AccumulatedError += error * nearStep;
            this.AccumulatedMagnitude += Math.Abs(error);

            // Once Count reaches resetInterval, every statistic is halved, which keeps the sums
            // bounded. With resetInterval 64, Count drops to 32 and the increment that follows
            // makes it 33.
            if (this.Count == resetInterval)
            {
                this.AccumulatedMagnitude >>= 1;

                // Halves a negative sum with rounding toward minus infinity: -5 becomes -((1 + 5)
                // >> 1) = -3, and -4 becomes -2.
                if (this.AccumulatedError < 0)
                    this.AccumulatedError = -((1 - this.AccumulatedError) >> 1);
                else
                    this.AccumulatedError >>= 1;

                this.Count >>= 1;
            }

            this.Count++;

            // Keeps AccumulatedError in (-Count, 0] by moving one Count into Bias per call.
            // Example: Count 3 and AccumulatedError -4 give -1, and Bias drops by one. Had the
            // result still been at or below -3, it would have been set to -2.
            if (this.AccumulatedError <= -this.Count)
            {
                this.AccumulatedError += this.Count;
                if (this.Bias > MinBias)
                    this.Bias--;
                if (this.AccumulatedError <= -this.Count)
                    this.AccumulatedError = -this.Count + 1;
            }
            else if (this.AccumulatedError > 0)
            {
                // A positive sum is pulled down the same way, Bias rises by one, and anything
                // still above zero is cut to zero.
                this.AccumulatedError -= this.Count;
                if (this.Bias < MaxBias)
                    this.Bias++;
                if (this.AccumulatedError > 0)
                    this.AccumulatedError = 0;
            }
        }

        /// <summary>
        /// Computes the Golomb coding parameter k.
        /// </summary>
        public int ComputeK()
        {
            // Returns the smallest k with Count << k >= AccumulatedMagnitude. Example: with Count
            // 4 and AccumulatedMagnitude 20, the values 4, 8 and 16 are below 20 and 32 is not, so
            // k is 3.
            int k = 0;

            for (k = 0; ((uint)(this.Count << k)) < this.AccumulatedMagnitude; k++)
                ;

            return k;
        }
    }

    /// <summary>
    /// Statistics for run interruption samples. InterruptCount tallies negative errors, and the
    /// encoder and the decoders use it to choose the error mapping.
    /// </summary>
    private class RunContext : ContextModel
    {
        /// <summary>
        /// Number of negative interruption errors.
        /// </summary>
        public int InterruptCount;

        public RunContext(int initialMagnitude)
            : base(initialMagnitude)
        {
        }

        /// <summary>
        /// Updates the context variables after a run interruption sample.
        /// </summary>
        internal void UpdateRun(int error, uint mapped, int interruptType, int resetInterval)
        {
            // There is no bias here, only the magnitude, the count and the negative-error tally.
            // The magnitude grows by (mapped + 1 - interruptType) >> 1; for mapped 5 and type 0
            // that is 3.
            if (error < 0)
                this.InterruptCount++;

            this.AccumulatedMagnitude += (int)(((mapped + 1) - interruptType) >> 1);

            // This is the same halving as in Update, also applied to the negative tally so that
            // its ratio to Count is kept.
            if (this.Count == resetInterval)
            {
                this.AccumulatedMagnitude >>= 1;
                this.Count >>= 1;
                this.InterruptCount >>= 1;
            }

            this.Count++;
        }

        /// <summary>
        /// Computes the Golomb coding parameter k for a run interruption sample.
        /// </summary>
        internal int ComputeRunK(int value)
        {
            // Same search as ComputeK but against the caller's value, which for the
            // matching-interruption context already includes Count >> 1.
            int k = 0;

            for (k = 0; ((uint)(this.Count << k)) < value; k++)
                ;

            return k;
        }
    }
    #endregion

    /// <summary>
    /// JpgExtension7 is the only entry. InitializeContexts also makes it CurrentMarker, and
    /// WriteHeader writes that marker.
    /// </summary>
    protected override JpegMarker[] GetValidMarkers()
    {
        return new[] { JpegMarker.JpgExtension7 };
    }

    #region Public constructor

    /// <summary>
    /// Decoding constructor. near is read from SpectralStart when a scan is decoded, and the
    /// thresholds stay zero unless a preset segment sets them.
    /// </summary>
    public JpegLsCodec(Stream stream, Array pixels, ReadBehaviours behaviours)
        : base(stream, pixels, behaviours)
    {
    }

    /// <summary>
    /// Constructor for configuring encoder.
    /// </summary>
    public JpegLsCodec(Array pixels, Stream stream, JpegLSCompressionOptions options, WriteBehaviours behaviours)
        : base(pixels, stream, behaviours)
    {
        // SpectralStart is set as well because EncodeInterleaved reloads near from it.
        this.near = SpectralStart = options.Near;
        // InitializeThresholds replaces zero thresholds with defaults once maxValue is known.
        this.threshold1 = (ushort)options.Threshold1;
        this.threshold2 = (ushort)options.Threshold2;
        this.threshold3 = (ushort)options.Threshold3;
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Reads a JPEG-LS preset parameters segment.
    /// </summary>
    protected override void ProcessReservedMarker()
    {
        // The length counts its own two bytes plus the identifier byte, so the remaining payload
        // is length - 3 bytes.
        ushort length = this.ReadUInt16();
        int id = DataStream.ReadByte();

        // Identifier 1 carries MAXVAL, T1, T2, T3 and RESET, each as a 16-bit value.
        if (id == 1)
        {
            // Preset coding parameters
            this.maxValue = this.ReadUInt16();
            this.threshold1 = this.ReadUInt16();
            this.threshold2 = this.ReadUInt16();
            this.threshold3 = this.ReadUInt16();
            this.resetInterval = this.ReadUInt16();
            // A RESET of zero is read as 64. WriteHeader writes zero, so the default applies to
            // output from this codec.
            if (this.resetInterval == 0)
                this.resetInterval = 64;
            return;
        }

        // An identifier 2 payload is read into a scratch buffer and discarded. For any other
        // identifier, nothing past the identifier byte is read.
        if (id == 2)
        {
            // Mapping table, skipped
            int skip = length - 3;
            if (skip <= 0)
                return;

            byte[] buffer = new byte[skip];
            DataStream.Read(buffer, 0, skip);
        }
    }

    /// <summary>
    /// Writes the preset coding parameters segment.
    /// </summary>
    internal void WriteHeader()
    {
        // 13 covers the two length bytes, the identifier byte and five 16-bit values. MAXVAL and
        // RESET are written as zero, which the decoding side turns into the Precision-based
        // maximum and 64.
        this.WriteMarkerHeader(CurrentMarker, 13);
        this.WriteByteValue(1);                 // Preset parameters identifier
        this.WriteUInt16(0);                    // MAXVAL
        this.WriteUInt16(this.threshold1);
        this.WriteUInt16(this.threshold2);
        this.WriteUInt16(this.threshold3);
        this.WriteUInt16(0);                    // RESET
    }

    /// <summary>
    /// InitializeContexts fills the component and table arrays before any header is written. Each
    /// component then gets its own scan header and coded data, so the output holds one scan per
    /// component.
    /// </summary>
    public void EncodeImage()
    {
        this.InitializeContexts();
        this.WriteComments();
        this.WriteFrameHeader();

        for (byte component = 0; component < ScanComponentCount; component++)
        {
            this.WriteScanHeader(component, component);
            this.WriteEntropyByte(component);
        }

        this.WriteEndOfImage(true);
    }

    /// <summary>
    /// Encodes one component from the writer's byte or word source. EncodeImage calls it once for
    /// each scan.
    /// </summary>
    protected override void WriteEntropyByte(byte component)
    {
        this.EncodeInterleaved(WriteSource, WriteWords, component);
        this.FlushBits(0);
    }

    /// <summary>
    /// Sets up the frame and scan component tables for encoding.
    /// </summary>
    protected void InitializeContexts()
    {
        // Every frame component gets an identifier equal to its index, 1x1 sampling and
        // quantization table 0.
        CurrentMarker = JpegMarker.JpgExtension7;
        ComponentIds = DicomMediaUtilities.CreateByteArray(FrameComponentCount);
        HorizontalSampling = DicomMediaUtilities.CreateByteArray(FrameComponentCount);
        VerticalSampling = DicomMediaUtilities.CreateByteArray(FrameComponentCount);
        QuantTableIds = DicomMediaUtilities.CreateByteArray(FrameComponentCount);

        for (byte component = 0; component < FrameComponentCount; component++)
        {
            ComponentIds[component] = component;
            HorizontalSampling[component] = 1;
            VerticalSampling[component] = 1;
            QuantTableIds[component] = 0;
        }

        // Scan tables are sized by ScanComponentCount and filled with the same identity mapping.
        ScanComponentIds = DicomMediaUtilities.CreateByteArray(ScanComponentCount);
        DcTableIds = DicomMediaUtilities.CreateByteArray(ScanComponentCount);
        AcTableIds = DicomMediaUtilities.CreateByteArray(ScanComponentCount);

        for (byte component = 0; component < FrameComponentCount; component++)
        {
            ScanComponentIds[component] = component;
            DcTableIds[component] = component;
            AcTableIds[component] = 0;
        }
    }

    /// <summary>
    /// Decodes the scan into the frame buffers.
    /// </summary>
    protected override void WriteEntropyData()
    {
        // The scan decodes straight into the frame buffers only when it holds every frame
        // component in frame order. A single-component frame always qualifies unless the scan has
        // fewer components.
        bool inPlace = true;

        if (ScanComponentCount < FrameComponentCount)
        {
            inPlace = false;
        }
        else if (FrameComponentCount > 1)
        {
            for (int index = 0; index < ScanComponentCount; index++)
            {
                if (ScanComponentIds[index] != ComponentIds[index])
                    inPlace = false;
            }
        }

        byte[] bytes = null;
        ushort[] words = null;

        // Otherwise a temporary buffer of Width * Height * ScanComponentCount samples, of the
        // frame's sample type, receives the scan and is scattered afterwards.
        if (inPlace)
        {
            bytes = ReadSource;
            words = ReadWords;
        }
        else if (ReadWords != null)
        {
            words = DicomMediaUtilities.CreateUInt16Array(Width * Height * ScanComponentCount);
        }
        else
        {
            bytes = DicomMediaUtilities.CreateByteArray(Width * Height * ScanComponentCount);
        }

        // SpectralEnd holds the interleave mode and SpectralStart holds NEAR. Mode 0 without
        // subsampling uses DecodeWithMode, in near-lossless form when NEAR is nonzero. Mode 1 uses
        // DecodeInterleaved and mode 2 uses DecodePlanar. Any other value throws, including mode 0
        // with subsampling.
        if (SpectralEnd == 0 && MaxHorizontalSampling == 1 && MaxVerticalSampling == 1)
        {
            if (SpectralStart != 0)
                this.DecodeWithMode(bytes, words, true);
            else
                this.DecodeWithMode(bytes, words, false);
        }
        else if (SpectralEnd == 1)
        {
            this.DecodeInterleaved(bytes, words);
        }
        else if (SpectralEnd == 2)
        {
            this.DecodePlanar(bytes, words);
        }
        else
        {
            throw new DicomException(558, (long)SpectralEnd);
        }

        // Each scan component is matched to its frame position by identifier and copied with the
        // frame's stride. Example: for a three-component frame and a one-component scan that
        // matches frame index 2, sample i goes to ReadSource[i * 3 + 2]. A scan component with no
        // matching identifier is skipped.
        if (!inPlace)
        {
            // Place the decoded scan components into the frame
            for (int scanIndex = 0; scanIndex < ScanComponentCount; scanIndex++)
            {
                int component = -1;
                for (int index = 0; index < FrameComponentCount; index++)
                {
                    if (ComponentIds[index] == ScanComponentIds[scanIndex])
                        component = index;
                }

                if (component == -1)
                    continue;

                if (ReadWords != null)
                {
                    for (int index = 0; index < Width * Height; index++)
                        ReadWords[index * FrameComponentCount + component] = words[index * ScanComponentCount + scanIndex];
                }
                else
                {
                    for (int index = 0; index < Width * Height; index++)
                        ReadSource[index * FrameComponentCount + component] = bytes[index * ScanComponentCount + scanIndex];
                }
            }
        }

        // With SuccessiveLow 2 the scale is 4, so a decoded 50 becomes 200.
        if (SuccessiveLow == 0)
            return;

        // Undo the point transform
        byte scale = (byte)(1 << SuccessiveLow);
        if (ReadWords != null)
        {
            for (int index = 0; index < Width * Height * ScanComponentCount; index++)
                ReadWords[index] *= scale;
        }
        else
        {
            for (int index = 0; index < Width * Height * ScanComponentCount; index++)
                ReadSource[index] *= scale;
        }
    }

    /// <summary>
    /// Sends every refill through FillBitBuffer2, so ReadBits and all callers of the base method
    /// get marker detection and stuffed-bit removal.
    /// </summary>
    internal override void FillBitBuffer(int count)
    {
        this.FillBitBuffer2(count);
    }

    /// <summary>
    /// Feeds bits from the stream into the bit buffer, left aligned.
    /// Stops in front of a marker.
    /// </summary>
    internal void FillBitBuffer2(int count)
    {
        // BitBuffer is left aligned, so shifting out count bits drops the consumed bits, and
        // BitShift grows by the same count. Each pass places one byte at value << BitShift and
        // lowers BitShift by the bits that byte supplied. Loading stops once BitShift is no longer
        // positive.
        BitBuffer <<= count;
        BitShift += count;

        while (BitShift > 0)
        {
            DataStream.Read(this.readBuffer, 0, 1);
            int value = this.readBuffer[0];
            int bits = 8;

            // After an 0xFF byte, the next byte's top bit is a stuffed zero. Shifting left by one
            // drops it, so only seven data bits count.
            if (this.skipStuffedBit)
            {
                bits = 7;
                value <<= 1;
            }

            this.skipStuffedBit = false;

            // An 0xFF followed by a byte of 0x80 or more is a marker, not data. Both bytes are
            // pushed back so the caller sees the marker, and the buffer is left partly filled. If
            // more than 24 bits are still missing at that point, an exception is thrown.
            if (value == 0xFF)
            {
                DataStream.Read(this.readBuffer, 0, 1);
                if (this.readBuffer[0] >= 0x80)
                {
                    DataStream.Position -= 2;

                    if (BitShift > 24)
                        throw new DicomException((DicomStreamBase)null, 723);

                    return;
                }

                // A byte below 0x80 after 0xFF is data. It is pushed back and read on the next
                // pass with its stuffed bit removed.
                DataStream.Position--;
                this.skipStuffedBit = true;
            }

            BitBuffer += (uint)(value << BitShift);
            BitShift -= bits;
        }
    }

    /// <summary>
    /// Returns the next bits from the incoming stream.
    /// </summary>
    uint ReadBits(int count)
    {
        // C# masks a uint shift count to five bits, so BitBuffer >> 32 would return the whole
        // buffer rather than nothing. That is why zero needs its own case.
        if (count == 0)
            return 0;

        // Takes the top count bits before refilling. For example, count 3 with a buffer starting
        // 101 returns 5.
        uint result = BitBuffer >> (32 - count);

        this.FillBitBuffer(count);
        return result;
    }

    /// <summary>
    /// Encodes one component of the image line by line.
    /// </summary>
    protected void EncodeInterleaved(byte[] bytes, ushort[] words, byte component)
    {
        // A byte source is widened into a pooled ushort array, which may be longer than the
        // source; only its first bytes.Length entries are read. A word source is used directly and
        // is never returned to the pool.
        ushort[] samples = null;
        bool rented = false;

        if (bytes != null)
        {
            rented = true;
            samples = ArrayPool<ushort>.Shared.Rent(bytes.Length);
            Parallel.For(0, bytes.Length, index => samples[index] = bytes[index]);
        }
        else if (words != null)
        {
            samples = words;
        }

        // Two lines of Width + 2 samples, with a dummy sample at each end, swap roles after every
        // row. The first row predicts from an all-zero previous line.
        ushort[] previousLine = new ushort[Width + 2];
        ushort[] currentLine = new ushort[Width + 2];

        // maxValue keeps any earlier value; zero is replaced by 2^Precision - 1.
        if (this.maxValue == 0)
            this.maxValue = (1 << Precision) - 1;

        this.near = SpectralStart;
        // For 8-bit samples with near 2: nearStep is 5, range is (255 + 4) / 5 + 1 = 52, qbpp is
        // 6, bitsPerPixel is 8 and limit is 32. Lossless 8-bit data gives range 256 and qbpp 8.
        this.nearStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.nearStep + 1;
        this.qbpp = DicomMediaUtilities.Log2Floor(this.range - 1) + 1;
        this.bitsPerPixel = Math.Max(2, DicomMediaUtilities.Log2Floor(this.maxValue + 1));
        this.limit = 2 * (this.bitsPerPixel + Math.Max(8, this.bitsPerPixel));

        // The thresholds depend on maxValue and near, so they are set only after both are known.
        this.InitializeThresholds();

        // The initial magnitude is max(2, (range + 32) / 64), which is 4 for range 256. Contexts 0
        // to 364 are created, but regular mode only reaches 0 to 363 because context 364 selects
        // run mode.
        int initialMagnitude = Math.Max(2, (this.range + 32) / 64);
        ContextModel[] contexts = DicomMediaUtilities.RentArray<ContextModel>(367);
        for (ushort index = 0; index < 365; index++)
            contexts[index] = new ContextModel(initialMagnitude);

        RunContext regularInterrupt = new RunContext(initialMagnitude);
        RunContext matchingInterrupt = new RunContext(initialMagnitude);

        // Run state and both interruption contexts start fresh for each component, as they do in
        // the decoders.
        this.runIndex = 0;
        int ra = 0, rb = 0, rc = 0;
        ushort height = Height;
        ushort width = Width;
        ushort maxSample = (ushort)this.maxValue;
        ushort mask = (ushort)((1 << Precision) - 1);

        for (uint row = 0; row < height; row++)
        {
            int interleave;

            // Both branches give a stride of ScanComponentCount and an offset equal to the
            // component number. Samples are read at (row * Width + x) * stride + offset. For three
            // components, component 1 at row 0 and x 2 reads index 7.
            if (component != 0 || ScanComponentCount != 1)
                interleave = ScanComponentCount;
            else
                interleave = 1;

            ushort itemOffset = (ushort)interleave;

            if (component != 0 || ScanComponentCount != 1)
                interleave = component;
            else
                interleave = 0;

            ushort itemStart = (ushort)interleave;

            // Each sample is masked to Precision bits and capped at maxValue before coding.
            for (int x = 0; x < width; x++)
                currentLine[x + 1] = Math.Min((ushort)(samples[(row * Width + x) * itemOffset + itemStart] & mask), maxSample);

            uint position = 1u;
            // The left dummy copies the sample above the first column, and the previous line's
            // right dummy repeats its last sample, so every position has all four neighbours.
            currentLine[0] = previousLine[1];
            previousLine[Width + 1] = previousLine[Width];

            while (position <= width)
            {
                ra = currentLine[(int)position - 1];
                rc = previousLine[(int)position - 1];
                rb = previousLine[(int)position];
                // d1 is the next sample on the previous line minus rb, d2 is rb - rc and d3 is rc
                // - ra. Context 364 means all three quantize to zero, which switches to run mode.
                int d1 = previousLine[(int)position + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;

                bool negative;
                int context = this.ComputeContextNear(d1, d2, d3, out negative);
                if (context == 364)
                {
                    // Run mode
                    uint runStart = position;
                    // A run continues while samples stay within near of ra. Each run sample is
                    // overwritten with ra so that later predictions use the same values the
                    // decoder reconstructs.
                    while (Math.Abs(currentLine[(int)position] - ra) <= this.near && position <= width)
                        currentLine[(int)position++] = (ushort)ra;

                    int runLength = (int)(position - runStart);
                    // The end-of-line flag tells EncodeRunLength that no interruption sample
                    // follows.
                    this.EncodeRunLength(runLength, position == width + 1);

                    if (position != width + 1)
                    {
                        // Run interruption sample
                        rb = previousLine[(int)position];
                        // Interruption type 1 (ra and rb within near) predicts from ra. Type 0
                        // predicts from rb and negates the error when ra > rb.
                        int interruptType = 0;
                        if (Math.Abs(ra - rb) <= this.near)
                            interruptType = 1;

                        int runValue = rb;
                        if (interruptType == 1)
                            runValue = ra;

                        int error = currentLine[(int)position] - runValue;
                        int sign = 1;
                        if (interruptType == 0 && ra > rb)
                        {
                            error *= -1;
                            sign = -1;
                        }

                        int reconstructed = 0;
                        // Near-lossless quantization rounds the error to a multiple of nearStep.
                        // With near 2, error 7 gives (7 + 2) / 5 = 1 and error -7 gives -1. The
                        // reconstruction then moves 5 from runValue in the sign's direction and is
                        // clamped to 0..maxValue.
                        if (this.near > 0)
                        {
                            if (error > 0)
                                error = (error + this.near) / (2 * this.near + 1);
                            else
                                error = -(this.near - error) / (2 * this.near + 1);

                            reconstructed = runValue + sign * error * (2 * this.near + 1);
                            if (reconstructed < 0)
                                reconstructed = 0;
                            else if (reconstructed > this.maxValue)
                                reconstructed = this.maxValue;
                        }
                        else
                        {
                            reconstructed = currentLine[(int)position];
                        }

                        // Modulo reduction folds the error into roughly half of range on each
                        // side. With range 256, -200 becomes 56 and 200 becomes -56.
                        if (error < 0)
                            error += this.range;

                        if (error >= (this.range + 1) / 2)
                            error -= this.range;

                        int temp;
                        RunContext runContext;
                        // The matching context adds half its Count to the magnitude before k is
                        // chosen, as the decoders do.
                        if (interruptType == 0)
                        {
                            temp = regularInterrupt.AccumulatedMagnitude;
                            runContext = regularInterrupt;
                        }
                        else
                        {
                            temp = matchingInterrupt.AccumulatedMagnitude + (matchingInterrupt.Count >> 1);
                            runContext = matchingInterrupt;
                        }

                        int k = runContext.ComputeRunK(temp);
                        int map = 0;
                        // Chooses between the two codes for a given magnitude from k, the sign and
                        // the negative tally. Example: type 0, error -2 and k 1 give map 1, so
                        // mapped is 2 * 2 - 0 - 1 = 3.
                        if (k == 0 && error > 0 && 2 * runContext.InterruptCount < runContext.Count)
                            map = 1;
                        else if (error < 0 && 2 * runContext.InterruptCount >= runContext.Count)
                            map = 1;
                        else if (error < 0 && k != 0)
                            map = 1;

                        uint mapped = (uint)(2 * Math.Abs(error) - interruptType - map);
                        // EncodeRunLength has already decremented runIndex, hence
                        // RunOrder[runIndex + 1]. The decoders read RunOrder[runIndex] before
                        // their own decrement, so both sides use the same limit, and at index 0
                        // both table entries are 0.
                        this.EncodeMappedError(k, (int)mapped, this.limit - RunOrder[this.runIndex + 1] - 1);
                        // The tally gets the sign-corrected error and the mapped value already
                        // reduced by the type, which is the same pair the decoders pass.
                        runContext.UpdateRun(error, mapped, interruptType, this.resetInterval);

                        currentLine[(int)position++] = (ushort)reconstructed;
                    }
                }
                else
                {
                    // Regular mode
                    ContextModel model = contexts[context];
                    int predicted;
                    // Median edge predictor. With ra 10, rb 20 and rc 25 it predicts 10; with rc
                    // 15, which lies between them, it predicts 10 + 20 - 15 = 15.
                    if (rc >= Math.Max(ra, rb))
                        predicted = Math.Min(ra, rb);
                    else if (rc <= Math.Min(ra, rb))
                        predicted = Math.Max(ra, rb);
                    else
                        predicted = ra + rb - rc;

                    // Bias is applied in the context's sign direction and the result is clamped to
                    // 0..maxValue, exactly as in the decoders.
                    if (negative)
                        predicted -= model.Bias;
                    else
                        predicted += model.Bias;

                    if (predicted > this.maxValue)
                        predicted = this.maxValue;
                    else if (predicted < 0)
                        predicted = 0;

                    int error = currentLine[(int)position] - predicted;
                    // A negative context shares its model with its mirror, so the error is negated
                    // to match.
                    if (negative)
                        error = -error;

                    int reconstructed;
                    if (this.near == 0)
                    {
                        reconstructed = currentLine[(int)position];
                    }
                    else
                    {
                        // With near 1, error 4 becomes (4 + 1) / 3 = 1, and the reconstruction is
                        // the prediction plus or minus 3.
                        if (error > 0)
                            error = (error + this.near) / (2 * this.near + 1);
                        else
                            error = -(this.near - error) / (2 * this.near + 1);

                        reconstructed = predicted + error * (2 * this.near + 1) * (negative ? -1 : 1);
                        if (reconstructed < 0)
                            reconstructed = 0;
                        else if (reconstructed > this.maxValue)
                            reconstructed = this.maxValue;
                    }

                    // Modulo reduction of the error
                    if (error < 0)
                        error += this.range;

                    if (error >= (this.range + 1) / 2)
                        error -= this.range;

                    int k = model.ComputeK();

                    int mapped;
                    // The alternate mapping applies when lossless, with k 0 and a context leaning
                    // negative: 0 maps to 1, -1 to 0 and 2 to 5. Otherwise 3 maps to 6 and -3 to
                    // 5.
                    if (this.near == 0 && k == 0 && 2 * model.AccumulatedError <= -model.Count)
                    {
                        if (error >= 0)
                            mapped = 2 * error + 1;
                        else
                            mapped = -2 * (error + 1);
                    }
                    else if (error >= 0)
                    {
                        mapped = 2 * error;
                    }
                    else
                    {
                        mapped = -2 * error - 1;
                    }

                    this.EncodeMappedError(k, mapped, this.limit);
                    // Update takes the reduced, quantized error. The decoders pass the same value
                    // before scaling it by nearStep.
                    model.Update(error, this.nearStep, this.resetInterval);

                    currentLine[(int)position++] = (ushort)reconstructed;
                }
            }

            // The finished line, holding reconstructed values, becomes the previous line for the
            // next row.
            ushort[] swap = currentLine;
            currentLine = previousLine;
            previousLine = swap;
        }

        // Only the pooled, byte-widened buffer is returned. The context array goes back to its
        // pool in every case.
        if (rented)
            ArrayPool<ushort>.Shared.Return(samples, false);

        DicomMediaUtilities.ReturnArray<ContextModel>(contexts);
    }

    /// <summary>
    /// Encodes a run length; at the end of a line the run is terminated
    /// without a remainder.
    /// </summary>
    void EncodeRunLength(int count, bool endOfLine)
    {
        // Each full segment of 1 << RunOrder[runIndex] samples costs one 1 bit. Example: runIndex
        // 0 and count 5 send four 1 bits for segments of 1, which moves runIndex to 4, where a
        // segment is 2. The leftover 1 is sent as a 0 bit plus the value 1 in one bit, and
        // runIndex drops to 3.
        while (count >= (1 << RunOrder[this.runIndex]))
        {
            this.AppendBits(1, 1);
            count -= 1 << RunOrder[this.runIndex];

            if (this.runIndex < 31)
                this.runIndex++;
        }

        // At the end of a line, a partial segment is marked by a single 1 bit with no remainder,
        // and runIndex is not reduced. The decoders cap the fill at the line end.
        if (endOfLine)
        {
            if (count > 0)
                this.AppendBits(1, 1);

            return;
        }

        this.AppendBits(0, 1);
        this.AppendBits((uint)count, RunOrder[this.runIndex]);

        if (this.runIndex > 0)
            this.runIndex--;
    }

    /// <summary>
    /// Encodes a mapped error value using a limited length Golomb code.
    /// </summary>
    private void EncodeMappedError(int k, int mapped, int limitValue)
    {
        // A normal code is prefix zeros, then a 1, then the low k bits. Example: mapped 13 with k
        // 2 gives prefix 3, so 0001 followed by 01.
        int prefix = mapped >> k;

        if (prefix < limitValue - this.qbpp - 1)
        {
            // A prefix above 30 is split across two calls so each call places fewer bits. Prefix
            // 40 goes out as 20 zeros and then the value 1 in 21 bits.
            if (prefix + 1 > 31)
            {
                this.AppendBits(0, prefix / 2);
                prefix -= prefix / 2;
            }

            this.AppendBits(1, prefix + 1);
            this.AppendBits((uint)mapped & ((1u << k) - 1u), k);
            return;
        }

        // Escape code: limit - qbpp - 1 zero bits, a one bit, then the value minus one
        int zeros = limitValue - this.qbpp;
        // The zeros go out eight at a time, and the last call carries the remaining zeros plus the
        // terminating 1. DecodeGolomb recognizes the escape once its zero count reaches the same
        // limitValue - qbpp - 1 and adds the one back.
        while (zeros > 8)
        {
            this.AppendBits(0, 8);
            zeros -= 8;
        }

        this.AppendBits(1, zeros);
        this.AppendBits((uint)(mapped - 1), this.qbpp);
    }

    /// <summary>
    /// Appends bits to the output, inserting a stuffed bit after each 0xFF byte.
    /// </summary>
    void AppendBits(uint value, int bitCount)
    {
        // BitBuffer is left aligned, and BitCount counts its filled bits from the top.
        if ((32 - BitCount - bitCount) < 0)
        {
            bitCount -= 8 - BitCount;

            BitCount = 8;
            byte first = (byte)(BitBuffer >> 24);
            this.WriteRawByte(first);
            BitBuffer <<= 8;
            BitCount -= 8;

            if (first == 0xFF)
            {
                BitBuffer >>= 1;
                BitCount++;
            }
        }

        // The value is placed just below the filled bits, and whole bytes are then written from
        // the top. After an 0xFF byte the buffer shifts right by one, so a zero bit sits at the
        // top of the next byte, and BitCount grows by one to cover it.
        BitBuffer |= value << (32 - BitCount - bitCount);
        BitCount += bitCount;

        while (BitCount >= 8)
        {
            byte next = (byte)(BitBuffer >> 24);
            this.WriteRawByte(next);
            BitBuffer <<= 8;
            BitCount -= 8;

            if (next == 0xFF)
            {
                BitBuffer >>= 1;
                BitCount++;
            }
        }
    }

    /// <summary>
    /// Decodes a line interleaved scan, honouring component subsampling.
    /// </summary>
    protected void DecodeInterleaved(byte[] bytes, ushort[] words)
    {
        // Lines of different components alternate, so the run index and previous line are kept per
        // component and loaded before each line. The regular contexts and both interruption
        // contexts are shared by all components.
        int[] runIndices = new int[ScanComponentCount];

        ushort[] output = null;
        if (words != null)
        {
            output = words;
        }
        else if (bytes != null)
        {
            // Byte output is decoded into a pooled ushort buffer and narrowed at the end.
            output = DicomMediaUtilities.RentArray<ushort>(bytes.Length);
        }

        ushort[][] previousLines = new ushort[ScanComponentCount][];
        for (int component = 0; component < ScanComponentCount; component++)
        {
            previousLines[component] = new ushort[Width + 2];
        }

        ushort[] currentLine = new ushort[Width + 2];

        if (this.maxValue == 0)
            this.maxValue = (1 << Precision) - 1;

        this.near = SpectralStart;
        this.nearStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.nearStep + 1;
        // reconstructionRange is range * nearStep, the modulus used to wrap reconstructed samples.
        // For lossless 8-bit data it is 256.
        int reconstructionRange = this.range * this.nearStep;
        this.qbpp = DicomMediaUtilities.Log2Floor(this.range - 1) + 1;
        this.bitsPerPixel = Math.Max(2, DicomMediaUtilities.Log2Floor(this.maxValue + 1));
        this.limit = 2 * (this.bitsPerPixel + Math.Max(8, this.bitsPerPixel));
        // Escape prefix length for regular-mode codes, for example 32 - 8 - 1 = 23 for lossless
        // 8-bit data.
        this.limitThreshold = this.limit - this.qbpp - 1;

        this.InitializeThresholds();

        int initialMagnitude = Math.Max(2, (this.range + 32) / 64);
        ContextModel[] contexts = DicomMediaUtilities.RentArray<ContextModel>(367);
        for (int index = 0; index < 365; index++)
            contexts[index] = new ContextModel(initialMagnitude);

        RunContext regularInterrupt = new RunContext(initialMagnitude);
        RunContext matchingInterrupt = new RunContext(initialMagnitude);

        int ra = 0, rb = 0, rc = 0;
        // Rows are processed in blocks of MaxVerticalSampling, so Height 5 with
        // MaxVerticalSampling 2 gives 3 block rows. In each block, a component decodes
        // VerticalSampling lines of Width * HorizontalSampling / MaxHorizontalSampling samples.
        int blockRows = (Height - 1) / MaxVerticalSampling + 1;

        for (int blockRow = 0; blockRow < blockRows; blockRow++)
        {
            for (int component = 0; component < ScanComponentCount; component++)
            {
                int verticalSamples = VerticalSampling[component];
                int lineWidth = Width * HorizontalSampling[component] / MaxHorizontalSampling;

                for (int subRow = 0; subRow < verticalSamples; subRow++)
                {
                    this.runIndex = runIndices[component];
                    ushort[] previousLine = previousLines[component];
                    uint position = 1u;

                    // Every line has a dummy sample at both ends.
                    currentLine[0] = previousLine[1];
                    previousLine[lineWidth + 1] = previousLine[lineWidth];

                    while (position <= lineWidth)
                    {
                        ra = currentLine[(int)position - 1];
                        rc = previousLine[(int)position - 1];
                        rb = previousLine[(int)position];
                        int d1 = previousLine[(int)position + 1] - rb;
                        int d2 = rb - rc;
                        int d3 = rc - ra;

                        bool negative;
                        int context = this.ComputeContextNear(d1, d2, d3, out negative);
                        if (context == 364)
                        {
                            // Run mode
                            while (this.ReadBits(1) == 1)
                            {
                                // Each 1 bit fills a segment of 2^RunOrder[runIndex] samples with
                                // ra, shortened at the line end. runIndex advances only when the
                                // whole segment fit.
                                uint runSize = 1u << RunOrder[this.runIndex];
                                uint count = (uint)Math.Min((long)runSize, lineWidth - position + 1L);
                                for (int index = 0; index < count; index++)
                                    currentLine[(int)position++] = (ushort)ra;

                                if (runSize == count && this.runIndex < 31)
                                    this.runIndex++;

                                if (position > lineWidth)
                                    break;
                            }

                            // A run that reached the line end has no remainder and no interruption
                            // sample, and the outer loop then ends the line.
                            if (position > lineWidth)
                                continue;

                            // Incomplete run
                            uint remainder = this.ReadBits(RunOrder[this.runIndex]);
                            // The remainder is capped so that at least one position is left for
                            // the interruption sample.
                            remainder = (uint)Math.Min((long)remainder, lineWidth - position);

                            for (int index = 0; index < remainder; index++)
                                currentLine[(int)position++] = (ushort)ra;

                            // Run interruption sample
                            rb = previousLine[(int)position];

                            int interruptType;
                            int runValue;
                            int temp;
                            RunContext runContext;
                            // The interruption type and prediction source are chosen the same way
                            // as in the encoder.
                            if (Math.Abs(ra - rb) <= this.near)
                            {
                                interruptType = 1;
                                runValue = ra;
                                temp = matchingInterrupt.AccumulatedMagnitude + (matchingInterrupt.Count >> 1);
                                runContext = matchingInterrupt;
                            }
                            else
                            {
                                interruptType = 0;
                                runValue = rb;
                                temp = regularInterrupt.AccumulatedMagnitude;
                                runContext = regularInterrupt;
                            }

                            int k = runContext.ComputeRunK(temp);
                            // The escape threshold for interruption codes is limit -
                            // RunOrder[runIndex] - qbpp - 2, the same value the encoder compares
                            // against.
                            uint decoded = this.DecodeGolomb(k, this.limit - RunOrder[this.runIndex] - this.qbpp - 2);
                            // Adding interruptType restores the value the encoder reduced.
                            // UpdateRun receives decoded, matching the encoder side.
                            uint mapped = (uint)(decoded + interruptType);

                            int error;
                            // This inverts the encoder's choice of mapping. Example: k 1 and
                            // mapped 3 is odd, so error is -2, which matches the encoder trace
                            // with map 1. With k 0 and few negative errors so far, even values
                            // decode as negatives instead.
                            if (mapped == 0)
                            {
                                error = 0;
                            }
                            else if (k == 0)
                            {
                                if (2 * runContext.InterruptCount < runContext.Count)
                                {
                                    if (mapped % 2 == 0)
                                        error = -(int)(mapped >> 1);
                                    else
                                        error = (int)((mapped + 1) >> 1);
                                }
                                else if (mapped % 2 == 0)
                                {
                                    error = (int)(mapped >> 1);
                                }
                                else
                                {
                                    error = -(int)((mapped + 1) >> 1);
                                }
                            }
                            else if (mapped % 2 == 0)
                            {
                                error = (int)(mapped >> 1);
                            }
                            else
                            {
                                error = -(int)((mapped + 1) >> 1);
                            }

                            int errorValue = error;
                            // errorValue keeps the sign-corrected error for UpdateRun, and the
                            // negation undoes the encoder's flip when ra > rb.
                            if (interruptType == 0 && ra > rb)
                                error = -error;

                            // C# % keeps the sign of the dividend, so adding reconstructionRange
                            // first keeps the sum non-negative. The result is then adjusted by one
                            // reconstructionRange if needed and clamped. Lossless 8-bit example:
                            // runValue 250 with error 10 gives 260 % 256 = 4.
                            int sample = (runValue + error * this.nearStep + reconstructionRange) % reconstructionRange;
                            if (sample < -this.near)
                                sample += reconstructionRange;
                            else if (sample > this.maxValue + this.near)
                                sample -= reconstructionRange;

                            if (sample < 0)
                                sample = 0;
                            else if (sample > this.maxValue)
                                sample = this.maxValue;

                            currentLine[(int)position++] = (ushort)sample;
                            runContext.UpdateRun(errorValue, decoded, interruptType, this.resetInterval);

                            // runIndex steps down once after every interrupted run, as in
                            // EncodeRunLength.
                            if (this.runIndex > 0)
                                this.runIndex--;
                        }
                        else
                        {
                            // Regular mode
                            ContextModel model = contexts[context];
                            int predicted;
                            // Prediction, bias and clamping match the encoder, so both sides
                            // derive the same prediction from the same reconstructed neighbours.
                            if (rc >= Math.Max(ra, rb))
                                predicted = Math.Min(ra, rb);
                            else if (rc <= Math.Min(ra, rb))
                                predicted = Math.Max(ra, rb);
                            else
                                predicted = ra + rb - rc;

                            if (negative)
                                predicted -= model.Bias;
                            else
                                predicted += model.Bias;

                            if (predicted > this.maxValue)
                                predicted = this.maxValue;
                            else if (predicted < 0)
                                predicted = 0;

                            int k = model.ComputeK();
                            // Regular codes switch to the escape form at limitThreshold zeros.
                            int mapped = (int)this.DecodeGolomb(k, this.limitThreshold);

                            int error;
                            // This inverts the encoder mapping. Under the alternate mapping, 1
                            // gives 0 and 4 gives -3; otherwise 6 gives 3 and 5 gives -3.
                            if (this.near == 0 && k == 0 && 2 * model.AccumulatedError <= -model.Count)
                            {
                                if ((mapped & 1) > 0)
                                    error = (mapped - 1) / 2;
                                else
                                    error = -mapped / 2 - 1;
                            }
                            else if ((mapped & 1) == 0)
                            {
                                error = mapped / 2;
                            }
                            else
                            {
                                error = -(mapped + 1) / 2;
                            }

                            // Update has to see the quantized error before scaling and sign
                            // correction, exactly as the encoder passed it.
                            model.Update(error, this.nearStep, this.resetInterval);

                            error *= this.near * 2 + 1;
                            if (negative)
                                error = -error;

                            int sample = (predicted + error + reconstructionRange) % reconstructionRange;
                            if (sample < -this.near)
                                sample += reconstructionRange;
                            else if (sample > this.maxValue + this.near)
                                sample -= reconstructionRange;

                            if (sample < 0)
                                sample = 0;
                            else if (sample > this.maxValue)
                                sample = this.maxValue;

                            currentLine[(int)position++] = (ushort)sample;
                        }
                    }

                    // Copy the line to the output, expanding subsampled components
                    int horizontalStep = MaxHorizontalSampling / HorizontalSampling[component];
                    // Subsampled components are expanded. With MaxHorizontalSampling 2 and
                    // HorizontalSampling 1, each decoded sample fills two output columns.
                    // verticalStep copies of the line go to consecutive output rows, and copying
                    // stops at Height.
                    int verticalStep = MaxVerticalSampling / VerticalSampling[component];
                    for (int repeat = 0; repeat < verticalStep; repeat++)
                    {
                        int outputRow = blockRow * MaxVerticalSampling + subRow * verticalStep + repeat;
                        if (outputRow >= Height)
                            break;

                        for (uint x = 0; x < Width; x++)
                        {
                            output[(outputRow * Width + x) * ScanComponentCount + component] = currentLine[x / horizontalStep + 1];
                        }
                    }

                    // The decoded line becomes this component's previous line, and the old buffer
                    // is reused for the next line. runIndex is saved for the component's next
                    // line.
                    previousLines[component] = currentLine;
                    currentLine = previousLine;
                    runIndices[component] = this.runIndex;
                }
            }
        }

        if (bytes != null)
        {
            // For byte frames, each decoded sample is narrowed to a byte.
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
        }

        // Only the pooled buffer is returned, because a words array belongs to the caller.
        if (words == null)
            DicomMediaUtilities.ReturnArray<ushort>(output);

        DicomMediaUtilities.ReturnArray<ContextModel>(contexts);
    }

    /// <summary>
    /// Decodes a sample interleaved scan.
    /// </summary>
    protected void DecodePlanar(byte[] bytes, ushort[] words)
    {
        // Samples of all components are stored pixel by pixel. Pixel p of a line starts at p *
        // ScanComponentCount, and there is one dummy pixel at each end.
        ushort[] output = null;
        if (words != null)
        {
            output = words;
        }
        else if (bytes != null)
        {
            output = DicomMediaUtilities.RentArray<ushort>(bytes.Length);
        }

        ushort[] previousLine = new ushort[(Width + 2) * ScanComponentCount];
        ushort[] currentLine = new ushort[(Width + 2) * ScanComponentCount];

        if (this.maxValue == 0)
            this.maxValue = (1 << Precision) - 1;

        this.near = SpectralStart;
        this.nearStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.nearStep + 1;
        int reconstructionRange = this.range * this.nearStep;
        this.qbpp = DicomMediaUtilities.Log2Floor(this.range - 1) + 1;
        this.bitsPerPixel = Math.Max(2, DicomMediaUtilities.Log2Floor(this.maxValue + 1));
        this.limit = 2 * (this.bitsPerPixel + Math.Max(8, this.bitsPerPixel));
        this.limitThreshold = this.limit - this.qbpp - 1;

        this.InitializeThresholds();

        int initialMagnitude = Math.Max(2, (this.range + 32) / 64);
        ContextModel[] contexts = DicomMediaUtilities.RentArray<ContextModel>(367);
        for (int index = 0; index < 365; index++)
            contexts[index] = new ContextModel(initialMagnitude);

        // One interruption context serves all components. Interruption samples are always decoded
        // as type 0, predicted from rb.
        RunContext interruptContext = new RunContext(initialMagnitude);

        this.runIndex = 0;
        int height = Height;
        int width = Width;

        // Context and sign of each component of the current pixel
        int[] contextIndices = new int[ScanComponentCount];
        // Contexts and signs are found for every component before the mode decision, because run
        // mode is used only when all components land in context 364.
        bool[] negatives = new bool[ScanComponentCount];

        for (uint row = 0; row < height; row++)
        {
            uint position = 1u;

            // Every line has a dummy pixel at both ends.
            for (int component = 0; component < ScanComponentCount; component++)
            {
                currentLine[component] = previousLine[ScanComponentCount + component];
                previousLine[(Width + 1) * ScanComponentCount + component] = previousLine[Width * ScanComponentCount + component];
            }

            while (position <= width)
            {
                bool flat = true;
                for (int component = 0; component < ScanComponentCount; component++)
                {
                    // Neighbours of a component sit ScanComponentCount entries apart. ra is the
                    // same component of the previous pixel, and rb and rc come from the line
                    // above.
                    int ra = currentLine[position * ScanComponentCount + component - ScanComponentCount];
                    int rc = previousLine[position * ScanComponentCount + component - ScanComponentCount];
                    int rb = previousLine[position * ScanComponentCount + component];
                    int d1 = previousLine[position * ScanComponentCount + component + ScanComponentCount] - rb;
                    int d2 = rb - rc;
                    int d3 = rc - ra;

                    bool negative;
                    contextIndices[component] = this.ComputeContextNear(d1, d2, d3, out negative);
                    negatives[component] = negative;
                    if (contextIndices[component] != 364)
                        flat = false;
                }

                if (flat)
                {
                    // Run mode
                    while (this.ReadBits(1) == 1)
                    {
                        // Each 1 bit repeats the previous pixel, all components at once, for a
                        // segment of 2^RunOrder[runIndex] pixels, shortened at the line end.
                        uint runSize = 1u << RunOrder[this.runIndex];
                        uint count = (uint)Math.Min((long)runSize, width - position + 1L);
                        for (int index = 0; index < count * ScanComponentCount; index++)
                        {
                            currentLine[position * ScanComponentCount + index] = currentLine[position * ScanComponentCount + index - ScanComponentCount];
                        }

                        position += count;

                        if (runSize == count && this.runIndex < 31)
                            this.runIndex++;

                        if (position > Width)
                            break;
                    }

                    if (position > Width)
                        continue;

                    // Incomplete run
                    uint remainder = this.ReadBits(RunOrder[this.runIndex]);
                    // Remainder pixels are capped so that one pixel is left for the interruption.
                    remainder = (uint)Math.Min((long)remainder, width - position);
                    for (int index = 0; index < remainder * ScanComponentCount; index++)
                    {
                        currentLine[position * ScanComponentCount + index] = currentLine[(position - 1u) * ScanComponentCount + index];
                    }

                    position += remainder;

                    // Run interruption pixel
                    for (int component = 0; component < ScanComponentCount; component++)
                    {
                        int ra = currentLine[position * ScanComponentCount + component - ScanComponentCount];
                        int rb = previousLine[position * ScanComponentCount + component];
                        int runValue = rb;

                        // k comes from the shared context's magnitude with no Count >> 1 term, as
                        // for type 0 in the other decoders.
                        int temp = interruptContext.AccumulatedMagnitude;
                        RunContext runContext = interruptContext;
                        int k = runContext.ComputeRunK(temp);
                        uint decoded = this.DecodeGolomb(k, this.limit - RunOrder[this.runIndex] - this.qbpp - 2);
                        uint mapped = decoded;

                        int error;
                        if (mapped == 0)
                        {
                            error = 0;
                        }
                        else if (k == 0)
                        {
                            if (2 * runContext.InterruptCount < runContext.Count)
                            {
                                if (mapped % 2 == 0)
                                    error = -(int)(mapped >> 1);
                                else
                                    error = (int)((mapped + 1) >> 1);
                            }
                            else if (mapped % 2 == 0)
                            {
                                error = (int)(mapped >> 1);
                            }
                            else
                            {
                                error = -(int)((mapped + 1) >> 1);
                            }
                        }
                        else if (mapped % 2 == 0)
                        {
                            error = (int)(mapped >> 1);
                        }
                        else
                        {
                            error = -(int)((mapped + 1) >> 1);
                        }

                        int errorValue = error;
                        // The sign flips when ra > rb, as for a type 0 interruption in the
                        // single-component decoder.
                        if (ra > rb)
                            error = -error;

                        int sample = (runValue + error * this.nearStep + reconstructionRange) % reconstructionRange;
                        if (sample < -this.near)
                            sample += reconstructionRange;
                        else if (sample > this.maxValue + this.near)
                            sample -= reconstructionRange;

                        if (sample < 0)
                            sample = 0;
                        else if (sample > this.maxValue)
                            sample = this.maxValue;

                        currentLine[position * ScanComponentCount + component] = (ushort)sample;
                        runContext.UpdateRun(errorValue, decoded, 0, this.resetInterval);
                    }

                    // The interruption pixel is complete once all of its components are decoded,
                    // and runIndex then steps down once per run.
                    position++;

                    if (this.runIndex > 0)
                        this.runIndex--;
                }
                else
                {
                    // Regular mode for each component
                    for (int component = 0; component < ScanComponentCount; component++)
                    {
                        int ra = currentLine[position * ScanComponentCount + component - ScanComponentCount];
                        int rc = previousLine[position * ScanComponentCount + component - ScanComponentCount];
                        int rb = previousLine[position * ScanComponentCount + component];
                        // Each component uses the context and sign computed for it before the mode
                        // decision.
                        ContextModel model = contexts[contextIndices[component]];

                        int predicted;
                        if (rc >= Math.Max(ra, rb))
                            predicted = Math.Min(ra, rb);
                        else if (rc <= Math.Min(ra, rb))
                            predicted = Math.Max(ra, rb);
                        else
                            predicted = ra + rb - rc;

                        if (negatives[component])
                            predicted -= model.Bias;
                        else
                            predicted += model.Bias;

                        if (predicted > this.maxValue)
                            predicted = this.maxValue;
                        else if (predicted < 0)
                            predicted = 0;

                        int k = model.ComputeK();
                        int mapped = (int)this.DecodeGolomb(k, this.limitThreshold);

                        int error;
                        if (this.near == 0 && k == 0 && 2 * model.AccumulatedError <= -model.Count)
                        {
                            if ((mapped & 1) > 0)
                                error = (mapped - 1) / 2;
                            else
                                error = -mapped / 2 - 1;
                        }
                        else if ((mapped & 1) == 0)
                        {
                            error = mapped / 2;
                        }
                        else
                        {
                            error = -(mapped + 1) / 2;
                        }

                        model.Update(error, this.nearStep, this.resetInterval);

                        error *= this.near * 2 + 1;
                        if (negatives[component])
                            error = -error;

                        int sample = (predicted + error + reconstructionRange) % reconstructionRange;
                        if (sample < -this.near)
                            sample += reconstructionRange;
                        else if (sample > this.maxValue + this.near)
                            sample -= reconstructionRange;

                        if (sample < 0)
                            sample = 0;
                        else if (sample > this.maxValue)
                            sample = this.maxValue;

                        currentLine[position * ScanComponentCount + component] = (ushort)sample;
                    }

                    position++;
                }
            }

            // Copy the line without the dummy pixels
            Array.Copy(currentLine, ScanComponentCount, output, row * Width * ScanComponentCount, Width * ScanComponentCount);

            // The line buffers swap so that the decoded line becomes the previous line.
            ushort[] swap = currentLine;
            currentLine = previousLine;
            previousLine = swap;
        }

        // For byte frames, the samples are narrowed from the ushort buffer.
        if (bytes != null)
        {
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
        }

        if (words == null)
            DicomMediaUtilities.ReturnArray<ushort>(output);

        DicomMediaUtilities.ReturnArray<ContextModel>(contexts);
    }

    /// <summary>
    /// Decodes a single component scan, lossless or near-lossless.
    /// </summary>
    protected void DecodeWithMode(byte[] bytes, ushort[] words, bool nearLossless)
    {
        // Single-component decoder. In lossless form, nearStep is 1, range is maxValue + 1 and
        // contexts come from ComputeContext. In near-lossless form, NEAR shapes range, contexts
        // and reconstruction.
        ushort[] output = null;

        if (words != null)
        {
            output = words;
        }
        else if (bytes != null)
        {
            output = DicomMediaUtilities.RentArray<ushort>(bytes.Length);
        }

        ushort[] previousLine = new ushort[Width + 2];
        ushort[] currentLine = new ushort[Width + 2];

        if (this.maxValue == 0)
            this.maxValue = (1 << Precision) - 1;

        this.near = SpectralStart;

        if (nearLossless)
        {
            this.nearStep = 2 * this.near + 1;
            this.range = (this.maxValue + 2 * this.near) / this.nearStep + 1;
        }
        else
        {
            // For 8-bit lossless data: range 256, reconstructionRange 256, qbpp 8 and
            // limitThreshold 23.
            this.nearStep = 1;
            this.range = this.maxValue + 1;
        }

        int reconstructionRange = this.range * this.nearStep;
        this.qbpp = DicomMediaUtilities.Log2Floor(this.range - 1) + 1;
        this.bitsPerPixel = Math.Max(2, DicomMediaUtilities.Log2Floor(this.maxValue + 1));
        this.limit = 2 * (this.bitsPerPixel + Math.Max(8, this.bitsPerPixel));
        this.limitThreshold = this.limit - this.qbpp - 1;

        this.InitializeThresholds();

        int initialMagnitude = Math.Max(2, (this.range + 32) / 64);
        ContextModel[] contexts = DicomMediaUtilities.RentArray<ContextModel>(367);
        for (ushort index = 0; index < 365; index++)
            contexts[index] = new ContextModel(initialMagnitude);

        RunContext regularInterrupt = new RunContext(initialMagnitude);
        RunContext matchingInterrupt = new RunContext(initialMagnitude);

        this.runIndex = 0;
        int ra = 0, rb = 0, rc = 0;
        int height = Height;
        int width = Width;

        for (uint row = 0; row < height; row++)
        {
            uint position = 1u;

            // Every line has a dummy sample at both ends.
            currentLine[0] = previousLine[1];
            previousLine[Width + 1] = previousLine[Width];

            while (position <= width)
            {
                ra = currentLine[(int)position - 1];
                rc = previousLine[(int)position - 1];
                rb = previousLine[(int)position];
                int d1 = previousLine[(int)position + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;

                bool negative;
                // ComputeContext puts only a zero gradient in bucket 0, while ComputeContextNear
                // widens that bucket to plus or minus near.
                int context = nearLossless ? this.ComputeContextNear(d1, d2, d3, out negative) : this.ComputeContext(d1, d2, d3, out negative);

                if (context == 364)
                {
                    // Run mode
                    while (this.ReadBits(1) == 1)
                    {
                        // Each 1 bit fills 2^RunOrder[runIndex] samples with ra, cut off at the
                        // line end, and runIndex advances only when the whole segment fit.
                        uint runSize = 1u << RunOrder[this.runIndex];
                        uint count = (uint)Math.Min((long)runSize, width - position + 1L);
                        for (int index = 0; index < count; index++)
                            currentLine[(int)position++] = (ushort)ra;

                        if (runSize == count && this.runIndex < 31)
                            this.runIndex++;

                        if (position > Width)
                            break;
                    }

                    if (position > Width)
                        continue;

                    // Incomplete run
                    uint remainder = this.ReadBits(RunOrder[this.runIndex]);
                    remainder = (uint)Math.Min((long)remainder, width - position);

                    for (int index = 0; index < remainder; index++)
                        currentLine[(int)position++] = (ushort)ra;

                    // Run interruption sample
                    rb = previousLine[(int)position];

                    int interruptType;
                    int runValue;
                    int temp;
                    RunContext runContext;
                    if (Math.Abs(ra - rb) <= this.near)
                    {
                        interruptType = 1;
                        runValue = ra;
                        temp = matchingInterrupt.AccumulatedMagnitude + (matchingInterrupt.Count >> 1);
                        runContext = matchingInterrupt;
                    }
                    else
                    {
                        interruptType = 0;
                        runValue = rb;
                        temp = regularInterrupt.AccumulatedMagnitude;
                        runContext = regularInterrupt;
                    }

                    int k = runContext.ComputeRunK(temp);
                    uint decoded = this.DecodeGolomb(k, this.limit - RunOrder[this.runIndex] - this.qbpp - 2);
                    // decoded + interruptType undoes the encoder's subtraction, and decoded itself
                    // goes to UpdateRun.
                    uint mapped = (uint)(decoded + interruptType);

                    int error;
                    if (mapped == 0)
                    {
                        error = 0;
                    }
                    else if (k == 0)
                    {
                        if (2 * runContext.InterruptCount < runContext.Count)
                        {
                            // Map positive values
                            if (mapped % 2 == 0)
                                error = -(int)(mapped >> 1);
                            else
                                error = (int)((mapped + 1) >> 1);
                        }
                        else if (mapped % 2 == 0)
                        {
                            // Map negative values
                            error = (int)(mapped >> 1);
                        }
                        else
                        {
                            error = -(int)((mapped + 1) >> 1);
                        }
                    }
                    else if (mapped % 2 == 0)
                    {
                        error = (int)(mapped >> 1);
                    }
                    else
                    {
                        error = -(int)((mapped + 1) >> 1);
                    }

                    int errorValue = error;
                    if (interruptType == 0 && ra > rb)
                        error = -error;

                    // In lossless form range is maxValue + 1, so the modulo alone gives a valid
                    // sample and the extra adjustment is skipped. Example with 8-bit samples:
                    // runValue 250 and error 10 give 260 % 256 = 4.
                    int sample = (runValue + error * this.nearStep + reconstructionRange) % reconstructionRange;
                    if (nearLossless)
                    {
                        if (sample < -this.near)
                            sample += reconstructionRange;
                        else if (sample > this.maxValue + this.near)
                            sample -= reconstructionRange;

                        if (sample < 0)
                            sample = 0;
                        else if (sample > this.maxValue)
                            sample = this.maxValue;
                    }

                    currentLine[(int)position++] = (ushort)sample;

                    runContext.UpdateRun(errorValue, decoded, interruptType, this.resetInterval);

                    if (this.runIndex > 0)
                        this.runIndex--;
                }
                else
                {
                    // Regular mode
                    ContextModel model = contexts[context];

                    int predicted;
                    if (rc >= Math.Max(ra, rb))
                        predicted = Math.Min(ra, rb);
                    else if (rc <= Math.Min(ra, rb))
                        predicted = Math.Max(ra, rb);
                    else
                        predicted = ra + rb - rc;

                    if (negative)
                        predicted -= model.Bias;
                    else
                        predicted += model.Bias;

                    if (predicted > this.maxValue)
                        predicted = this.maxValue;
                    else if (predicted < 0)
                        predicted = 0;

                    int k = model.ComputeK();
                    int mapped = (int)this.DecodeGolomb(k, this.limitThreshold);

                    int error;
                    // In lossless form the NEAR test is left out. Otherwise the alternate mapping
                    // needs near 0, k 0 and 2 * AccumulatedError <= -Count.
                    if (nearLossless && this.near == 0 && k == 0 && 2 * model.AccumulatedError <= -model.Count
                        || !nearLossless && k == 0 && 2 * model.AccumulatedError <= -model.Count)
                    {
                        if ((mapped & 1) > 0)
                            error = (mapped - 1) / 2;
                        else
                            error = -mapped / 2 - 1;
                    }
                    else if ((mapped & 1) == 0)
                    {
                        error = mapped / 2;
                    }
                    else
                    {
                        error = -(mapped + 1) / 2;
                    }

                    model.Update(error, this.nearStep, this.resetInterval);

                    // Only the near-lossless form scales the error by nearStep.
                    if (nearLossless)
                        error *= this.near * 2 + 1;

                    if (negative)
                        error = -error;

                    int sample = (predicted + error + reconstructionRange) % reconstructionRange;
                    if (nearLossless)
                    {
                        if (sample < -this.near)
                            sample += reconstructionRange;
                        else if (sample > this.maxValue + this.near)
                            sample -= reconstructionRange;

                        if (sample < 0)
                            sample = 0;
                        else if (sample > this.maxValue)
                            sample = this.maxValue;
                    }

                    currentLine[(int)position++] = (ushort)sample;
                }
            }

            // Copy the line without the dummy samples
            Array.Copy(currentLine, 1, output, row * Width, Width);

            ushort[] swap = currentLine;
            currentLine = previousLine;
            previousLine = swap;
        }

        // Word output was decoded in place. Byte output is narrowed from the pooled buffer, which
        // is then returned with the contexts.
        if (bytes == null)
            return;

        for (int index = 0; index < bytes.Length; index++)
            bytes[index] = (byte)output[index];

        DicomMediaUtilities.ReturnArray<ushort>(output);
        DicomMediaUtilities.ReturnArray<ContextModel>(contexts);
    }

    /// <summary>
    /// Computes the default thresholds T1, T2 and T3 where they are not set.
    /// </summary>
    void InitializeThresholds()
    {
        // For maxValue of 128 or more, the defaults scale with factor = (min(maxValue, 4095) +
        // 128) / 256. For 8-bit lossless data, factor 1 gives T1 3, T2 7 and T3 21. For 12-bit
        // data, factor 16 gives 18, 67 and 276.
        if (this.maxValue >= 128)
        {
            int factor = (Math.Min(this.maxValue, 4095) + 128) / 256;
            if (this.threshold1 == 0)
                this.threshold1 = (ushort)this.ClampThreshold((factor + 2) + 3 * this.near, this.near + 1);

            if (this.threshold2 == 0)
                this.threshold2 = (ushort)this.ClampThreshold(factor * 4 + 3 + 5 * this.near, this.threshold1);

            if (this.threshold3 == 0)
                this.threshold3 = (ushort)this.ClampThreshold(factor * 17 + 4 + 7 * this.near, this.threshold2);
        }
        else
        {
            // Below 128, the defaults shrink with factor = 256 / (maxValue + 1), with floors of 2,
            // 3 and 4. For maxValue 63, factor 4 gives 2, 3 and 5.
            int factor = 256 / (this.maxValue + 1);
            if (this.threshold1 == 0)
                this.threshold1 = (ushort)this.ClampThreshold(Math.Max(2, 3 / factor + 3 * this.near), this.near + 1);

            if (this.threshold2 == 0)
                this.threshold2 = (ushort)this.ClampThreshold(Math.Max(3, 7 / factor + 5 * this.near), this.threshold1);

            if (this.threshold3 == 0)
                this.threshold3 = (ushort)this.ClampThreshold(Math.Max(4, 21 / factor + 7 * this.near), this.threshold2);
        }
    }

    /// <summary>
    /// Limits a threshold value to the range from the minimum to MAXVAL.
    /// </summary>
    /// <returns>
    /// Threshold value.
    /// </returns>
    int ClampThreshold(
        int value,           // threshold value
        int minimum)         // lower limit
    {
        // A value above maxValue or below the minimum is replaced by the minimum, not by the
        // nearer bound. Each computed threshold uses the previous one as its minimum, so defaults
        // computed here never fall below the threshold before them.
        if (value > this.maxValue || value < minimum)
            return minimum;
        else
            return value;
    }

    /// <summary>
    /// Compute context from local gradients, taking NEAR into account.
    /// See Alg (A.10) in Standard ITU-T.87 (E)
    /// </summary>
    int ComputeContextNear(
        int d1,
        int d2,
        int d3,
        out bool negative)
    {
        // Three gradients in -4..4 form q = 81 * q1 + 9 * q2 + q3 + 364, which lies in 0..728,
        // with 364 meaning all zero. Values of 364 or more are mirrored to 728 - q and flagged not
        // negative. Example: q1 0, q2 1 and q3 -2 give 371, returned as 357; q2 -1 and q3 2 give
        // 357 flagged negative.
        int q1 = this.QuantizeGradientNear(d1);
        int q2 = this.QuantizeGradientNear(d2);
        int q3 = this.QuantizeGradientNear(d3);

        int q = q1 * 9 * 9 + q2 * 9 + q3 + 364;

        if ((negative = (q < 364)) == false)
            q = 728 - q;

        return q;
    }

    /// <summary>
    /// Compute context from local gradients.
    /// See Alg (A.10) in Standard ITU-T.87 (E)
    /// </summary>
    int ComputeContext(
        int d1,
        int d2,
        int d3,
        out bool negative)
    {
        // Same index and mirroring as ComputeContextNear, but the gradients are quantized by
        // QuantizeGradient.
        int q1 = this.QuantizeGradient(d1);
        int q2 = this.QuantizeGradient(d2);
        int q3 = this.QuantizeGradient(d3);

        int q = q1 * 9 * 9 + q2 * 9 + q3 + 364;

        if ((negative = (q < 364)) == false)
            q = 728 - q;

        return q;
    }

    /// <summary>
    /// Maps a local gradient to 9 quantized values, taking NEAR into account.
    /// </summary>
    int QuantizeGradientNear(int gradient)
    {
        // Buckets are symmetric around zero: a magnitude of at most near gives 0, below T1 gives
        // ±1, below T2 ±2, below T3 ±3, and anything else ±4. With T1 3, T2 7, T3 21 and near 0, a
        // gradient of 5 gives 2 and -3 gives -2.
        if (gradient <= -this.threshold3)
            return -4;
        if (gradient <= -this.threshold2)
            return -3;
        if (gradient <= -this.threshold1)
            return -2;
        if (gradient < -this.near)
            return -1;
        if (gradient <= this.near)
            return 0;
        if (gradient < this.threshold1)
            return 1;
        if (gradient < this.threshold2)
            return 2;
        if (gradient < this.threshold3)
            return 3;

        return 4;
    }

    /// <summary>
    /// Maps a local gradient to 9 quantized values.
    /// </summary>
    int QuantizeGradient(int gradient)
    {
        // Case by case, this gives the same bucket as QuantizeGradientNear with near 0, where only
        // an exact zero maps to 0.
        if (gradient == 0)
            return 0;

        if (gradient < 0)
        {
            if (gradient > -this.threshold1) return -1;
            else if (gradient > -this.threshold2) return -2;
            else if (gradient > -this.threshold3) return -3;
            else return -4;
        }

        if (gradient < this.threshold1) return 1;
        else if (gradient < this.threshold2) return 2;
        else if (gradient < this.threshold3) return 3;
        else return 4;
    }

    /// <summary>
    /// Counts the leading zero bits of a 32 bit value.
    /// </summary>
    int CountLeadingZeros(uint value)
    {
        // These shifts copy the highest set bit into every lower position, so the result depends
        // only on where that bit is.
        value |= (value >> 1);
        value |= (value >> 2);
        value |= (value >> 4);
        value |= (value >> 8);
        value |= (value >> 16);

        // These steps multiply by a constant using shifts and subtractions. The top six bits of
        // the 32-bit product pick one of the 64 LeadingZeroTable entries.
        value = (value << 3) - value;
        value = (value << 8) - value;
        value = (value << 8) - value;
        value = (value << 8) - value;

        return LeadingZeroTable[value >> 26];
    }

    /// <summary>
    /// Decodes a limited length Golomb code.
    /// </summary>
    uint DecodeGolomb(int k, int limitValue)
    {
        // The prefix is the number of zeros at the top of the left-aligned BitBuffer, and
        // consuming prefix + 1 bits removes the zeros and the terminating 1. Example: the bits
        // 0001 01 with k 2 give prefix 3 and value (3 << 2) + 1 = 13.
        int prefix = this.CountLeadingZeros(BitBuffer);

        if (prefix < 24)
        {
            this.FillBitBuffer2(prefix + 1);
        }
        else
        {
            // A prefix of 24 or more can run past the filled part of the buffer, so 24 zeros are
            // consumed and counting restarts. Past 48 zeros, the rest is read one bit at a time.
            this.FillBitBuffer2(24);
            prefix = 24 + this.CountLeadingZeros(BitBuffer);
            if (prefix < 48)
                this.FillBitBuffer2(prefix - 23);
            else
            {
                this.FillBitBuffer2(24);

                for (prefix = 48; (this.ReadBits(1) == 0); prefix++)
                    ;
            }
        }

        // A prefix at or above limitValue marks an escape: the next qbpp bits plus one give the
        // value, undoing EncodeMappedError's mapped - 1.
        if (prefix >= limitValue)
            return this.ReadBits(this.qbpp) + 1U;
        else
            return (uint)((prefix << k) + this.ReadBits(k));
    }
    #endregion
}
