/*
 * Decodes one JPEG2000 code block from its MQ-coded passes into signed integer samples held by the
 * J2K object. DecodeOneCodeBlock calls Clear, then runs each coded pass in the cycle cleanup,
 * significance propagation, magnitude refinement, working out each pass's bit plane. Finally it
 * calls CopyToIntValues to write the samples. The per-sample state is packed into one word per
 * column of a four-row stripe, with a margin around the 64x64 area, while magnitudes and
 * reconstruction midpoints sit in parallel per-sample arrays. The context helpers read the band
 * and bit-plane fields that the pass loop sets, and the class also builds static error-reduction
 * tables and per-band weighting values.
 */
using System;
using System.Drawing;

namespace WelroVo.InternalCodecs.JPEG2000 {
    partial class BlockCoderBase : IBlockCoder {
        /// <summary>
        /// One state word per stripe column: 1188 = 66 x 18, which is 64 columns plus a margin on
        /// each side, times 16 stripes plus a margin stripe above and below, addressed through
        /// index().
        /// </summary>
        uint[] c = new uint[1188];
        /// <summary>
        /// Swapped with c at the start of every significance propagation pass, so during that pass
        /// and the next refinement pass it holds the words as they stood before the swap.
        /// </summary>
        uint[] CPrevious = new uint[1188];

        /// <summary>
        /// Flag bits for row 0 of a stripe word; row r uses the same bits shifted left by 3r. Sigma
        /// at bit 4 is the centre of a nine-bit window (bits 0 to 8) that the context functions
        /// index. Pi is set on samples visited by the significance pass. Mu is rebuilt from Sigma
        /// before each significance pass, and CopyToIntValues reads a row's Chi bit as a negative
        /// sign.
        /// </summary>
        const uint Pi = 0x00200000;
        const uint Mu = 0x00100000;
        const uint Sigma = 0x00000010;
        const uint Chi = 0x00080000;

        const uint All = 0x249; // One bit in each of the four 3-bit rows of a stripe
        const uint AllSigma = Sigma * All; // Sigma value in all locations
        const uint AllPi = Pi * All; // Pi value in all locations
        const uint AllChi = Chi * All; // Chi value in all locations
        const uint AllMu = Mu * All; // Mu value in all locations

        const int maxsize = 64;
        const int mx0 = maxsize * maxsize;
        const int mx2 = (maxsize + 2) * (maxsize + 2);
        const int y1 = 66; // maxsize + 2
        const int x1 = 1;

        /// <summary>
        /// pos = n &lt;&lt; 2 maps column word n to four consecutive entries, one per stripe row;
        /// these hold the decoded magnitudes.
        /// </summary>
        public uint[] LocalValues1 = new uint[4624]; // should be size including margins
        /// <summary>
        /// Half of the bit value of the last plane decoded for each sample, added to the magnitude
        /// on output to reconstruct the sample.
        /// </summary>
        public uint[] MidPoints = new uint[4624];

        /// <summary>
        /// Band of the current block, set by DecodeOneCodeBlock; SignificanceContext picks its
        /// table from it.
        /// </summary>
        private int band;
        private int bitpos;
        private uint bitvalue;
        /// <summary>
        /// Four times bitvalue; RefineContext compares a magnitude against it.
        /// </summary>
        private uint bitvalueX4;
        private readonly J2K j2k;
        private bool VerticallyCausal;

        // Rows of the last stripe that lie beyond the block height are flagged with Chi
        static readonly uint[] initValues = {
                                           0x00000000,
                                           Chi << 3 | Chi << 6 | Chi << 9,
                                           Chi << 6 | Chi << 9,
                                           Chi << 9
                                       };

