/*
 * Encodes and decodes JPEG-LS image data. The encoder writes one non-interleaved scan per
 * component, using context modeling, MED prediction, run mode and limited-length Golomb codes. The
 * decoder reads non-interleaved, line-interleaved and sample-interleaved scans. Encoding starts at
 * Write, which calls Setup, the header writers and WriteScan for each component; WriteScan emits
 * its bits through AppendToBitStream, which stuffs a zero bit after every 0xFF byte. Decoding
 * starts at ReadDataStream, which picks a scan reader; the readers pull bits through GetBits and
 * ReadGolombValue, both backed by UsedBitsLS. Coding parameters such as MAXVAL, NEAR, RANGE, qbpp,
 * LIMIT, the thresholds, RESET and RUNindex are shared instance fields, most of them recomputed at
 * the start of each scan, so scans on one instance must run one after another.
 */
namespace WelroVo.InternalCodecs.JPEG
{
    using System;
    using System.Buffers;
    using System.IO;
    using System.Threading.Tasks;
    using WelroVo.Codecs;

    /// <summary>
    /// Holds the coding state that the scan routines share: limits, thresholds, the run index and
    /// the bit-unstuffing flag.
    /// </summary>
    internal class JPEG_LS : JPEG_Base
    {
        /// <summary>
        /// Bounds for the bias correction value C that Context.UpdateNormal keeps, so C stays
        /// within a signed byte range.
        /// </summary>
        private const int MIN_C = -128;
        private const int MAX_C = 127;