        /// <summary>
        /// Maps the nine neighbourhood bits (C &amp; 511) to a significance context 0 to 8; used
        /// for bands 0 and 2.
        /// </summary>
        static readonly byte[] SignificanceContextsLLLH_512 = {
                                      0, 1, 3, 3, 1, 2, 3, 3, 5, 6, 7, 7, 6, 6, 7, 7,
                                      0, 1, 3, 3, 1, 2, 3, 3, 5, 6, 7, 7, 6, 6, 7, 7,
                                      5, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      5, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7,
                                      1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7,
                                      6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7,
                                      3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7,
                                      7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7,
                                      3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7,
                                      7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7,
                                      1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7,
                                      6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      2, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7,
                                      2, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7,
                                      6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7,
                                      3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7,
                                      7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7,
                                      3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7,
                                      7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8,
                                      7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8
                                  };

        static readonly byte[] SignificanceContextsHL_512 = {
                                      0, 1, 5, 6, 1, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7,
                                      0, 1, 5, 6, 1, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7,
                                      3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7,
                                      3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7,
                                      1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7,
                                      1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7,
                                      3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7,
                                      3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7,
                                      5, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      5, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7,
                                      1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7,
                                      3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7,
                                      3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7,
                                      2, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7,
                                      2, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7,
                                      3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7,
                                      3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7,
                                      6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8,
                                      7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8
                                  };

        static readonly byte[] SignificanceContextsHH_512 = {
                                      0, 3, 1, 4, 3, 6, 4, 7, 1, 4, 2, 5, 4, 7, 5, 7,
                                      0, 3, 1, 4, 3, 6, 4, 7, 1, 4, 2, 5, 4, 7, 5, 7,
                                      1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7,
                                      1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7,
                                      3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8,
                                      3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8,
                                      4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7,
                                      1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7,
                                      2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7,
                                      2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7,
                                      4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8,
                                      3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8,
                                      4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      6, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8,
                                      6, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8,
                                      7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8,
                                      7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8,
                                      4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8,
                                      7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8,
                                      7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8,
                                      7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8,
                                      7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8
                                  };

        /// <summary>
        /// Indexed by the eight-bit value built in SignContext. The low seven bits of an entry give
        /// the sign context (9 to 13), and a value of 128 or more means the decoded sign bit is
        /// inverted; for example 138 means context 10 with inversion.
        /// </summary>
        static readonly byte[] SignContextAndXor2 = new byte[] {
                                      9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141,
                                      9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141,
                                      12, 12, 13, 11, 12, 12, 13, 11, 12, 12, 13, 11, 9, 9, 10, 138,
                                      140, 140, 139, 141, 140, 140, 139, 141, 9, 9, 10, 138, 140, 140, 139, 141,
                                      9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141,
                                      9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141,
                                      12, 12, 13, 11, 12, 12, 13, 11, 12, 12, 13, 11, 9, 9, 10, 138,
                                      140, 140, 139, 141, 140, 140, 139, 141, 9, 9, 10, 138, 140, 140, 139, 141,
                                      10, 10, 10, 9, 10, 10, 10, 9, 13, 13, 13, 12, 139, 139, 139, 140,
                                      10, 10, 10, 9, 10, 10, 10, 9, 13, 13, 13, 12, 139, 139, 139, 140,
                                      13, 13, 13, 12, 13, 13, 13, 12, 13, 13, 13, 12, 10, 10, 10, 9,
                                      139, 139, 139, 140, 139, 139, 139, 140, 10, 10, 10, 9, 139, 139, 139, 140,
                                      138, 138, 9, 138, 138, 138, 9, 138, 11, 11, 12, 11, 141, 141, 140, 141,
                                      138, 138, 9, 138, 138, 138, 9, 138, 11, 11, 12, 11, 141, 141, 140, 141,
                                      11, 11, 12, 11, 11, 11, 12, 11, 11, 11, 12, 11, 138, 138, 9, 138,
                                      141, 141, 140, 141, 141, 141, 140, 141, 138, 138, 9, 138, 141, 141, 140, 141
                                  };

        /// <summary>
        /// Fixed-point tables (scaled by 65536) filled by the static constructor, 128 entries each,
        /// with x = i / 64.
        /// </summary>
        static readonly int[] RefinementErrorReductionArrayLastBit = new int[128];

        static readonly int[] RefinementErrorReductionArrayMainBits = new int[128];

        static readonly int[] SignificanceErrorReductionArrayLastBit = new int[128];

        static readonly int[] SignificanceErrorReductionArrayMainBits = new int[128];

        /// <summary>
        /// Example: at i = 0 the refinement main-bit entry is 1.25 * 65536 = 81920. At i = 64, x =
        /// 1 and the entry is (1 - 0.75) * 65536 = 16384.
        /// </summary>
        static BlockCoderBase() {
            for(int i = 0; i < 128; i++) {
                var x = i / 64.0;
                if(i < 64)
                    RefinementErrorReductionArrayMainBits[i] = (int)((1.25 - x) * 65536.0);
                else
                    RefinementErrorReductionArrayMainBits[i] = (int)((x - 0.75) * 65536.0);
                RefinementErrorReductionArrayLastBit[i] = (int)((x * x + 0.5) * 65536.0);
            }
            for(int i = 0; i < 128; i++) {
                var x = i / 64.0;
                SignificanceErrorReductionArrayLastBit[i] = (int)((x * x + 0.5) * 65536.0);
                // Example: i = 32 gives x = 0.5 and (1.5 - 1.75) * 65536 = -16384, so entries
                // below x = 7/12 are negative.
                SignificanceErrorReductionArrayMainBits[i] = (int)((3 * x - 1.75) * 65536.0);
            }
        } // static BlockCoderBase

        internal BlockCoderBase(J2K j) => j2k = j;