        /// <summary>
        /// Run-length order for each RUNindex. In run mode each 1 bit stands for 1 &lt;&lt;
        /// J[RUNindex] repeated samples, and the remainder after a 0 bit is sent in J[RUNindex]
        /// bits. RUNindex is kept between 0 and 31, so it always indexes this 32-entry table.
        /// </summary>
        private static readonly int[] J = new int[] { 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

        private static readonly int u = 99;                    // undefined value
        /// <summary>
        /// Sixty-four-entry lookup used only by Log2, indexed by the top six bits of the value that
        /// Log2 builds.
        /// </summary>
        private static readonly int[] table = new int[]
                    {
                        32, 31,  u, 16,  u, 30,  3,  u,
                         15,  u,  u,  u, 29, 10,  2,  u,
                          u,  u, 12, 14, 21,  u, 19,  u,
                          u, 28,  u, 25,  u,  9,  1,  u,
                         17,  u,  4,  u,  u,  u, 11,  u,
                         13, 22, 20,  u, 26,  u,  u, 18,
                          5,  u,  u, 23,  u, 27,  u,  6,
                          u, 24,  7,  u,  8,  u,  0,  u
                    };

        /// <summary>
        /// Set by UsedBitsLS after a 0xFF data byte, so that the next byte contributes only seven
        /// bits. It persists across calls because that next byte may be read during a later refill.
        /// </summary>
        private bool LastWasFF = false;                  // last byte was $FF (*not* which byte repeated now!)

        /// <summary>
        /// Zero means not yet known; every scan routine then uses (1 &lt;&lt; P) - 1, for example
        /// 4095 for a P of 12. ReadLse can set it from a preset-parameters segment.
        /// </summary>
        private int MAXVAL;                           // maximum allowed sample value
        /// <summary>
        /// Computed as (MAXVAL + 2*NEAR)/(2*NEAR + 1) + 1: 256 for MAXVAL 255 with NEAR 0, and 52
        /// with NEAR 2.
        /// </summary>
        private int RANGE;                            // dynamic range of absolute values of prediction error

        /// <summary>
        /// Set to 2*(bpp + max(8, bpp)), so 32 when bpp is 8. Unary prefixes that reach the limits
        /// derived from it switch to the escape form in MappedErrorEncoding and ReadGolombValue.
        /// </summary>
        private int LIMIT;                            // the glimit used for lossless operation checks
        /// <summary>
        /// Allowed reconstruction error per sample. It is copied from Ss at each scan start; 0
        /// means lossless.
        /// </summary>
        private byte NEAR;
        /// <summary>
        /// Quantization step 2*NEAR + 1, which is also the factor Context.UpdateNormal applies to
        /// B.
        /// </summary>
        private int Near2Plus1;
        private int qbpp;                             // bits needed to represent all possible errors
        private int bpp;                              // bits needed to represent the max range
        /// <summary>
        /// Set only by the decoder scan routines, where it is the escape threshold for regular-mode
        /// Golomb codes.
        /// </summary>
        private int ReducedLimit;                     //  glimit - qbpp - 1;
        /// <summary>
        /// Raised by one for each complete run chunk, up to 31, and lowered by one after each run
        /// interruption. The line-interleaved reader saves and restores it per component.
        /// </summary>
        private int RUNindex;                         // the current run pointer value, initialized to 0.
        /// <summary>
        /// Gradient thresholds for QuantGradient and QuantGradientLS. Zero means SetThresholds
        /// fills in a default; once set they stay, so later scans on the same instance keep them.
        /// </summary>
        private ushort T1;
        private ushort T2;
        private ushort T3;
        /// <summary>
        /// When a context's count N reaches this value, its sums are halved. It is 64 unless an LSE
        /// segment gives a nonzero value.
        /// </summary>
        private int RESET = 64;

        /// <summary>
        /// One-byte scratch buffer for the reads in UsedBitsLS.
        /// </summary>
        private readonly byte[] _byteBuffer = new byte[1];

        /// <summary>
        /// Decoding constructor; coding parameters come later from the stream headers and any LSE
        /// segment.
        /// </summary>
        public JPEG_LS(Stream inputStream, Array OutputArray, ReadBehaviours ReadBehaviour)
            : base(inputStream, OutputArray, ReadBehaviour)
        {

        }

        /// <summary>
        /// Encoding constructor. Threshold values of 0 leave the choice of defaults to
        /// SetThresholds at scan time, and every scan routine reloads NEAR from Ss.
        /// </summary>
        public JPEG_LS(Array InputArray, Stream outputStream, JpegLSCompressionOptions options, WriteBehaviours WriteBehaviour)
            : base(InputArray, outputStream, WriteBehaviour)
        {
            // these two are identical (but not for JPEG LOSSY)
            NEAR = Ss = options.Near;
            // The casts keep only the low 16 bits of each threshold option.
            T1 = (ushort)options.Threshold1;
            T2 = (ushort)options.Threshold2;
            T3 = (ushort)options.Threshold3;
        }

        /// <summary>
        /// Only the JPEG-LS start-of-frame marker is accepted by this codec.
        /// </summary>
        protected override JpegMarker[] ExpectedSOF
        {
            get { return new[] { JpegMarker.M_SOF55 }; }
        }

        /// <summary>
        /// Parses an LSE segment after its marker: the 16-bit length, an ID byte, and then a body
        /// for IDs 1 and 2. Other IDs leave the rest of the segment unread here.
        /// </summary>
        protected override void ReadLse()
        {
            // The length counts its own two bytes and the ID byte, which is why a mapping table
            // body is LSE - 3 bytes long.
            var LSE = ReadUShort();
            var aInt = inputReader.ReadByte();

            // ID 1 carries preset coding parameters that override the defaults the scan routines
            // would compute. A MAXVAL of 0 still lets them fall back to (1 << P) - 1.
            if (aInt == 1)
            {
                MAXVAL = ReadUShort();
                T1 = ReadUShort();
                T2 = ReadUShort();
                T3 = ReadUShort();
                // A stored RESET of 0 means the default, which is restored as 64.
                RESET = ReadUShort();
                if (RESET == 0)
                    RESET = 64;
            }
            else if (aInt == 2)
            {
                // The mapping table bytes are read so that the stream position moves past them;
                // the array itself is not kept.
                int mappingTableLength = LSE - 3;
                byte[] mappingTable = new byte[mappingTableLength];
                inputReader.Read(mappingTable, 0, mappingTableLength);
            }
        }

        /// <summary>
        /// Writes a preset-parameters LSE segment: ID 1, MAXVAL 0, the three thresholds and RESET
        /// 0. A reader like ReadLse therefore keeps its computed MAXVAL and uses a RESET of 64. The
        /// 13 passed with the marker equals 2 length bytes, 1 ID byte and five 16-bit fields.
        /// </summary>
        internal void WriteLse()
        {
            SendMarker(FrameType, 13);
            WriteByte(1);
            WriteShort(0);
            WriteShort(T1);
            WriteShort(T2);
            WriteShort(T3);
            WriteShort(0);
        }

        /// <summary>
        /// Produces a complete stream. Setup fills the frame and scan tables, then SOI and SOF are
        /// written, then one SOS and one non-interleaved scan for each of the Ns components, then
        /// EOI. The outer loop runs its body once.
        /// </summary>
        public void Write()
        {
            while (true)
            {
                Setup();
                WriteSOIAndComments();
                WriteSOF();

                byte n = 0;
                while (true)
                {
                    if (n >= Ns)
                        break;

                    // Component n is written as scan n with selector n, matching the identity
                    // tables built by Setup.
                    WriteSOS(n, n);
                    WriteDataStream(n);
                    n++;
                }

                WriteEOI(true);
                return;
            }
        }

        /// <summary>
        /// Each scan is encoded and then flushed before the caller writes the next header.
        /// </summary>
        protected override void WriteDataStream(byte c)
        {
            WriteScan(InputByteArray, InputShortArray, c);
            FlushOutput(0);
        }

        /// <summary>
        /// Describes every component j with id j, sampling factors 1 and quantization table 0. It
        /// makes scan selector j point at component j, with table selectors j and 0, and marks the
        /// frame as JPEG-LS.
        /// </summary>
        protected void Setup()
        {
            byte j;

            FrameType = JpegMarker.M_SOF55;

            C = Utils.NewByte(Nf);
            H = Utils.NewByte(Nf);
            V = Utils.NewByte(Nf);
            Tq = Utils.NewByte(Nf);

            j = 0;
            while (true)
            {
                if (j >= Nf)
                {
                    // The scan arrays are sized by Ns but filled for Nf entries, so this step
                    // needs Ns to be at least Nf.
                    Cs = Utils.NewByte(Ns);
                    Td = Utils.NewByte(Ns);
                    Ta = Utils.NewByte(Ns);
                    j = 0;
                    while (true)
                    {
                        if (j >= Nf)
                        {
                            return;
                        }
                        Cs[j] = j;
                        Td[j] = j;
                        Ta[j] = 0;

                        j = (byte)(j + 1);
                    }
                }
                C[j] = j;
                H[j] = 1;
                V[j] = 1;
                Tq[j] = 0;

                j = (byte)(j + 1);
            }
        }

        /// <summary>
        /// Decodes one scan into the output array. Ss is the NEAR value and Se selects the
        /// interleave mode: 0 without subsampling goes to ReadScanMono, 1 to line interleaving and
        /// 2 to sample interleaving. Anything else, including Se 0 with subsampling, raises
        /// DicomException 558. When the scan does not carry the frame's components in frame order,
        /// it decodes into a scratch array and scatters the samples afterwards.
        /// </summary>
        protected override void ReadDataStream()
        {
            bool interleaved = true;
            byte[] bArray;
            ushort[] sArray;

            // Decoding goes straight into the output only when the scan holds all frame components
            // and each selector equals the frame id at the same position. A single-component frame
            // with Ns of 1 always counts as in order.
            if (Ns >= Nf)
            {
                if (Nf > 1)
                {
                    for (int j = 0; j < Ns; j++)
                    {
                        if (Cs[j] != C[j])
                        {
                            interleaved = false;
                        }
                    }
                }
            }
            else
            {
                interleaved = false;
            }

            bArray = null;
            sArray = null;

            if (!interleaved)
            {
                if (OutputShortArray != null)
                {
                    // The scratch array holds X*Y samples for each of the Ns scan components, with
                    // sample i of scan component p at i*Ns + p.
                    sArray = Utils.NewUshort(X * Y * Ns);
                }
                else
                {
                    bArray = Utils.NewByte(X * Y * Ns);
                }
            }
            else
            {
                bArray = OutputByteArray;
                sArray = OutputShortArray;
            }

            if (Se == 0 && HMax == 1 && VMax == 1)
            {
                // A nonzero Ss means near-lossless, which needs NEAR quantization and clamping; an
                // Ss of 0 takes the lossless path.
                if (Ss != 0)
                {
                    ReadScanMono(bArray, sArray, true);
                }
                else
                {
                    ReadScanMono(bArray, sArray, false);
                }
            }
            else if (Se == 1)
            {
                ReadScanInterleavedLines(bArray, sArray);
            }
            else if (Se == 2)
            {
                ReadScanInterleavedSamples(bArray, sArray);
            }
            else
            {
                throw new DicomException(558, (long)Se);
            }

            if (!interleaved)
            {
                // Each scan component is matched to the frame component with the same id; the last
                // match wins, and a selector with no match is skipped. Samples move from stride Ns
                // to stride Nf. For example, with frame ids 0, 1 and 2 and a scan holding only id
                // 2, sample i lands at i*3 + 2.
                for (int p = 0; p < Ns; p++)
                {
                    int component = -1;
                    for (int m = 0; m < Nf; m++)
                    {
                        if (C[m] == Cs[p])
                        {
                            component = m;
                        }
                    }

                    if (component == -1)
                        continue;

                    if (OutputShortArray != null)
                    {
                        for (int i = 0; i < X * Y; i++)
                        {
                            OutputShortArray[i * Nf + component] = sArray[i * Ns + p];
                        }
                    }
                    else
                    {
                        for (int i = 0; i < X * Y; i++)
                        {
                            OutputByteArray[i * Nf + component] = bArray[i * Ns + p];
                        }
                    }
                }
            }

            // Al is the point transform: samples are scaled back up by 1 << Al, for example by 4
            // for an Al of 2. The compound assignment truncates each product to the array's
            // element type.
            if (Al == 0)
                return;

            byte localAl = (byte)(1 << Al);
            if (OutputShortArray != null)
            {
                for (int o = 0; o < X * Y * Ns; o++)
                {
                    OutputShortArray[o] *= localAl;
                }
            }
            else
            {
                for (int n = 0; n < X * Y * Ns; n++)
                {
                    OutputByteArray[n] *= localAl;
                }
            }
        }

        /// <summary>
        /// The base class routes bit consumption here, so every read follows the JPEG-LS unstuffing
        /// rules.
        /// </summary>
        internal override void UsedBits(int n)
        {
            UsedBitsLS(n);
        }
        /// <summary>
        /// Consumes n bits from the top of the 32-bit buffer and refills it from the input.
        /// bufferbitsin is the shift at which the next byte enters. Each byte lowers it by 8, or by
        /// 7 when the byte follows a 0xFF, and reading stops once it is zero or below.
        /// </summary>
        internal void UsedBitsLS(int n)
        {
            buffer <<= n;
            bufferbitsin += n;

            while (bufferbitsin > 0)
            {
                inputReader.Read(_byteBuffer, 0, 1);
                int c = _byteBuffer[0];
                int k = 8;
                // After a 0xFF, the byte's top bit is a stuffed zero. Shifting the byte left by
                // one and counting only seven bits lets the next byte overwrite that bit, so it
                // drops out of the data.
                if (LastWasFF)
                {
                    k = 7;
                    c <<= 1;
                }
                LastWasFF = false;
                // A 0xFF followed by a byte of 0x80 or more is a marker, because AppendToBitStream
                // never lets a data byte after 0xFF reach 0x80. Both bytes are pushed back for the
                // marker parser and filling stops. Up to 24 missing bits are tolerated at the end
                // of a scan; more raise DicomException 723.
                if (c == 0xff)
                {
                    inputReader.Read(_byteBuffer, 0, 1);

                    if (_byteBuffer[0] >= 0x80)          // /* marker */
                    {
                        inputReader.Position -= 2;  // unreadmarker!

                        if (bufferbitsin > 24)
                        {
                            throw new DicomException(723);
                        }
                        return;
                    }
                    // A data byte after 0xFF is put back, to be read on the next pass with
                    // LastWasFF set.
                    inputReader.Position--;
                    LastWasFF = true;
                }
                buffer += (uint)(c << bufferbitsin);
                bufferbitsin -= k;
            }
        }

        /// <summary>
        /// Returns the top n bits of buffer as an unsigned value and consumes them. The guard for n
        /// of 0 matters because C# masks a 32-bit shift count to five bits, so buffer &gt;&gt; 32
        /// would return the whole buffer rather than 0.
        /// </summary>
        private uint GetBits(int n)
        {
            if (n == 0) return 0;

            uint temp = buffer >> (32 - n);

            UsedBits(n);

            return temp;
        }

        /// <summary>
        /// Encodes one non-interleaved scan of component c. Each line is copied into Rb and coded
        /// left to right against the reconstructed line above in Rd. Each coded sample in Rb is
        /// replaced by the value the decoder will rebuild, so both sides predict from the same data
        /// even when NEAR is above 0. Rb and Rd swap after each line. Regular samples use one of
        /// 365 contexts, and flat neighbourhoods switch to run mode.
        /// </summary>
        protected void WriteScan(byte[] InputByteArray, ushort[] InputShortArray, byte c)
        {
            // SPACE is the index ComputeGradients returns when all three quantized gradients are 0
            // (0*81 + 0*9 + 0 + 364 = 364, which folds onto itself); that index selects run mode.
            const int SPACE = 364;
            Context[] context;
            TerminationContext RItypeContext1;

            // to allow parallelisation
            ushort[] srcArray = null;
            bool needsToBeReturned = false;
            // Byte input is widened in parallel into a pooled ushort array, so one code path
            // serves both sample sizes. The pooled array can be longer than requested; only its
            // first InputByteArray.Length entries are filled.
            if (InputByteArray != null)
            {
                needsToBeReturned = true;
                srcArray = ArrayPool<ushort>.Shared.Rent(InputByteArray.Length);
                Parallel.For(0, InputByteArray.Length, i => { srcArray[i] = InputByteArray[i]; });
            }
            else if (InputShortArray != null)
            {
                srcArray = InputShortArray;
            }

            // line buffers
            ushort[] Rb = new ushort[X + 2];
            // Rb and Rd have X + 2 slots: index 0 is the left border, X + 1 the right border, and
            // samples sit at 1..X. Both start at zero, so the first line is predicted from a line
            // of zeros.
            ushort[] Rd = new ushort[X + 2];

            if (MAXVAL == 0)
                MAXVAL = (1 << P) - 1;

            NEAR = Ss;
            Near2Plus1 = 2 * NEAR + 1;

            // Example: MAXVAL 255 with NEAR 0 gives RANGE 256, and RESET1 = max(2, 288/64) = 4.
            RANGE = (MAXVAL + 2 * NEAR) / Near2Plus1 + 1;
            qbpp = Utils.Log2(RANGE - 1) + 1;
            bpp = Math.Max(2, Utils.Log2(MAXVAL + 1));
            LIMIT = 2 * (bpp + Math.Max(8, bpp));

            SetThresholds();

            // RESET1 is the starting A of every context and is at least 2.
            int RESET1 = Math.Max(2, (RANGE + 32) / 64);

            // The rented array is longer than needed. Entries 0..SPACE are created fresh for this
            // scan, so no statistics carry over between scans.
            context = Utils.RentArray<Context>(SPACE + 3);
            for (ushort k = 0; k <= SPACE; k++)
            {
                context[k] = new Context(RESET1);
            }

            RItypeContext1 = new TerminationContext(RESET1);
            TerminationContext RItypeContext2 = new TerminationContext(RESET1);

            // RUNindex restarts at 0 for each scan.
            RUNindex = 0;

            int ra = 0, rb = 0, rd = 0;

            ushort nLines, nPixels;
            ushort A, C;

            nLines = Y;
            nPixels = X;
            A = (ushort)MAXVAL;
            // These locals hide the class members of the same names. C masks each input sample to
            // P bits and A clamps it to MAXVAL; for example, with P of 12 the value 0x1234 becomes
            // 0x234.
            C = (ushort)((1 << P) - 1);

            for (uint nLine = 0; nLine < nLines; nLine++)
            {
                // Samples are stored pixel-interleaved: component c of pixel n on line nLine sits
                // at (nLine*X + n)*V3 + V5. For c of 0 and Ns of 1, the chosen 1 and 0 equal Ns
                // and c.
                ushort V3 = (c != 0 || Ns != 1) ? (ushort)Ns : (ushort)1;
                ushort V5 = (c != 0 || Ns != 1) ? (ushort)c : (ushort)0;

                for (int nPel = 0; nPel < nPixels; nPel++)
                {
                    Rb[nPel + 1] = Math.Min((ushort)(srcArray[(nLine * X + nPel) * V3 + V5] & C), A);
                }
                // The left border takes the first sample of the line above. The right border above
                // repeats the last sample of that line, as the decoders also do.
                Rb[0] = Rd[1];
                Rd[X + 1] = Rd[nPixels]; // Rd(nPixels + 1) = Rd(nPixels)

                uint ItemN = 1;
                while (ItemN <= nPixels)
                {
                    // Names differ from the decoders: rb is the left neighbour (decoder ra), ra
                    // the upper-left (decoder rc) and rd the sample above (decoder rb). The
                    // gradients are above-right minus above, above minus upper-left, and
                    // upper-left minus left.
                    rb = Rb[ItemN - 1];
                    ra = Rd[ItemN - 1];
                    rd = Rd[(int)ItemN];

                    int D1 = Rd[ItemN + 1] - (int)rd;
                    int D2 = rd - ra;
                    int D3 = ra - rb;

                    int q = ComputeGradients(D1, D2, D3, out var SIGN);

                    // Run mode extends while each sample is within NEAR of the left value rb. It
                    // overwrites run samples with rb because that is what the decoder rebuilds,
                    // and stops at the first differing sample or past the line end at nPixels + 1.
                    if (q == SPACE)
                    {
                        // Run-length state (regular)
                        uint runStart = ItemN;
                        while (Math.Abs(Rb[ItemN] - (ushort)(rb)) <= NEAR &&
                               ItemN <= nPixels)
                        {
                            Rb[ItemN++] = (ushort)rb;
                        }
                        var runlength = (int)(ItemN - runStart);

                        // The EOL flag lets EncodeRunPixels close a run that reaches the line end
                        // without writing the remainder field.
                        EncodeRunPixels(runlength, (ItemN == nPixels + 1));
                        // A run that stops before the line end is followed by one interruption
                        // sample. It is coded against the sample above (RItype 0) or, when left
                        // and above are within NEAR, against the left sample (RItype 1).
                        if (ItemN != nPixels + 1) // Not EOL
                        {
                            rd = Rd[(int)ItemN];
                            int RItype = 0;

                            if (Math.Abs(rb - rd) <= NEAR)
                            {
                                RItype = 1;
                            }

                            int Rx = rd;
                            if (RItype == 1)
                            {
                                Rx = rb;
                            }

                            int Errval = Rb[ItemN] - Rx;
                            int sign = 1;

                            // For RItype 0 the error is negated when left exceeds above, mirroring
                            // the decoders' negation when ra > rb.
                            if (RItype == 0 && rb > rd)
                            {
                                Errval *= -1;
                                sign = -1;
                            }

                            // 4.7.3 Error value quantization
                            int Ix = 0;
                            // Near-lossless quantization: a positive error becomes (Errval +
                            // NEAR)/(2*NEAR + 1), so 7 with NEAR 2 becomes 9/5 = 1. The
                            // reconstructed Ix is clamped to 0..MAXVAL and replaces the sample.
                            if (NEAR > 0)
                            {
                                // quantize prediction error
                                if (Errval > 0)
                                {
                                    Errval = ((Errval + NEAR) / (2 * NEAR + 1));
                                }
                                else
                                {
                                    Errval = -(NEAR - Errval) / (2 * NEAR + 1);
                                }
                                // Dequantize
                                Ix = Rx + sign * Errval * (2 * NEAR + 1);
                                if (Ix < 0)
                                {
                                    Ix = 0;
                                }
                                else if (Ix > MAXVAL)
                                {
                                    Ix = MAXVAL;
                                }
                            }
                            else
                            {
                                Ix = Rb[ItemN];
                            }

                            // Modulo reduction into about -RANGE/2..RANGE/2: with RANGE 256, -200
                            // becomes 56 and 200 becomes -56. The decoders undo this with their
                            // modulo RANGE2 step.
                            if (Errval < 0)
                            {
                                Errval += RANGE;
                            }
                            if (Errval >= (RANGE + 1) / 2)
                            {
                                Errval = Errval - RANGE;
                            }

                            // 4.6.1.2 Encoding Mapped Errors
                            TerminationContext RItypeContext;
                            // RItype 1 uses the second termination context and adds N/2 to A when
                            // choosing k, as the decoders do.
                            int Q;
                            if (RItype == 0)
                            {
                                Q = RItypeContext1.A;
                                RItypeContext = RItypeContext1;
                            }
                            else
                            {
                                Q = RItypeContext2.A + (RItypeContext2.N >> 1);
                                RItypeContext = RItypeContext2;
                            }

                            int temp = RItypeContext.k(Q);
                            int Map = 0;

                            // Map picks which of the two codes for a magnitude is used, from the
                            // sign, k, and whether negative errors (Nn) are fewer than half of N.
                            // The decoders recover the choice from the parity of EMErrval +
                            // RItype.
                            if ((temp == 0) && (Errval > 0) && (2 * RItypeContext.Nn < RItypeContext.N))
                                Map = 1;
                            else if ((Errval < 0) && (2 * RItypeContext.Nn >= RItypeContext.N))
                                Map = 1;
                            else if ((Errval < 0) && (temp != 0))
                                Map = 1;

                            // Example: Errval -3 with RItype 0 and Map 1 gives 2*3 - 0 - 1 = 5. A
                            // decoder sees 5 as odd and, with k above 0, gets -3.
                            uint EMErrval = (uint)(2 * Math.Abs(Errval) - RItype - Map);

                            // 4.6.2.2 Encoding the mapped errors
                            MappedErrorEncoding(temp, (int)EMErrval, LIMIT - J[RUNindex + 1] - 1);
                            //Update the context

                            RItypeContext.Update(Errval, EMErrval, RItype, RESET);

                            // output x
                            Rb[ItemN] = (ushort)Ix;
                            ItemN++;
                        }
                    }
                    else
                    {
                        // regular      
                        Context RAContext = context[q];

                        int Px;

                        // 4.3.1 MED-predictor
                        if (ra >= Math.Max(rb, rd))
                        {
                            Px = Math.Min(rb, rd);
                        }
                        else if (ra <= Math.Min(rb, rd))
                        {
                            Px = Math.Max(rb, rd);
                        }
                        else
                        {
                            Px = rb + rd - ra;
                        }

                        if (SIGN)
                        {
                            Px -= RAContext.C;
                        }
                        else
                        {
                            Px += RAContext.C;
                        }

                        // The bias-corrected prediction is clamped to 0..MAXVAL.
                        if (Px > MAXVAL)
                        {
                            Px = MAXVAL;
                        }
                        else if (Px < 0)
                        {
                            Px = 0;
                        }

                        // 4.5.2.1.4 Error value
                        int Errval = Rb[ItemN] - Px;
                        if (SIGN)
                        {
                            Errval = -Errval;
                        }

                        // 4.7.3 Error value quantization
                        int Rx;
                        // With NEAR 0 the reconstructed value is the sample itself. Otherwise it
                        // is the prediction plus the quantized error times 2*NEAR + 1, signed back
                        // and clamped.
                        if (NEAR == 0)
                        {
                            Rx = Rb[ItemN];
                        }
                        else
                        {
                            if (Errval > 0)
                            {
                                Errval = (Errval + NEAR) / (2 * NEAR + 1);
                            }
                            else
                            {
                                Errval = -(NEAR - Errval) / (2 * NEAR + 1);
                            }
                            Rx = Px + Errval * (2 * NEAR + 1) * (SIGN ? -1 : 1);
                            if (Rx < 0)
                            {
                                Rx = 0;
                            }
                            else if (Rx > MAXVAL)
                            {
                                Rx = MAXVAL;
                            }
                        }

                        if (Errval < 0)
                        {
                            Errval += RANGE;
                        }
                        if (Errval >= (RANGE + 1) / 2)
                        {
                            Errval -= RANGE;
                        }

                        // 4.5.4.2 Golomb coding
                        int temp = RAContext.k();

                        uint eMErrval;
                        // Errors map to non-negative codes in the order 0, -1, 1, -2, ..., so 3
                        // gives 6 and -3 gives 5. In the lossless case with k 0 and 2B <= -N the
                        // order is swapped, so 3 gives 7 and -3 gives 4; the decoders test the
                        // same condition.
                        if ((NEAR == 0) && (temp == 0) && (2 * RAContext.B <= -RAContext.N))
                        {
                            if (Errval >= 0)
                            {
                                eMErrval = (uint)(2 * Errval + 1);
                            }
                            else
                            {
                                eMErrval = (uint)(-2 * (Errval + 1));
                            }
                        }
                        else if (Errval >= 0)
                        {
                            eMErrval = (uint)(2 * Errval);
                        }
                        else
                        {
                            eMErrval = (uint)(-2 * Errval - 1);
                        }

                        // Regular-mode codes escape when the unary part reaches LIMIT - qbpp - 1,
                        // the ReducedLimit the decoders use.
                        MappedErrorEncoding(temp, (int)eMErrval, LIMIT);

                        // Update the context      
                        RAContext.UpdateNormal(Errval, Near2Plus1, RESET);

                        // output x
                        Rb[ItemN] = (ushort)Rx;
                        ItemN += 1;
                    }
                }
                // After the swap, Rd holds the reconstructed line used to predict the next line.
                Utils.Swap(ref Rb, ref Rd);
            }
            // Only the array rented here goes back to the pool; caller-supplied short input is
            // left alone.
            if (needsToBeReturned)
            {
                ArrayPool<ushort>.Shared.Return(srcArray);
            }
            Utils.ReturnArray(context);
        }

        /// <summary>
        /// Writes a run length in run mode. Each 1 bit covers 1 &lt;&lt; J[RUNindex] samples and
        /// raises RUNindex. Other runs end with a 0 and the leftover in J[RUNindex] bits, then
        /// RUNindex drops by one. Example from RUNindex 0 with a run of 5 not at the line end: four
        /// 1 bits raise RUNindex to 4, where J is 1. Then a 0 and the leftover 1 in one bit follow,
        /// and RUNindex returns to 3.
        /// </summary>
        private void EncodeRunPixels(int runLength, bool isEOL)
        {
            while (runLength >= (1 << J[RUNindex]))
            {
                AppendToBitStream(1, 1);
                runLength -= 1 << J[RUNindex];
                if (RUNindex < 31)
                    RUNindex++;
            }

            // The decoders stop as soon as the line is full. A leftover shorter than one chunk is
            // therefore sent as one extra 1 bit, and no remainder follows.
            if (isEOL)
            {
                if (runLength > 0)
                    AppendToBitStream(1, 1);
                return;
            }

            AppendToBitStream(0, 1);                        // r = 0 followed by J[RUNindex] bits represent runLength
            AppendToBitStream((uint)runLength, J[RUNindex]);  // append binary representation of runLength using J[RUNindex] bits

            if (RUNindex > 0)
                RUNindex--;
        }

        /// <summary>
        /// Writes MErrval as a limited-length Golomb code with parameter k: highbits = MErrval
        /// &gt;&gt; k zeros, a 1, then the low k bits. For example, k 2 and MErrval 13 give three
        /// zeros, a 1, then 01. When highbits reaches glimit - qbpp - 1, it writes that many zeros
        /// and a 1, then MErrval - 1 in qbpp bits; ReadGolombValue adds the 1 back.
        /// </summary>
        private void MappedErrorEncoding(int k, int MErrval, int glimit)
        {
            int highbits = MErrval >> k;

            if (highbits >= glimit - qbpp - 1)
            {
                var runOfZeros = glimit - qbpp;
                // Zeros go out in groups of 8, so each append stays within the 32-bit accumulator.
                while (runOfZeros > 8)
                {
                    AppendToBitStream(0, 8);
                    runOfZeros -= 8;
                }
                AppendToBitStream(1, runOfZeros);
                AppendToBitStream((uint)(MErrval - 1), qbpp);
                return;
            }

            // A prefix longer than 31 bits is split, so a single append never exceeds the
            // accumulator width.
            if (highbits + 1 > 31)
            {
                AppendToBitStream(0, highbits / 2);
                highbits -= highbits / 2;
            }

            AppendToBitStream(1, highbits + 1);
            AppendToBitStream((uint)MErrval & ((1u << k) - 1), k);
        }

        /// <summary>
        /// Appends the low length bits of value MSB first. buffer is a 32-bit accumulator with
        /// bufferbitsout bits in use from the top, and whole bytes go out through
        /// AppendToWriteBuffer.
        /// </summary>
        private void AppendToBitStream(uint value, int length)
        {
            // append the lowest length bits of value, MSB first
            if (32 - bufferbitsout - length < 0)
            {
                // not everything fits
                length -= (8 - bufferbitsout);
                bufferbitsout = 8;

                byte w = (byte)(buffer >> (32 - 8));
                AppendToWriteBuffer(w);
                buffer <<= 8;
                bufferbitsout -= 8;

                if (w == 0xff)
                {
                    buffer >>= 1;
                    bufferbitsout++;
                }
            }

            // New bits are placed just below the ones already held. For example, with 3 bits in
            // use, appending 2 bits puts them at bits 28 and 27.
            buffer |= value << 32 - bufferbitsout - length;
            bufferbitsout += length;

            while (bufferbitsout >= 8)
            {
                byte aByte = (byte)(buffer >> 32 - 8);
                AppendToWriteBuffer(aByte);

                buffer <<= 8;
                bufferbitsout -= 8;

                // After a 0xFF byte, shifting right by one puts a zero at the top of the next
                // byte. No byte after 0xFF can then reach 0x80 and be taken for a marker, and
                // UsedBitsLS drops this bit when reading.
                if (aByte == 0xff)
                {
                    buffer >>= 1;
                    bufferbitsout++;
                }
            }
        }

        /// <summary>
        /// Decodes a line-interleaved scan. For each MCU row, each component decodes V[component]
        /// lines of X*H/HMax samples, using its own previous line and its own saved RUNindex. The
        /// 365 regular contexts and both interruption contexts are shared by all components. Each
        /// decoded line is repeated across the output rows and columns it covers, so subsampled
        /// components are upsampled. Output is pixel-interleaved ushort, narrowed to bytes at the
        /// end for byte destinations.
        /// </summary>
        protected void ReadScanInterleavedLines(byte[] DestinationByteArray, ushort[] DestinationShortArray)
        {
            var runIndices = new int[(int)Ns];

            ushort[] dst = null;
            if (DestinationShortArray != null)
            {
                dst = DestinationShortArray;
            }
            else if (DestinationByteArray != null)
            {
                // Byte destinations are decoded into a rented ushort array first and converted at
                // the end.
                dst = Utils.RentArray<ushort>(DestinationByteArray.Length);
            }

            // line buffers
            ushort[][] previousLines = new ushort[(int)Ns][];
            // Each component keeps its own previous line. A single spare line is swapped in turn
            // with the component just decoded.
            for (int i = 0; i < Ns; i++)
                previousLines[i] = new ushort[X + 2];

            ushort[] currentLine = new ushort[X + 2];

            if (MAXVAL == 0)
                MAXVAL = (1 << P) - 1;

            NEAR = Ss;
            Near2Plus1 = 2 * NEAR + 1;

            RANGE = (MAXVAL + 2 * NEAR) / (Near2Plus1) + 1;
            // RANGE2 = RANGE*(2*NEAR + 1) is the modulus for reconstruction, for example 260 for
            // MAXVAL 255 and NEAR 2.
            var RANGE2 = RANGE * Near2Plus1;
            qbpp = Utils.Log2(RANGE - 1) + 1;
            bpp = Math.Max(2, Utils.Log2(MAXVAL + 1));                // bits needed to represent the maximum range
            LIMIT = 2 * (bpp + Math.Max(8, bpp));
            ReducedLimit = LIMIT - qbpp - 1;

            SetThresholds();

            int RESET1 = Math.Max(2, (RANGE + 32) / 64);

            var context = Utils.RentArray<Context>(367);
            for (int k = 0; k < 365; k++)
            {
                context[k] = new Context(RESET1);
            }
            var RItypeContext1 = new TerminationContext(RESET1);
            var RItypeContext2 = new TerminationContext(RESET1);

            // MCU rows round up: Y 5 with VMax 2 gives 3.
            int mcuRows = (Y - 1) / VMax + 1;

            for (int mcuRow = 0; mcuRow < mcuRows; mcuRow++)
            {
                for (int component = 0; component < Ns; component++)
                {
                    int linesPerMcu = V[component];
                    int samplesPerLine = X * H[component] / HMax;

                    for (int scanV = 0; scanV < linesPerMcu; scanV++)
                    {
                        // RUNindex is kept per component: it is restored here and saved after the
                        // line.
                        RUNindex = runIndices[component];

                        ushort[] previousLine = previousLines[component];
                        int nPel = 1;
                        // Borders are set as in WriteScan, with the right border measured at this
                        // component's line width.
                        currentLine[0] = previousLine[1];
                        previousLine[samplesPerLine + 1] = previousLine[samplesPerLine];

                        while (nPel <= samplesPerLine)
                        {
                            int ra = currentLine[nPel - 1];
                            int rc = previousLine[nPel - 1];
                            int rb = previousLine[nPel];

                            int D1 = previousLine[nPel + 1] - rb;
                            int D2 = rb - rc;
                            int D3 = rc - ra;
                            int q = ComputeGradients(D1, D2, D3, out var SIGN);

                            // Run mode: each 1 bit fills a chunk of 1 << J[RUNindex] copies of the
                            // left value, cut short at the line end, and only full chunks raise
                            // RUNindex. Reaching the end closes the run with no remainder and no
                            // interruption sample.
                            if (q == 364)
                            {
                                bool endOfLine = false;
                                while (GetBits(1) == 1)
                                {
                                    int runCount = 1 << J[RUNindex];
                                    int count = Math.Min(runCount, samplesPerLine - nPel + 1);

                                    for (int i = 0; i < count; i++)
                                    {
                                        currentLine[nPel++] = (ushort)ra;
                                    }

                                    if (runCount == count && RUNindex < 31)
                                        RUNindex++;

                                    if (nPel > samplesPerLine)
                                    {
                                        endOfLine = true;
                                        break;
                                    }
                                }

                                if (endOfLine)
                                    continue;

                                // After a 0 bit, J[RUNindex] bits give the rest of the run. It is
                                // limited so that the interruption sample still fits on the line.
                                int remainder = (int)Math.Min((long)GetBits(J[RUNindex]), samplesPerLine - nPel);
                                for (int i = 0; i < remainder; i++)
                                {
                                    currentLine[nPel++] = (ushort)ra;
                                }

                                rb = previousLine[nPel];

                                int RItype;
                                int Rx;
                                TerminationContext RItypeContext;
                                int Q;

                                // RItype 1 applies when left and above are within NEAR: it
                                // predicts from the left sample with the second context. Otherwise
                                // it predicts from above with the first context.
                                if (Math.Abs(ra - rb) <= NEAR)
                                {
                                    RItype = 1;
                                    Rx = ra;
                                    Q = RItypeContext2.A + (RItypeContext2.N >> 1);
                                    RItypeContext = RItypeContext2;
                                }
                                else
                                {
                                    RItype = 0;
                                    Rx = rb;
                                    Q = RItypeContext1.A;
                                    RItypeContext = RItypeContext1;
                                }

                                int temp = RItypeContext.k(Q);

                                // The limit subtracts J[RUNindex] before RUNindex is lowered
                                // below, matching the encoder.
                                uint EMErrval = ReadGolombValue(temp, LIMIT - J[RUNindex] - qbpp - 2);
                                // Adding RItype back restores 2|Errval| - Map. Its parity and the
                                // context's Nn/N balance give the sign: with k above 0, 5 gives -3
                                // and 6 gives 3.
                                uint eMissing = EMErrval + (uint)RItype;

                                int Errval;
                                if (eMissing == 0)
                                {
                                    Errval = 0;
                                }
                                else if (temp == 0)
                                {
                                    if (2 * RItypeContext.Nn < RItypeContext.N)
                                    {
                                        if (eMissing % 2 == 0)
                                            Errval = -(int)(eMissing >> 1);
                                        else
                                            Errval = (int)((eMissing + 1) >> 1);
                                    }
                                    else
                                    {
                                        if (eMissing % 2 == 0)
                                            Errval = (int)(eMissing >> 1);
                                        else
                                            Errval = -(int)((eMissing + 1) >> 1);
                                    }
                                }
                                else
                                {
                                    if (eMissing % 2 == 0)
                                        Errval = (int)(eMissing >> 1);
                                    else
                                        Errval = -(int)((eMissing + 1) >> 1);
                                }

                                // The context is updated with the error before the RItype 0 sign
                                // flip, which is the same value the encoder passes.
                                int contextErrval = Errval;

                                if ((RItype == 0) && (ra > rb))
                                {
                                    Errval = -Errval;
                                }

                                // Reconstruction is taken modulo RANGE2. Values more than NEAR
                                // outside 0..MAXVAL are shifted by RANGE2, and the rest are
                                // clamped. Example with NEAR 0 and MAXVAL 255: Rx 230 and Errval
                                // 56 give (230 + 56 + 256) % 256 = 30.
                                int Ix = (Rx + Errval * Near2Plus1 + RANGE2) % RANGE2;

                                if (Ix < -NEAR)
                                {
                                    Ix += RANGE2;
                                }
                                else if (Ix > MAXVAL + NEAR)
                                {
                                    Ix -= RANGE2;
                                }

                                if (Ix < 0)
                                {
                                    Ix = 0;
                                }
                                else if (Ix > MAXVAL)
                                {
                                    Ix = MAXVAL;
                                }

                                currentLine[nPel++] = (ushort)Ix;

                                RItypeContext.Update(contextErrval, EMErrval, RItype, RESET);

                                if (RUNindex > 0)
                                    RUNindex--;
                            }
                            else
                            {
                                // Here ra is the left neighbour, rb the sample above and rc the
                                // upper-left, so the MED test is on rc.
                                Context RAContext = context[q];
                                int Px;

                                if (rc >= Math.Max(ra, rb))
                                {
                                    Px = Math.Min(ra, rb);
                                }
                                else if (rc <= Math.Min(ra, rb))
                                {
                                    Px = Math.Max(ra, rb);
                                }
                                else
                                {
                                    Px = ra + rb - rc;
                                }

                                if (SIGN)
                                {
                                    Px -= RAContext.C;
                                }
                                else
                                {
                                    Px += RAContext.C;
                                }

                                if (Px > MAXVAL)
                                {
                                    Px = MAXVAL;
                                }
                                else if (Px < 0)
                                {
                                    Px = 0;
                                }

                                int k = RAContext.k();

                                // The unary limit is ReducedLimit, matching the encoder's LIMIT -
                                // qbpp - 1.
                                int eMErrval = (int)ReadGolombValue(k, ReducedLimit);
                                int Errval;

                                // Inverse of the encoder mapping. Normally an even e gives e/2 and
                                // an odd e gives -(e+1)/2. In the lossless k 0 case with 2B <= -N,
                                // odd gives (e-1)/2 and even gives -e/2 - 1, so 7 gives 3 and 4
                                // gives -3.
                                if ((NEAR == 0) && (k == 0) && (2 * RAContext.B <= -RAContext.N))
                                {
                                    if ((eMErrval & 1) > 0)
                                    {
                                        Errval = (eMErrval - 1) / 2;
                                    }
                                    else
                                    {
                                        Errval = -eMErrval / 2 - 1;
                                    }
                                }
                                else
                                {
                                    if ((eMErrval & 1) == 0)
                                        Errval = eMErrval / 2;
                                    else
                                    {
                                        Errval = -(eMErrval + 1) / 2;
                                    }
                                }

                                // Context statistics are updated with the quantized error, before
                                // it is scaled by 2*NEAR + 1 and given its sign back.
                                RAContext.UpdateNormal(Errval, Near2Plus1, RESET);

                                Errval *= NEAR * 2 + 1;

                                if (SIGN)
                                {
                                    Errval = -Errval;
                                }

                                int Rx = (Px + Errval + RANGE2) % RANGE2;

                                if (Rx < -NEAR)
                                {
                                    Rx += RANGE2;
                                }
                                else if (Rx > MAXVAL + NEAR)
                                {
                                    Rx -= RANGE2;
                                }
                                if (Rx < 0)
                                {
                                    Rx = 0;
                                }
                                else if (Rx > MAXVAL)
                                {
                                    Rx = MAXVAL;
                                }

                                currentLine[nPel++] = (ushort)Rx;
                            }
                        }

                        // With HMax 2 and H 1, output column s reads currentLine[s/2 + 1], so each
                        // decoded sample fills two columns. verticalFactor repeats the line over
                        // that many output rows.
                        int horizontalFactor = HMax / H[component];
                        int verticalFactor = VMax / V[component];

                        // the decoded line is sent to the output array, replicated for subsampled components
                        for (int rep = 0; rep < verticalFactor; rep++)
                        {
                            for (int s = 0; s < X; s++)
                            {
                                dst[((mcuRow * VMax + scanV * verticalFactor + rep) * X + s) * Ns + component] = currentLine[s / horizontalFactor + 1];
                            }
                        }

                        // The just-decoded line becomes this component's previous line, and its
                        // old previous line becomes the spare.
                        previousLines[component] = currentLine;
                        currentLine = previousLine;
                        runIndices[component] = RUNindex;
                    }
                }
            }

            if (DestinationByteArray != null)
            {
                // ConvertAll keeps only the low 8 bits of each sample.
                Array.Copy(Array.ConvertAll(dst, (ushort ush) => (byte)ush), 0, DestinationByteArray, 0, DestinationByteArray.Length);
            }

            // Only a rented array is returned to the pool.
            if (dst != DestinationShortArray)
                Utils.ReturnArray(dst);
            Utils.ReturnArray(context);
        }

        /// <summary>
        /// Decodes a sample-interleaved scan in which all Ns components share each pixel position.
        /// The line buffers hold Ns values per position, with one border position on each side. A
        /// pixel enters run mode only when every component's context is the run context, and runs
        /// then copy whole pixels. Otherwise each component is decoded in regular mode. All
        /// components share the regular contexts, one interruption context and one RUNindex.
        /// </summary>
        protected void ReadScanInterleavedSamples(byte[] DestinationByteArray, ushort[] DestinationShortArray)
        {
            ushort[] dst = null;
            if (DestinationShortArray != null)
            {
                dst = DestinationShortArray;
            }
            else if (DestinationByteArray != null)
            {
                dst = Utils.RentArray<ushort>(DestinationByteArray.Length);
            }

            // line buffers, Ns samples per position
            ushort[] previousLine = new ushort[(X + 2) * Ns];
            ushort[] currentLine = new ushort[(X + 2) * Ns];

            if (MAXVAL == 0)
                MAXVAL = (1 << P) - 1;

            NEAR = Ss;
            Near2Plus1 = 2 * NEAR + 1;

            RANGE = (MAXVAL + 2 * NEAR) / (Near2Plus1) + 1;
            var RANGE2 = RANGE * Near2Plus1;
            qbpp = Utils.Log2(RANGE - 1) + 1;
            bpp = Math.Max(2, Utils.Log2(MAXVAL + 1));                // bits needed to represent the maximum range
            LIMIT = 2 * (bpp + Math.Max(8, bpp));
            ReducedLimit = LIMIT - qbpp - 1;

            SetThresholds();

            int RESET1 = Math.Max(2, (RANGE + 32) / 64);

            var context = Utils.RentArray<Context>(367);
            for (int k = 0; k < 365; k++)
            {
                context[k] = new Context(RESET1);
            }
            var RItypeContext = new TerminationContext(RESET1);

            RUNindex = 0;

            int[] contexts = new int[(int)Ns];
            bool[] signs = new bool[(int)Ns];

            for (int line = 0; line < Y; line++)
            {
                int nPel = 1;
                for (int h = 0; h < Ns; h++)
                {
                    // The left border copies the first pixel of the line above, and the right
                    // border above repeats that line's last pixel.
                    currentLine[h] = previousLine[Ns + h];                       // leftmost neighbour of current line
                    previousLine[(X + 1) * Ns + h] = previousLine[X * Ns + h];
                }

                while (nPel <= X)
                {
                    bool runMode = true;

                    // Context and sign are found for all components before any is decoded. The
                    // gradients depend only on the previous pixel and the line above, so the
                    // stored values are still valid in the regular pass.
                    for (int h = 0; h < Ns; h++)
                    {
                        int pos = nPel * Ns + h;
                        int ra = currentLine[pos - Ns];
                        int rc = previousLine[pos - Ns];
                        int rb = previousLine[pos];

                        int D1 = previousLine[pos + Ns] - rb;
                        int D2 = rb - rc;
                        int D3 = rc - ra;

                        contexts[h] = ComputeGradients(D1, D2, D3, out var SIGN);
                        signs[h] = SIGN;

                        if (contexts[h] != 364)
                            runMode = false;
                    }

                    if (runMode)
                    {
                        bool endOfLine = false;
                        // Each 1 bit copies 1 << J[RUNindex] whole pixels from their left
                        // neighbours, cut short at the line end.
                        while (GetBits(1) == 1)
                        {
                            int runCount = 1 << J[RUNindex];
                            int count = Math.Min(runCount, X - nPel + 1);

                            for (int i = 0; i < count * Ns; i++)
                            {
                                currentLine[nPel * Ns + i] = currentLine[nPel * Ns + i - Ns];
                            }
                            nPel += count;
                            if (runCount == count && RUNindex < 31)
                            {
                                RUNindex++;
                            }

                            if (nPel > X)
                            {
                                endOfLine = true;
                                break;
                            }
                        }

                        if (endOfLine)
                            continue;

                        // The remainder is limited so that the interruption pixel still fits on
                        // the line.
                        int remainder = (int)Math.Min((long)GetBits(J[RUNindex]), X - nPel);
                        // Continue the run until partial run size recorded   
                        for (int i = 0; i < remainder * Ns; i++)
                        {
                            currentLine[nPel * Ns + i] = currentLine[(nPel - 1) * Ns + i];
                        }
                        nPel += remainder;

                        // Each component of the interruption pixel is coded against the sample
                        // above with RItype 0, and the error is negated when left exceeds above.
                        // RUNindex is lowered once for the whole pixel.
                        for (int h = 0; h < Ns; h++)
                        {
                            int ra = currentLine[nPel * Ns + h - Ns];
                            int rb = previousLine[nPel * Ns + h];

                            int Q = RItypeContext.A;
                            int temp = RItypeContext.k(Q);

                            uint EMErrval = ReadGolombValue(temp, LIMIT - J[RUNindex] - qbpp - 2);
                            uint eMissing = EMErrval;

                            int Errval;
                            if (eMissing == 0)
                            {
                                Errval = 0;
                            }
                            else if (temp == 0)
                            {
                                if (2 * RItypeContext.Nn < RItypeContext.N)
                                {
                                    if (eMissing % 2 == 0)
                                        Errval = -(int)(eMissing >> 1);
                                    else
                                        Errval = (int)((eMissing + 1) >> 1);
                                }
                                else
                                {
                                    if (eMissing % 2 == 0)
                                        Errval = (int)(eMissing >> 1);
                                    else
                                        Errval = -(int)((eMissing + 1) >> 1);
                                }
                            }
                            else
                            {
                                if (eMissing % 2 == 0)
                                    Errval = (int)(eMissing >> 1);
                                else
                                    Errval = -(int)((eMissing + 1) >> 1);
                            }

                            int contextErrval = Errval;

                            if (ra > rb)
                            {
                                Errval = -Errval;
                            }

                            // Reconstruction works as in the other readers: modulo RANGE2, a shift
                            // by RANGE2 for values more than NEAR outside the range, then
                            // clamping.
                            int Ix = (rb + Errval * Near2Plus1 + RANGE2) % RANGE2;

                            if (Ix < -NEAR)
                            {
                                Ix += RANGE2;
                            }
                            else if (Ix > MAXVAL + NEAR)
                            {
                                Ix -= RANGE2;
                            }

                            if (Ix < 0)
                            {
                                Ix = 0;
                            }
                            else if (Ix > MAXVAL)
                            {
                                Ix = MAXVAL;
                            }
                            currentLine[nPel * Ns + h] = (ushort)Ix;

                            RItypeContext.Update(contextErrval, EMErrval, 0, RESET);
                        }
                        nPel++;
                        if (RUNindex > 0)
                        {
                            RUNindex--;
                        }
                        continue;
                    }

                    // The regular pass uses the contexts and signs stored by the first pass.
                    for (int h = 0; h < Ns; h++)
                    {
                        int pos = nPel * Ns + h;
                        int ra = currentLine[pos - Ns];
                        int rc = previousLine[pos - Ns];
                        int rb = previousLine[pos];

                        bool SIGN = signs[h];
                        Context RAContext = context[contexts[h]];
                        int Px;

                        if (rc >= Math.Max(ra, rb))
                        {
                            Px = Math.Min(ra, rb);
                        }
                        else if (rc <= Math.Min(ra, rb))
                        {
                            Px = Math.Max(ra, rb);
                        }
                        else
                        {
                            Px = ra + rb - rc;
                        }

                        if (SIGN)
                        {
                            Px -= RAContext.C;
                        }
                        else
                        {
                            Px += RAContext.C;
                        }

                        if (Px > MAXVAL)
                        {
                            Px = MAXVAL;
                        }
                        else if (Px < 0)
                        {
                            Px = 0;
                        }

                        int k = RAContext.k();

                        int eMErrval = (int)ReadGolombValue(k, ReducedLimit);
                        int Errval;

                        if ((NEAR == 0) && (k == 0) && (2 * RAContext.B <= -RAContext.N))
                        {
                            if ((eMErrval & 1) > 0)
                            {
                                Errval = (eMErrval - 1) / 2;
                            }
                            else
                            {
                                Errval = -eMErrval / 2 - 1;
                            }
                        }
                        else
                        {
                            if ((eMErrval & 1) == 0)
                                Errval = eMErrval / 2;
                            else
                            {
                                Errval = -(eMErrval + 1) / 2;
                            }
                        }

                        RAContext.UpdateNormal(Errval, Near2Plus1, RESET);

                        Errval = Errval * (NEAR * 2 + 1);

                        if (SIGN)
                        {
                            Errval = -Errval;
                        }

                        int Rx = (Px + Errval + RANGE2) % RANGE2;

                        if (Rx < -NEAR)
                        {
                            Rx += RANGE2;
                        }
                        else if (Rx > MAXVAL + NEAR)
                        {
                            Rx -= RANGE2;
                        }
                        if (Rx < 0)
                        {
                            Rx = 0;
                        }
                        else if (Rx > MAXVAL)
                        {
                            Rx = MAXVAL;
                        }

                        currentLine[pos] = (ushort)Rx;
                    }
                    nPel++;
                }

                // Position 0 is the left border, so the line starts Ns entries in.
                Array.Copy(currentLine, Ns, dst, line * X * Ns, X * Ns);

                Utils.Swap(ref currentLine, ref previousLine);
            }

            if (DestinationByteArray != null)
            {
                Array.Copy(Array.ConvertAll(dst, (ushort ush) => (byte)ush), 0, DestinationByteArray, 0, DestinationByteArray.Length);
            }

            if (dst != DestinationShortArray)
                Utils.ReturnArray(dst);
            Utils.ReturnArray(context);
        }

        /// <summary>
        /// Decodes a single-component scan line by line into dst at stride 1. With isLossy false,
        /// NEAR is 0, the step is 1, RANGE is MAXVAL + 1 and gradients use ComputeGradientsLS.
        /// Reconstruction is then taken modulo RANGE only, without the shift and clamp steps. Each
        /// of the two interruption types has its own context, and RUNindex carries over from line
        /// to line.
        /// </summary>
        protected void ReadScanMono(byte[] DestinationByteArray, ushort[] DestinationShortArray, bool isLossy)
        {
            ushort[] dst = null;
            if (DestinationShortArray != null)
            {
                dst = DestinationShortArray;
            }
            else if (DestinationByteArray != null)
            {
                dst = Utils.RentArray<ushort>(DestinationByteArray.Length);
            }

            // line buffers
            ushort[] previousLine = new ushort[X + 2];
            ushort[] currentLine = new ushort[X + 2];

            if (MAXVAL == 0)
                MAXVAL = (1 << P) - 1;

            NEAR = Ss;
            if (isLossy)
            {
                Near2Plus1 = 2 * NEAR + 1;
                RANGE = (MAXVAL + 2 * NEAR) / Near2Plus1 + 1;
            }
            else
            {
                // Lossless example: MAXVAL 255 gives RANGE and RANGE2 of 256, so Px 250 with
                // Errval 10 reconstructs as (250 + 10 + 256) % 256 = 4.
                Near2Plus1 = 1;
                RANGE = MAXVAL + 1;
            }
            var RANGE2 = RANGE * Near2Plus1;

            qbpp = Utils.Log2(RANGE - 1) + 1;
            bpp = Math.Max(2, Utils.Log2(MAXVAL + 1));                // bits needed to represent the maximum range
            LIMIT = 2 * (bpp + Math.Max(8, bpp));
            ReducedLimit = LIMIT - qbpp - 1;

            SetThresholds();

            int RESET1 = Math.Max(2, (RANGE + 32) / 64);

            var context = Utils.RentArray<Context>(367);
            for (ushort k = 0; k < 365; k++)
            {
                context[k] = new Context(RESET1);
            }

            TerminationContext RItypeContext = new TerminationContext(RESET1);
            TerminationContext negRItypeContext = new TerminationContext(RESET1);

            RUNindex = 0; // this is reset for each new image set
                          // for all the lines in the scan
            for (int nLine = 0; nLine < Y; nLine++)
            {
                int nPel = 1;

                // Borders are set as in WriteScan: the left slot takes the first sample above, and
                // the right slot above repeats the last one.
                currentLine[0] = previousLine[1];
                previousLine[X + 1] = previousLine[X];

                // for all samples on a line
                while (nPel <= X)
                {
                    int ra = currentLine[nPel - 1];
                    int rc = previousLine[nPel - 1];
                    int rb = previousLine[nPel];
                    int D1 = previousLine[nPel + 1] - rb;
                    int D2 = rb - rc;
                    int D3 = rc - ra;

                    bool SIGN;
                    // With NEAR 0 both quantizers give the same classes; the lossless path uses
                    // the one without a NEAR band.
                    int q = isLossy ? ComputeGradients(D1, D2, D3, out SIGN) : ComputeGradientsLS(D1, D2, D3, out SIGN);

                    // if run-length state
                    if (q == 364)
                    {
                        bool endOfLine = false;
                        while (GetBits(1) == 1)
                        {
                            int runCount = 1 << J[RUNindex];
                            int count = Math.Min(runCount, X - nPel + 1);

                            for (int i = 0; i < count; i++)
                            {
                                currentLine[nPel++] = (ushort)ra;
                            }

                            if ((runCount == count) && (RUNindex < 31))
                                RUNindex += 1;

                            if (nPel > X)
                            {
                                endOfLine = true;
                                break;
                            }
                        }

                        if (endOfLine)
                            continue;

                        int remainder = (int)Math.Min((long)GetBits(J[RUNindex]), X - nPel);

                        for (int i = 0; i < remainder; i++)
                        {
                            currentLine[nPel++] = (ushort)ra;
                        }

                        rb = previousLine[nPel];

                        //4.6.2.1 RItype variable
                        int RItype;
                        int Rx;
                        TerminationContext RItypeTContext;
                        int Q;

                        // RItype 1, where left and above are within NEAR, uses negRItypeContext
                        // with N/2 added to A; RItype 0 uses RItypeContext.
                        if (Math.Abs(ra - rb) <= NEAR)
                        {
                            RItype = 1;
                            Rx = ra;
                            Q = negRItypeContext.A + (negRItypeContext.N >> 1);
                            RItypeTContext = negRItypeContext;
                        }
                        else
                        {
                            RItype = 0;
                            Rx = rb;
                            Q = RItypeContext.A;
                            RItypeTContext = RItypeContext;
                        }

                        int temp = RItypeTContext.k(Q);

                        uint EMErrval = ReadGolombValue(temp, LIMIT - J[RUNindex] - qbpp - 2);

                        uint eMErrval = EMErrval + (uint)RItype;

                        int temp2;

                        // A zero code always gives error 0. Otherwise an even code normally gives
                        // a positive error and an odd code a negative one; this is reversed when k
                        // is 0 and negative errors are fewer than half of N.
                        if (eMErrval != 0)
                        {
                            if (temp == 0)
                            {
                                if (2 * RItypeTContext.Nn < RItypeTContext.N)
                                {
                                    if (eMErrval % 2 == 0)
                                        temp2 = -(int)(eMErrval >> 1);
                                    else
                                        temp2 = (int)((eMErrval + 1) >> 1);
                                }
                                else
                                {
                                    if (eMErrval % 2 == 0)
                                        temp2 = (int)(eMErrval >> 1);
                                    else
                                        temp2 = -(int)((eMErrval + 1) >> 1);
                                }
                            }
                            else
                            {
                                if (eMErrval % 2 == 0)
                                    temp2 = (int)(eMErrval >> 1);
                                else
                                    temp2 = -(int)((eMErrval + 1) >> 1);
                            }
                        }
                        else
                        {
                            temp2 = 0;
                        }
                        int Errval = temp2;

                        if ((RItype == 0) && (ra > rb))
                        {
                            Errval = (-Errval);
                        }

                        int Ix = (Rx + Errval * Near2Plus1 + RANGE2) % RANGE2;

                        // In the lossless path, the modulo by RANGE2, which is MAXVAL + 1 here, is
                        // the only range step.
                        if (isLossy)
                        {
                            if (Ix < -NEAR)
                            {
                                Ix = Ix + RANGE2;
                            }
                            else if (Ix > MAXVAL + NEAR)
                            {
                                Ix = Ix - RANGE2;
                            }

                            if (Ix < 0)
                            {
                                Ix = 0;
                            }
                            else if (Ix > MAXVAL)
                            {
                                Ix = MAXVAL;
                            }
                        }

                        currentLine[nPel++] = (ushort)Ix;

                        RItypeTContext.Update(temp2, EMErrval, RItype, RESET);

                        if (RUNindex > 0)
                        {
                            RUNindex--;
                        }
                    }
                    else
                    {
                        //Note: Regular state
                        Context RAContext = context[q];
                        int Px;

                        // 4.3.1 MED-predictor
                        if (rc >= Math.Max(ra, rb))
                        {
                            Px = Math.Min(ra, rb);
                        }
                        else if (rc <= Math.Min(ra, rb))
                        {
                            Px = Math.Max(ra, rb);
                        }
                        else
                        {
                            Px = ra + rb - rc;
                        }

                        if (SIGN)
                        {
                            Px -= RAContext.C;
                        }
                        else
                        {
                            Px += RAContext.C;
                        }

                        if (Px > MAXVAL)
                        {
                            Px = MAXVAL;
                        }
                        else if (Px < 0)
                        {
                            Px = 0;
                        }

                        // 4.5.2.1.4 Error value
                        int k = RAContext.k();

                        int eMErrval = (int)ReadGolombValue(k, ReducedLimit);
                        int Errval;

                        // The swapped mapping applies with k 0 and 2B <= -N; in the lossy path it
                        // also needs NEAR to be 0.
                        if (isLossy && NEAR == 0 && k == 0 && 2 * RAContext.B <= -RAContext.N
                            || !isLossy && k == 0 && 2 * RAContext.B <= -RAContext.N)
                        {
                            if ((eMErrval & 1) > 0)
                            {
                                Errval = (eMErrval - 1) / 2;
                            }
                            else
                            {
                                Errval = -eMErrval / 2 - 1;
                            }
                        }
                        else
                        {
                            if ((eMErrval & 1) == 0)
                                Errval = (eMErrval) / 2;
                            else
                            {
                                Errval = -(eMErrval + 1) / 2;
                            }
                        }

                        RAContext.UpdateNormal(Errval, Near2Plus1, RESET);

                        // Only the lossy path scales the error by 2*NEAR + 1.
                        if (isLossy)
                        {
                            Errval *= (NEAR * 2 + 1);
                        }

                        // 4.5.2.1.5 Sample reconstruction
                        if (SIGN)
                        {
                            Errval = -Errval;
                        }

                        int Ix = (Px + Errval + RANGE2) % RANGE2;

                        if (isLossy)
                        {
                            if (Ix < -NEAR)
                            {
                                Ix += RANGE2;
                            }
                            else if (Ix > MAXVAL + NEAR)
                            {
                                Ix -= RANGE2;
                            }
                            if (Ix < 0)
                            {
                                Ix = 0;
                            }
                            else if (Ix > MAXVAL)
                            {
                                Ix = MAXVAL;
                            }
                        }

                        currentLine[nPel++] = (ushort)Ix;
                    }
                }

                // The left border slot is skipped when the line is copied into dst.
                Array.Copy(currentLine, 1, dst, nLine * X, X);
                Utils.Swap(ref currentLine, ref previousLine);
            }

            // A short destination was decoded in place. Byte destinations are narrowed from the
            // rented array, keeping the low 8 bits.
            if (DestinationByteArray == null)
                return;

            for (int i = 0; i < DestinationByteArray.Length; i++)
            {
                DestinationByteArray[i] = (byte)dst[i];
            }
            Utils.ReturnArray(dst);
            Utils.ReturnArray(context);
        }

        /// <summary>
        /// Fills any zero threshold with a default derived from MAXVAL and NEAR; nonzero thresholds
        /// are kept. For MAXVAL of 128 or more, FACTOR = (min(MAXVAL, 4095) + 128)/256, so MAXVAL
        /// 255 with NEAR 0 gives FACTOR 1 and thresholds 3, 7 and 21. Each threshold is checked by
        /// CLAMP against the one below it.
        /// </summary>
        private void SetThresholds()
        {
            if (MAXVAL >= 128)
            {
                int FACTOR = (Math.Min(MAXVAL, 4095) + 128) / 256;

                if (T1 == 0)
                {
                    T1 = (ushort)CLAMP(FACTOR + 2 + (3 * NEAR), NEAR + 1);
                }

                if (T2 == 0)
                {
                    T2 = (ushort)CLAMP(FACTOR * 4 + (3 + 5 * NEAR), T1);
                }

                if (T3 == 0)
                {
                    T3 = (ushort)CLAMP(FACTOR * 17 + (4 + 7 * NEAR), T2);
                }
            }
            else
            {
                // For small MAXVAL, FACTOR = 256/(MAXVAL + 1) divides the base values instead,
                // with floors of 2, 3 and 4. MAXVAL 15 with NEAR 0 gives FACTOR 16 and thresholds
                // 2, 3 and 4.
                var FACTOR = 256 / (MAXVAL + 1);

                if (T1 == 0)
                {
                    T1 = (ushort)CLAMP(Math.Max(2, 3 / FACTOR + 3 * NEAR), NEAR + 1);
                }

                if (T2 == 0)
                {
                    T2 = (ushort)CLAMP(Math.Max(3, 7 / FACTOR + 5 * NEAR), T1);
                }

                if (T3 == 0)
                {
                    T3 = (ushort)CLAMP(Math.Max(4, 21 / FACTOR + 7 * NEAR), T2);
                }
            }
        }

        /// <summary>
        /// Returns j when i exceeds MAXVAL or is below j, and i otherwise. For example, with MAXVAL
        /// 15, CLAMP(21, 7) gives 7.
        /// </summary>
        private int CLAMP(int i, int j)
        {
            if (i > MAXVAL || i < j)
                return j;
            else
                return i;
        }

        /// <summary>
        /// Quantizes the three gradients to -4..4 and combines them as 81*q1 + 9*q2 + q3 + 364,
        /// giving 0..728. Values at or above 364 are mirrored to 728 - value with SIGN false, so a
        /// pattern and its negation share an index in 0..364. Example: classes 1, 0, -2 give 443,
        /// folded to 285 with SIGN false, while classes -1, 0, 2 give 285 directly with SIGN true.
        /// </summary>
        private int ComputeGradients(int Dl, int Dt, int Dr, out bool SIGN)
        {
            // 4.3.3 Context Determination
            var Dll = QuantGradient(Dl);
            var Dtt = QuantGradient(Dt);
            var Drr = QuantGradient(Dr);

            var temp = Dll * 81 + Dtt * 9 + Drr + 364;

            SIGN = temp < 364;

            if (!SIGN)
                temp = 728 - temp;

            return temp;
        }

        /// <summary>
        /// Same combination and folding as ComputeGradients, using the QuantGradientLS classes.
        /// </summary>
        private int ComputeGradientsLS(int Dl, int Dt, int Dr, out bool SIGN)
        {
            var Dll = QuantGradientLS(Dl);
            var Dtt = QuantGradientLS(Dt);
            var Drr = QuantGradientLS(Dr);
            var temp = Dll * 81 + Dtt * 9 + Drr + 364;

            SIGN = temp < 364;

            if (!SIGN)
            {
                temp = 728 - temp;
            }

            return temp;
        }

        /// <summary>
        /// Maps a gradient to nine symmetric classes using NEAR, T1, T2 and T3; values within NEAR
        /// of 0 give class 0. Example with T1 3, T2 7, T3 21 and NEAR 0: 5 gives 2, -5 gives -2 and
        /// 21 gives 4.
        /// </summary>
        private int QuantGradient(int Di)
        {
            if (Di <= -T3)
                return -4;
            else if (Di <= -T2)
                return -3;
            else if (Di <= -T1)
                return -2;
            else if (Di < -NEAR)
                return -1;
            else if (Di <= NEAR)
                return 0;
            else if (Di < T1)
                return 1;
            else if (Di < T2)
                return 2;
            else if (Di < T3)
                return 3;
            else
                return 4;
        }

        /// <summary>
        /// Variant without a NEAR band, where only 0 gives class 0. With NEAR 0 it classifies every
        /// value as QuantGradient does; for example, -3 with T1 3 gives -2 in both.
        /// </summary>
        private int QuantGradientLS(int Di)
        {
            if (Di == 0)
            {
                return 0;
            }

            if (Di < 0)
            {
                if (Di > -T1)
                {
                    return -1;
                }

                if (Di > -T2)
                {
                    return -2;
                }

                if (Di > -T3)
                {
                    return -3;
                }

                return -4;
            }

            if (Di < T1)
            {
                return 1;
            }

            if (Di < T2)
            {
                return 2;
            }

            if (Di < T3)
            {
                return 3;
            }

            return 4;
        }

        /// <summary>
        /// Spreads the highest set bit downward so every lower bit is set, builds a product with
        /// shift-and-subtract steps, and uses its top six bits to index table. ReadGolombValue uses
        /// the result as the number of zero bits at the top of buffer before the first one bit.
        /// </summary>
        private int Log2(uint x)
        {
            x |= x >> 1;
            x |= x >> 2;
            x |= x >> 4;
            x |= x >> 8;
            x |= x >> 16;
            x = (x << 3) - x;
            x = (x << 8) - x;
            x = (x << 8) - x;
            x = (x << 8) - x;
            return table[x >> 26];
        }

        /// <summary>
        /// Reads one limited-length Golomb value: it counts the zero prefix, consumes it with its
        /// terminating 1, then adds the next k bits below the prefix count. For example, with k 2
        /// the bits 0001 01 give (3 &lt;&lt; 2) + 1 = 13, the inverse of MappedErrorEncoding.
        /// </summary>
        private uint ReadGolombValue(int k, int Limit)
        {
            int highbits = Log2(buffer);
            // The count from buffer is used for at most 24 bits at a time. Longer prefixes are
            // consumed in 24-bit steps, and beyond 48 they are counted one bit at a time.
            if (highbits < 24)
            {
                UsedBitsLS(highbits + 1);
            }
            else
            {
                UsedBitsLS(24);
                highbits = 24 + Log2(buffer);
                if (highbits < 48)
                {
                    UsedBitsLS(highbits - 23);
                }
                else
                {
                    UsedBitsLS(24);
                    highbits = 48;
                    while (GetBits(1) == 0)
                    {
                        highbits++;
                    }
                }
            }

            // Escape form: the value follows in qbpp bits, stored minus 1.
            if (highbits >= Limit)
            {
                return GetBits(qbpp) + 1;
            }

            return (uint)((highbits << k) + GetBits(k));
        }

        /// <summary>
        /// Statistics for one regular-mode context: N is the sample count, A the sum of error
        /// magnitudes, B the sum of scaled errors used for bias, and C the correction added to or
        /// subtracted from predictions.
        /// </summary>
        private class Context
        {
            public int N;
            public int A;
            public int B;
            public int C;

            /// <summary>
            /// A starts at RESET1 and N at 1, while B and C start at 0.
            /// </summary>
            public Context(int a)
            {
                A = a;
                N = 1;
            }

            /// <summary>
            /// Adds the error's magnitude to A and the error scaled by Near2Plus1 to B. When N
            /// reaches RESET it halves A, B and N, so recent samples weigh more. It then moves C by
            /// one toward the bias so that B ends in -N+1..0, keeping C within MIN_C..MAX_C.
            /// </summary>
            internal void UpdateNormal(int Errval, int Near2Plus1, int RESET)
            {
                B += Errval * (Near2Plus1);
                A += Math.Abs(Errval);
                if (N == RESET)
                {
                    A >>= 1;
                    if (B >= 0)
                    {
                        B >>= 1;
                    }
                    else
                    {
                        // Negative B is halved rounding down: -5 becomes -(6 >> 1) = -3.
                        B = -(1 - B >> 1);
                    }
                    N >>= 1;
                }
                N += 1;

                // Example: with N 4 after the increment and B -5, B becomes -1 and C drops by one.
                if ((B <= -(N)))
                {
                    B = (B + (N));
                    if (C > MIN_C)
                    {
                        C -= 1;
                    }

                    if ((B <= -N))
                    {
                        B = -N + 1;
                        return;
                    }
                }
                else if (B > 0)
                {
                    B = B - N;
                    if (C < MAX_C)
                    {
                        C += 1;
                    }
                    if (B > 0)
                    {
                        B = 0;
                    }
                }
                return;
            }

            /// <summary>
            /// Smallest k with N &lt;&lt; k at least A: N 4 and A 20 give k 3, since 16 &lt; 20
            /// &lt;= 32.
            /// </summary>
            public int k()
            {
                int k = 0;
                for (k = 0; (uint)(N << k) < A; k++)
                {

                }
                return k;
            }
        }

        /// <summary>
        /// Context for run-interruption samples. Nn counts negative errors, and the coders compare
        /// it with N to choose the error mapping.
        /// </summary>
        private class TerminationContext : Context
        {
            public int Nn;
            public TerminationContext(int a)
                : base(a)
            {
            }

            /// <summary>
            /// Counts negative errors in Nn and adds (EMErrval + 1 - RItype) &gt;&gt; 1 to A; for
            /// example, EMErrval 5 with RItype 1 adds 2. A, N and Nn are halved when N reaches
            /// RESET. B and C are not touched here.
            /// </summary>
            internal void Update(int Errval, uint EMErrval, int RItype, int RESET)
            {
                if (Errval < 0)
                {
                    Nn++;
                }
                A += (int)(unchecked((EMErrval + 1) - (uint)RItype) >> 1);
                if (N == RESET)
                {
                    A >>= 1;
                    N >>= 1;
                    Nn >>= 1;
                }
                N += 1;
            }

            /// <summary>
            /// Same search as Context.k, but against TEMP, which the callers set to A or to A +
            /// N/2.
            /// </summary>
            internal int k(int TEMP)
            {
                int k = 0;
                for (k = 0; (uint)(N << k) < TEMP; k++)
                {
                }
                return k;
            }
        }
    }
}