        /// <summary>
        /// Decodes block d into IntValues. It returns early with nothing written if there are no
        /// passes or no input streams. MQ contexts are rebuilt on the first pass, and on every pass
        /// when the coding style sets Reset.
        /// </summary>
        public void DecodeOneCodeBlock(CodeBlock d) {
            var b = d.PcktBand;
            var tile = d.PcktBand.tile;
            band = b.b;
            var r = b.r;
            var i = b.i;
            var zzlevel = b.k;
            if(d.TotalPasses == 0)
                return;

            // Gives the block's position and size inside the band; Width and Height bound every
            // pass, and Left and Top place the output.
            Rectangle cb = tile.CBArea(r, i, zzlevel, d.x, d.y, band);
            int Width = cb.Width;
            int Height = cb.Height;

            // MQ-coders must be reset at each block.
            MQDecoder mq = null;
            MQContext cxtRL = null; // Run Length
            MQContext cxtUN = null; // Uniform
            MQContext[] cxtMain = null;

            // Region of interest shift for this tile component, if signalled.
            var SPrgn = 0;
            if(tile.ActiveRgn(i) != null)
                SPrgn = tile.ActiveRgn(i).SPrgn;

            // Runs before the input-stream check, so a block without data still leaves the state
            // words, magnitudes and midpoints zeroed.
            Clear(Width, Height);
            VerticallyCausal = tile.ActiveCOX[i].VerticallyCausal;

            if(d.InputStreams == null || d.InputStreams.Length == 0)
                return;

            mq = new MQDecoder(d);
            for(var p = 0; p < d.TotalPasses; p++) {
                var bypass = tile.ActiveCOX[i].IsBypass((uint)p);
                // Asks about the previous pass; the p != 0 test below keeps p = 0 from depending
                // on the result for pass -1.
                var terminated = tile.ActiveCOX[i].Terminates(p - 1);

                if(p == 0 || tile.ActiveCOX[i].Reset)
                    ResetMQContexts(out cxtRL, out cxtUN, out cxtMain);

                // A terminated previous pass means this pass starts a new segment.
                if(p != 0 && terminated && !mq.NextBlock(bypass))
                    continue;

                // Pass 0 is the first cleanup; after it each group of three passes (significance,
                // refinement, cleanup) shares one bit plane. Example: M = 10, ZeroPlanes = 2,
                // SPrgn = 0 gives bitpos 7 for p = 0, 6 for p = 1 to 3, and 5 for p = 4 to 6;
                // negative results are clamped to plane 0.
                bitpos = SPrgn + (tile.ActiveQCX[i].M(tile, r, i, band) - 1 - d.ZeroPlanes - (p + 2) / 3);
                if(bitpos < 0)
                    bitpos = 0;
                bitvalue = 1u << bitpos;
                bitvalueX4 = bitvalue << 2;
                var halfBit = bitvalue / 2;
                // Number of four-row stripes, rounding up; Height = 10 gives 3 stripes, the last
                // holding two real rows.
                var stripes = (Height + 3) / 4;

                switch(p % 3) {
                case 0: {
                        // Cleanup pass
                        for(var stripe = 0; stripe < stripes; stripe++) {
                            var n = index(0, stripe);
                            for(var col = 0; col < Width; col++, n++) {
                                var w = c[n];
                                // Columns whose four Sigma bits are all set have nothing left for
                                // cleanup.
                                if((w & AllSigma) == AllSigma)
                                    continue;

                                var row = 0;
                                var runLength = false;
                                // Run mode needs the low 18 bits and every Chi bit clear. A
                                // decoded 1 is followed by two uniform bits giving the first row
                                // (0 to 3) that is significant, and that row needs no significance
                                // decode. A decoded 0 sets row to 4, which skips the whole column.
                                if((w & (AllChi | 0x3FFFF)) == 0) {
                                    if(mq.Decode(cxtRL)) {
                                        row = mq.DecodeNumber(cxtUN, 2);
                                        runLength = true;
                                    }
                                    else
                                        row = 4;
                                }

                                for(var pos = (n << 2) + row; row < 4; row++, pos++) {
                                    w = c[n] >> row * 3;
                                    // Skips samples already significant, already visited by this
                                    // plane's significance pass, or flagged with Chi.
                                    if((w & (Sigma | Pi | Chi)) != 0)
                                        continue;

                                    bool significant;
                                    if(runLength) {
                                        significant = true;
                                        runLength = false;
                                    }
                                    else
                                        significant = mq.Decode(cxtMain[SignificanceContext(w)]);

                                    if(!significant)
                                        continue;

                                    var sc = SignContextAndXor2[SignContext(w, n, row)];
                                    // Relational >= binds tighter than ^, so the decoded bit is
                                    // XORed with the table's inversion flag.
                                    SetSignificant(row, n, mq.Decode(cxtMain[sc & 127]) ^ sc >= 128);
                                    // A sample that becomes significant at plane b gets magnitude
                                    // 2^b and midpoint 2^(b-1).
                                    LocalValues1[pos] = bitvalue;
                                    MidPoints[pos] = halfBit;
                                }
                            }
                        }

                        // With segmentation symbols enabled, each cleanup pass must end with the
                        // four uniform bits 1010; any other value throws.
                        if(tile.ActiveCOX[i].Segmentation && mq.DecodeNumber(cxtUN, 4) != 0x0A)
                            throw new DicomException(524);
                        break;
                    }
                case 1: {
                        // Significance propagation pass
                        var swap = c;
                        c = CPrevious;
                        CPrevious = swap;
                        for(var stripe = 0; stripe < maxsize / 4; stripe++) {
                            var n = index(0, stripe);
                            for(var col = 0; col < maxsize; col++) {
                                var previous = CPrevious[n];
                                c[n++] = (previous & ~AllPi) | (previous & AllSigma) << 16;
                            }
                        }

                        for(var stripe = 0; stripe < stripes; stripe++) {
                            var n = index(0, stripe);
                            for(var col = 0; col < Width; col++, n++) {
                                if((c[n] & AllSigma) == AllSigma)
                                    continue;

                                var pos = n << 2;
                                for(var row = 0; row < 4; row++, pos++) {
                                    var shift = row * 3;
                                    var w = c[n] >> shift;
                                    // 0x1EF is the nine-bit window minus the centre, so only
                                    // insignificant, in-block samples with at least one flagged
                                    // neighbour are visited.
                                    if((w & (Chi | Sigma)) != 0 || (w & 0x1EF) == 0)
                                        continue;

                                    if(!bypass) {
                                        var context = SignificanceContext(w);
                                        // Pi is set before decoding, so the sample is excluded
                                        // from this plane's cleanup whether or not it turns
                                        // significant.
                                        c[n] |= Pi << shift;
                                        if(!mq.Decode(cxtMain[context]))
                                            continue;
                                        var sc = SignContextAndXor2[SignContext(w, n, row)];
                                        SetSignificant(row, n, mq.Decode(cxtMain[sc & 127]) ^ sc >= 128);
                                    }
                                    else {
                                        // In bypass mode both the significance bit and the sign
                                        // are decoded with context 0, and no sign-context lookup
                                        // is made.
                                        c[n] |= Pi << shift;
                                        if(!mq.Decode(cxtMain[0]))
                                            continue;
                                        SetSignificant(row, n, mq.Decode(cxtMain[0]));
                                    }
                                    LocalValues1[pos] = bitvalue;
                                    MidPoints[pos] = halfBit;
                                }
                            }
                        }
                        break;
                    }
                case 2: {
                        // Magnitude refinement pass
                        for(var stripe = 0; stripe < stripes; stripe++) {
                            var n = index(0, stripe);
                            var pos = n << 2;
                            for(var col = 0; col < Width; col++, n++) {
                                var w = c[n];
                                // Columns with no Mu bit hold nothing to refine; pos still moves
                                // ahead by the column's four entries.
                                if((w & AllMu) == 0) {
                                    pos += 4;
                                    continue;
                                }

                                if((CPrevious[n] & AllMu) == AllMu) {
                                    // All four samples were already refined before: last refinement context.
                                    for(var row = 0; row < 4; row++, w >>= 3, pos++) {
                                        if((w & Mu) == 0)
                                            continue;
                                        // The decoded 1 adds the current plane's bit to the
                                        // magnitude, and the midpoint moves down to this plane
                                        // either way.
                                        if(mq.Decode(cxtMain[16]))
                                            LocalValues1[pos] += bitvalue;
                                        MidPoints[pos] = halfBit;
                                    }
                                }
                                else {
                                    for(var row = 0; row < 4; row++, w >>= 3, pos++) {
                                        if((w & Mu) == 0)
                                            continue;
                                        var value = LocalValues1[pos];
                                        // RefineContext picks context 16 when the magnitude is
                                        // already at least four times the current bit, and 14 or
                                        // 15 otherwise.
                                        if(mq.Decode(cxtMain[RefineContext(w, value)]))
                                            LocalValues1[pos] = value + bitvalue;
                                        MidPoints[pos] = halfBit;
                                    }
                                }
                            }
                        }
                        break;
                    }
                }
            }

            // Undo the region of interest scaling.
            if(tile.ActiveRgn(i) != null) {
                // Magnitudes at or above 2^SPrgn are treated as region-of-interest samples scaled
                // up by SPrgn and shifted back down. Example: SPrgn = 7 gives threshold 128.
                var threshold = 1 << SPrgn;
                // Runs over the whole array, including entries outside the block, which Clear left
                // at zero.
                for(var pd = 0; pd < LocalValues1.Length; pd++)
                    if(LocalValues1[pd] >= threshold)
                        LocalValues1[pd] >>= SPrgn;
            }

            CopyToIntValues(i, r, Width, Height, cb.Left, cb.Top, band, tile);
        } // DecodeOneCodeBlock

        /// <summary>
        /// Adds one margin column and one margin stripe, with 66 words per stripe; for example
        /// index(0, 0) = 67, and index(63, 15) = 1120.
        /// </summary>
        private int index(int x, int y) => (x + x1) + ((y + 1) * y1);

        /// <summary>
        /// Zeroes state, magnitudes and midpoints. In a partial last stripe it sets Chi on the rows
        /// below the block height, so the passes skip them.
        /// </summary>
        public void Clear(int Width, int Height) {
            Array.Clear(c, 0, c.Length);
            Array.Clear(LocalValues1, 0, LocalValues1.Length);
            Array.Clear(MidPoints, 0, LocalValues1.Length);

            var partialRows = Height % 4;
            if(partialRows == 0)
                return;

            // Example: Height = 10 leaves 2 partial rows, so rows 2 and 3 of stripe 2 get Chi
            // across the first Width columns.
            var val = initValues[partialRows];
            var ty = index(0, Height / 4);
            for(int tx = 0; tx < Width; tx++)
                c[ty++] = val;
        } // Clear

        /// <summary>
        /// Writes magnitude plus midpoint, negated where the row's Chi bit is set, into IntValues
        /// at the block's offset, then marks that band dirty.
        /// </summary>
        void CopyToIntValues(int i, int r, int Width, int Height, int xo, int yo, int band, Tile tile) {
            // Level index into IntValues: NL - r, plus one for bands other than 0. Example: NL =
            // 5, r = 1, band 2 gives 5.
            int as_maximum_index = J2K.NL(tile, i) - r;
            if(band > 0)
                ++as_maximum_index;

            // Called before IntValues is indexed at this component, level and band.
            j2k.ConfirmLevels<int>(i, as_maximum_index, J2K.NL(tile, i), j2k.IntValues);
            var IntPo = j2k.IntValues[i][as_maximum_index][band];
            var yLimit = (Height + 3) / 4;
            for(var yy = 0; yy < yLimit; yy++) {
                var cache_index = index(0, yy);
                var xx = yy << 2;
                // Stops at the block height inside the last stripe, so the rows flagged by Clear
                // are never written.
                var dy = Math.Min(Height, xx + 4);
                for(var nn = 0; nn < Width; nn++) {
                    var localValues1_index = cache_index << 2;
                    var cw = c[cache_index++];
                    // copy magnitudes plus mid-points and use the sign to generate signed values
                    for(var row = xx; row < dy; row++) {
                        // Example: a sample that turned significant at plane 3 and got no later 1
                        // bits outputs 8 + 4 = 12, or -12 with Chi set; untouched samples output
                        // 0.
                        uint magmaxb = LocalValues1[localValues1_index] + MidPoints[localValues1_index];
                        int magsign = ((cw & Chi) != 0) ? -1 : 1;
                        // The product is formed in long, so a uint magnitude above int.MaxValue is
                        // negated before the final narrowing cast.
                        IntPo[xo + nn, yo + row] = (int)((long)magmaxb * magsign);
                        localValues1_index++;
                        cw >>= 3;
                    }
                }
            }

            tile.Dirty[i][as_maximum_index][band] = true;
        } // CopyToIntValues



        /// <summary>
        /// With nmsedec fixed at 0, this returns 0.5 when bitvalue is 1 and -1.75 otherwise.
        /// </summary>
        double SignificanceErrorReduction(int xx, int yy) {
            double nmsedec = 0;
            if(bitvalue == 0x1)
                return (nmsedec * nmsedec + 0.5);

            return (3 * nmsedec - 1.75);
        } // SignificanceErrorReduction

        /// <summary>
        /// With nmsedec fixed at 0, this returns 0.5 when bitvalue is 1 and 1.25 otherwise.
        /// </summary>
        double RefinementErrorReduction(int xx, int yy) {
            double nmsedec = 0;
            if(bitvalue == 0x1)
                return (nmsedec * nmsedec + 0.5);
            if(nmsedec > 1)
                return (nmsedec - 0.75);
            return (1.25 - nmsedec);
        } // RefinementErrorReduction

        /// <summary>
        /// Product of horizontal and vertical weightings. For r != 0, band 1 drops x by one level,
        /// band 3 drops both x and y, and band 2 keeps both at r.
        /// </summary>
        double BandMultiplier(int r, int i, int band, Tile tile) {
            int x = r;
            int y = r;
            if(r != 0) {
                if((band + 1 & 1) == 0)
                    x -= 1;
                if((band + 1 & 2) == 0)
                    y -= 1;
            }
            return WeightingOneDirection(x, i, tile) * WeightingOneDirection(y, i, tile);
        } // BandMultiplier

        /// <summary>
        /// For r = 0 the closed form applies; with NL = 1, scale is 2 and the result is 2 * 3 * 5 /
        /// 12 - 1 = 1.5.
        /// </summary>
        double WeightingOneDirection(int r, int i, Tile tile) {
            double scale = 1 << J2K.NL(tile, i);
            if(r == 0)
                return scale * (scale + 1) * (2 * scale + 1) / (3 * scale * scale) - 1;

            double weighting = 0;
            // Subtraction binds tighter than the shift, so this is 2 << (NL - r). Example: NL = 2
            // and r = 2 give length 2, so the first sum is 0.125^2 + 0.25^2 = 0.078125, the second
            // loop adds nothing, and the result is 0.078125 * 2 + 0.5625 = 0.71875.
            int length = 2 << J2K.NL(tile, i) - r;
            for(int e = 1; e <= length; e++) {
                var f = -0.25 * e / length;
                weighting += f * f;
            }
            for(int g = 1; g < length / 2; g++) {
                var h = -0.25 + 2.0 * g / length;
                weighting += h * h;
            }
            weighting *= 2;
            weighting += 0.5625;
            return (weighting);
        } // WeightingOneDirection


        // Generate inital MQ state from InitialisationType enum
        static void ResetMQContexts(out MQContext cxtRL, out MQContext cxtUN, out MQContext[] MainContexts) {
            cxtRL = new MQContext(MQContext.InitialisationType.RUNLENGTH);

            cxtUN = new MQContext(MQContext.InitialisationType.UNIFORM);

            // 17 main contexts: 0 to 8 for significance, 9 to 13 for sign and 14 to 16 for
            // refinement, matching the values the lookup functions return; only context 0 gets the
            // ALLZEROS start state.
            MainContexts = new MQContext[17];
            MainContexts[0] = new MQContext(MQContext.InitialisationType.ALLZEROS);
            for(var i = 1; i < 17; i++)
                MainContexts[i] = new MQContext(MQContext.InitialisationType.OTHER);
        } // ResetMQContexts

        /// <summary>
        /// Builds an eight-bit index for SignContextAndXor2. Bits 1, 3, 5 and 7 are the upper,
        /// left, right and lower neighbour flags from the window; bits 0, 2, 4 and 6 carry the
        /// matching neighbours' Chi bits. C is the word already shifted by qq * 3, and zz is the
        /// column index.
        /// </summary>
        uint SignContext(uint C, int zz, int qq) {
            uint temporaryValue = C & 0xAA;
            // For row 0 the upper neighbour's bit is taken from bit 18 of the word rather than bit
            // 16; the lower one comes from bit 22 in both cases.
            if(qq == 0)
                temporaryValue |= (C & 0x400000) >> 16 | (C & 0x40000) >> 18;
            else
                temporaryValue |= (C & 0x410000) >> 16;

            // The left and right Chi bits come from the adjacent column words at the same row, and
            // only when that neighbour's flag is set; bit 19 lands on bit 2 or bit 4.
            if((temporaryValue & 8) != 0)
                temporaryValue |= (c[zz - 1] >> qq * 3 & Chi) >> 17;
            if((temporaryValue & 32) != 0)
                temporaryValue |= (c[zz + 1] >> qq * 3 & Chi) >> 15;

            return (temporaryValue);
        } // SignContext

        byte RefineContext(uint C, uint value) {
            // A magnitude of at least 4 * bitvalue means a bit below the one that made the sample
            // significant has already been refined, giving context 16. Otherwise 14 is used with
            // no neighbour flags and 15 with any; for example, at bitvalue 8 a magnitude of 32
            // gives 16 and 16 gives 14 or 15.
            if(value >= bitvalueX4)
                return 16;
            return (C & 0x01EF) == 0 ? (byte)14 : (byte)15;
        } // RefineContext

        byte SignificanceContext(uint C) {
            uint filteredC = C & 511;
            // Bands 0 and 2 share one table, band 1 has its own, and every other value uses the HH
            // table.
            switch(band) {
            case 0:
            case 2:
                return SignificanceContextsLLLH_512[filteredC];
            case 1:
                return SignificanceContextsHL_512[filteredC];
            default:
                return SignificanceContextsHH_512[filteredC];
            }
        } // SignificanceContext

    } // BlockCoder_2 class
}
