#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;

#endregion

namespace WelroVo.InternalCodecs.JPEG2000
{
    /// <summary>
    /// One tile of the image, with the marker segments that apply to it and geometry caches per
    /// component, resolution, band and precinct. SetupCache must run before any accessor that reads
    /// a cache, and Dispose returns the arrays that SetupCache rented.
    /// </summary>
    internal class Tile : ICloneable, IDisposable
    {
        public List<PacketHeaderBand> BandList = new();

        public byte[] buffer = new byte[4096];
        public Dictionary<int, PacketHeader> HeaderJPPList = new();
        public List<PacketHeaderLayer> HeaderLayerList = new();

        private int[][][] __tbx0;
        private int[][][] __tbx1;
        private int[][][] __tby0;
        private int[][][] __tby1;
        private int[][][] __prx0;
        private int[][][] __prx1;
        private int[][][] __pry0;
        private int[][][] __pry1;
        private int[][][] __px0;
        private int[][][] __px1;
        private int[][][] __py0;
        private int[][][] __py1;
        private int[][] __trx0;
        private int[][] __trx1;
        private int[][] __try0;
        private int[][] __try1;
        private int[][] __PSizeX;
        private int[][] __PSizeY;
        private int[][] __cbh;
        private int[][] __cbw;
        internal COX_Data ActiveCOD; // Constrained by SetupCache()

        internal COX_Data[] ActiveCOX; // Constrained by SetupCache()

        internal POC_Data ActivePOC; // Constrained by SetupCache()

        internal QCX_Data[] ActiveQCX; // Constrained by SetupCache()

        public COX_Data[] coc; // Tile Component Coding Style Markers

        public COX_Data cod; // Tile Coding Style Markers

        public bool[][][] Dirty;

        public PacketHeader[,][] headers;
        private readonly J2K j2k;

        public int[][] nb2;

        public int[] NL;

        public int[][] NumPrecinctsWide, NumPrecinctsHigh;

        public int p, q; // Position of This Tile in the Tiling of the Image

        public POC_Data poc;

        public QCX_Data[] qcc;

        public QCX_Data qcd;

        public RGN_Data rgn;

        public bool SetupDone;

        private readonly SIZ_Data siz;

        public SOT_Data sot;

        public int index; // 0..N, N=NumXTiles*NumYTiles

        public int[] tcx0, tcx1, tcy0, tcy1; // Per COMPONENT

        public int tx0, tx1, ty0, ty1; // Tile Extents

        public Tile(J2K j, int ind, SIZ_Data SIZ)
        {
            j2k = j; // Associated J2K File

            siz = SIZ; // Associated SIZ Marker Segment

            qcc = new QCX_Data[j2k.Csiz]; // Associated Quantization Markers

            coc = new COX_Data[j2k.Csiz]; // Associated COding Style Markers

            // Position is Defined as Follows:
            // Tiles are Left-To-Right, Top-To-Bottom Sequential
            // The Index (Ind) is 0..NumXtiles*NumYTiles
            // From The Definition, Tx0 = p*siz.XTsiz + siz.XTOsiz;
            //                      Tx1 = (p+1)*siz.XTsiz + siz.XTOsiz (Similar for Y)
            p = (int)(ind % siz.NumXtiles);
            // Tiles are numbered in raster order. For example, with NumXtiles = 4, ind = 6 gives p
            // = 2 and q = 1.
            q = (int)(ind / siz.NumXtiles);

            index = ind;
        }

        /// <summary>
        ///     Returns The Current Active Progression Order.
        /// </summary>
        public byte Progression
        {
            get
            {
                // A POC marker overrides the COD progression, and only its first entry (Ppoc[0])
                // is reported.
                if (ActivePOC != null) // Active Progression is from a POC Marker
                    return ActivePOC.Ppoc[0];

                return ActiveCOD.Progression; // Active Progression is from Tile or Main COD Marker
            }
        }

        public int Tx0_M
        {
            // The tile's upper-left corner is clamped to the image origin. For example, XTOsiz =
            // 0, XTsiz = 256, p = 1 and XOsiz = 100 give 256, while p = 0 gives 100.
            get => (int)Math.Max(siz.XTOsiz + p * siz.XTsiz, siz.XOsiz);
        }

        public int Ty0_M
        {
            get => (int)Math.Max(siz.YTOsiz + q * siz.YTsiz, siz.YOsiz);
        }

        public int Tx1_M
        {
            // The lower-right corner is clamped to the image size, so the last tile column or row
            // may be narrower than XTsiz or YTsiz.
            get => (int)Math.Min(siz.XTOsiz + (p + 1) * siz.XTsiz, siz.Xsiz);
        }

        public int Ty1_M
        {
            get => (int)Math.Min(siz.YTOsiz + (q + 1) * siz.YTsiz, siz.Ysiz);
        }

        /// <summary>
        ///     Returns the Coordinates of the Tile in Reference Grid Coordinates.
        /// </summary>
        public Rectangle TileArea => Rectangle.FromLTRB(tx0, ty0, tx1, ty1);

        /// <summary>
        ///     Simple Utility Function: Returns the Tile (if any) Immediately Above this One.
        /// </summary>
        public Tile TileAbove
        {
            get
            {
                // MemberwiseClone is shallow, so the returned tile shares every array, list and
                // marker with this one. Only q changes, and tx0..ty1 and all caches still describe
                // this tile.
                var t = Clone() as Tile;
                t.q--;
                return t;
            }
        }

        /// <summary>
        ///     Simple Utility Function: Returns the Tile (if any) to the Immediate Left of this One.
        /// </summary>
        public Tile TileLeft
        {
            get
            {
                var t = Clone() as Tile;
                // As with TileAbove, only p changes, and nothing stops p from going below zero.
                t.p--;
                return t;
            }
        }

        #region ICloneable Members

        public object Clone()
        {
            return MemberwiseClone();
        }

        #endregion

        /// <summary>
        /// The order matters here. The tile extents must be set before the Tcx*_M calls, NL[c]
        /// before Nb2_M (which reads NL), and all of these before SetupBounds, which reads NL,
        /// tcx*, nb2 and ActiveCOX.
        /// </summary>
        public void SetupCache()
        {
            // Need to create the active markers for each component
            var Csiz = siz.Csiz;

            ActiveCOD = ActiveCOD_M();
            ActivePOC = ActivePOC_M();

            tx0 = Tx0_M;
            tx1 = Tx1_M;
            ty0 = Ty0_M;
            ty1 = Ty1_M;

            // These rented arrays are given back in Dispose, so a tile whose SetupCache ran must
            // be disposed exactly once.
            ActiveCOX = Utils.RentArray<COX_Data>(Csiz);
            ActiveQCX = Utils.RentArray<QCX_Data>(Csiz);


            tcx0 = Utils.RentArray<int>(Csiz);
            tcx1 = Utils.RentArray<int>(Csiz);
            tcy0 = Utils.RentArray<int>(Csiz);
            tcy1 = Utils.RentArray<int>(Csiz);

            NL = Utils.RentArray<int>(Csiz);

            NumPrecinctsHigh = new int[Csiz][];
            NumPrecinctsWide = new int[Csiz][];
            nb2 = new int[Csiz][];


            for (var c = 0; c < Csiz; c++)
            {
                ActiveCOX[c] = ActiveCOX_M(c);
                ActiveQCX[c] = ActiveQCX_M(c);

                tcx0[c] = Tcx0_M(c);
                tcx1[c] = Tcx1_M(c);
                tcy0[c] = Tcy0_M(c);
                tcy1[c] = Tcy1_M(c);

                NL[c] = NL_M(c);

                // A tile-component with NL decomposition levels has NL + 1 resolutions. nb2 gets
                // one more entry than that.
                var realNL = NL[c] + 1;

                NumPrecinctsHigh[c] = new int[realNL];
                NumPrecinctsWide[c] = new int[realNL];

                var NLPlus1 = realNL + 1;
                nb2[c] = new int[NLPlus1];
                for (var r = 0; r < NLPlus1; r++) nb2[c][r] = Nb2_M(r, c);
            }

            // Setup Bounds Cache
            SetupBounds();
        }

        /// <summary>
        /// Every pass before the last that Terminates adds a stream, and the last pass always
        /// closes one. So passes of 0 or 1 still return 1.
        /// </summary>
        public int NumberOfStreams(int i, int passes)
        {
            var ret = 1;
            var c = ActiveCOX[i];
            var p = 0;
            for (; p < passes - 1; p++)
                if (c.Terminates(p))
                    ret++;
            return ret;
        }

        /// <summary>
        ///     Returns the Currently Active RGN Marker Segment.
        /// </summary>
        public RGN_Data ActiveRgn(int i)
        {
            // The component index is not used, because tile-level and main-header RGN apply alike
            // to every component.
            if (rgn != null) return rgn;

            return j2k.rgn;
        }

        private void SetupBounds()
        {
            int Csiz, PacketCount;
            int i, j;
            int cp;

            // Setup First (initial) Component
            Csiz = siz.Csiz;
            // Arrays are sized by the shape they will hold. The tr* arrays get NL + 2 entries per
            // component, and every other array gets NL + 1 (one per resolution).
            __trx0 = new int[Csiz][];
            __trx1 = new int[Csiz][];
            __try0 = new int[Csiz][];
            __try1 = new int[Csiz][];
            __tbx0 = new int[Csiz][][];
            __tbx1 = new int[Csiz][][];
            __tby0 = new int[Csiz][][];
            __tby1 = new int[Csiz][][];
            __PSizeX = new int[Csiz][];
            __PSizeY = new int[Csiz][];
            __cbw = new int[Csiz][];
            __cbh = new int[Csiz][];
            __prx0 = new int[Csiz][][];
            __prx1 = new int[Csiz][][];
            __pry0 = new int[Csiz][][];
            __pry1 = new int[Csiz][][];
            __px0 = new int[Csiz][][];
            __px1 = new int[Csiz][][];
            __py0 = new int[Csiz][][];
            __py1 = new int[Csiz][][];

            for (i = 0; i < Csiz; i++)
            {
                var NLI = NL[i];
                var realNLPlus1 = NLI + 1;
                var realNL = realNLPlus1 + 1;
                var TCX0I2 = tcx0[i] * 2;
                var TCX1I2 = tcx1[i] * 2;
                var TCY0I2 = tcy0[i] * 2;
                var TCY1I2 = tcy1[i] * 2;

                __trx0[i] = new int[realNL];
                __trx1[i] = new int[realNL];
                __try0[i] = new int[realNL];
                __try1[i] = new int[realNL];
                __tbx0[i] = new int[realNLPlus1][];
                __tbx1[i] = new int[realNLPlus1][];
                __tby0[i] = new int[realNLPlus1][];
                __tby1[i] = new int[realNLPlus1][];
                __prx0[i] = new int[realNLPlus1][];
                __prx1[i] = new int[realNLPlus1][];
                __pry0[i] = new int[realNLPlus1][];
                __pry1[i] = new int[realNLPlus1][];
                __px0[i] = new int[realNLPlus1][];
                __px1[i] = new int[realNLPlus1][];
                __py0[i] = new int[realNLPlus1][];
                __py1[i] = new int[realNLPlus1][];
                __PSizeX[i] = new int[realNLPlus1];
                __PSizeY[i] = new int[realNLPlus1];
                __cbw[i] = new int[realNLPlus1];
                __cbh[i] = new int[realNLPlus1];


                var ACOX2 = ActiveCOX[i];
                for (j = 0; j <= NLI; j++)
                {
                    // For resolutions above 0, the precinct and code-block exponents are reduced
                    // by one. For example, PPx = 15 at j = 1 gives a precinct width of 1 << 14.
                    var k = j != 0 ? 1 : 0; // Ternary ? required because j+k sometimes 6 (gcc)
                    // Resolution 0 gets a single band slot. Each higher resolution gets four
                    // slots, indexed 0..3, and the loop below fills all of them.
                    cp = j == 0 ? 0 : 3;
                    __PSizeX[i][j] = 1 << (ACOX2.PPx(j) - k); // Precinct Width
                    __PSizeY[i][j] = 1 << (ACOX2.PPy(j) - k); // Precinct Height


                    // Xcbp reads ActiveCOX, so ActiveCOX must already be filled in SetupCache.
                    __cbw[i][j] = 1 << Xcbp(j, i); // Head Code-Block of Width Paramater for Tier1
                    __cbh[i][j] = 1 << Ycbp(j, i); // Height


                    var nb2 = this.nb2[i][j];

                    var nb4 = nb2 * 2;

                    __tbx0[i][j] = new int[cp + 1];
                    __tbx1[i][j] = new int[cp + 1];
                    __tby0[i][j] = new int[cp + 1];
                    __tby1[i][j] = new int[cp + 1];

                    // NumPrecincts*_M read __PSizeX and __PSizeY, which were written just above
                    // for this j. Moving these lines earlier would read zeros and divide by zero.
                    var NPHJ = NumPrecinctsHigh[i][j] = NumPrecinctsHigh_M(j, i);
                    var NPWJ = NumPrecinctsWide[i][j] = NumPrecinctsWide_M(j, i);


                    PacketCount = NPHJ * NPWJ;

                    for (var s = 0; s < cp + 1; s++)
                    {
                        // This computes ceil((2*tc - nb2*ob) / (2*nb2)). For example, tcx0 = 10,
                        // nb2 = 2 and Xob = 1 give ceil(18 / 4) = 5.
                        __tbx0[i][j][s] = CeilingDiv(TCX0I2 - nb2 * J2K.Xob(j, s), nb4);
                        __tbx1[i][j][s] = CeilingDiv(TCX1I2 - nb2 * J2K.Xob(j, s), nb4);
                        __tby0[i][j][s] = CeilingDiv(TCY0I2 - nb2 * J2K.Yob(j, s), nb4);
                        __tby1[i][j][s] = CeilingDiv(TCY1I2 - nb2 * J2K.Yob(j, s), nb4);
                    }

                    __prx0[i][j] = new int[PacketCount];
                    __prx1[i][j] = new int[PacketCount];
                    __pry0[i][j] = new int[PacketCount];
                    __pry1[i][j] = new int[PacketCount];
                    __px0[i][j] = new int[PacketCount];
                    __px1[i][j] = new int[PacketCount];
                    __py0[i][j] = new int[PacketCount];
                    __py1[i][j] = new int[PacketCount];
                    for (var m = 0; m < PacketCount; m++)
                    {
                        // The first loop uses Trx0_M and Try0_M rather than the caches, because
                        // __trx0 and __try0 are filled only in the loop below. The origin is
                        // floored to the precinct grid, and m is read in raster order (column m %
                        // NPWJ, row m / NPWJ). For example, trx0 = 70, PSizeX = 64, NPWJ = 3 and m
                        // = 4 give 64 + 64 = 128.
                        __prx0[i][j][m] = Trx0_M(i, j) / PSizeX(i, j) * PSizeX(i, j) + m % NPWJ * PSizeX(i, j);
                        __prx1[i][j][m] = __prx0[i][j][m] + PSizeX(i, j);
                        __pry0[i][j][m] = Try0_M(i, j) / PSizeY(i, j) * PSizeY(i, j) + m / NPWJ * PSizeY(i, j);
                        __pry1[i][j][m] = __pry0[i][j][m] + PSizeY(i, j);

                        // This reads the __prx0..__pry1 values written just above for the same m,
                        // scaled by nb2 back to component coordinates.
                        __px0[i][j][m] = Prx0(j, i, m) * nb2;
                        __px1[i][j][m] = Prx1(j, i, m) * nb2;
                        __py0[i][j][m] = Pry0(j, i, m) * nb2;
                        __py1[i][j][m] = Pry1(j, i, m) * nb2;
                    }
                }

                for (j = 0; j < realNL; j++)
                {
                    // The shift count NL - N(j) must stay in 0..31, because C# masks int shift
                    // counts to five bits.
                    var sh = 1 << (NLI - J2K.N(j));
                    __trx0[i][j] = CeilingDiv(tcx0[i], sh);
                    __trx1[i][j] = CeilingDiv(tcx1[i], sh);
                    __try0[i][j] = CeilingDiv(tcy0[i], sh);
                    __try1[i][j] = CeilingDiv(tcy1[i], sh);
                }
            }
        }

        /// <summary>
        ///     Public Routine Calculating Active Component Component Width
        /// </summary>
        public int ComponentWidth(int i)
        {
            return tcx1[i] - tcx0[i];
        }

        /// <summary>
        ///     Public Routine Calculting Active Component Height
        /// </summary>
        public int ComponentHeight(int i)
        {
            return tcy1[i] - tcy0[i];
        }

        /// <summary>
        ///     Returns The Currently Active COC / COD Marker for a Component
        /// </summary>
        public COX_Data ActiveCOX_M(int c)
        {
            if (coc[c] != null) return coc[c]; // a. If the COC Marker Segment Exists in The Tile Header, it is used...

            if (cod != null) return cod;

            if (j2k.coc[c] != null) return j2k.coc[c]; // The COC Marker Segment is Not in the Tile Header, but in the Main Header

            return j2k.cod;
        }

        /// <summary>
        ///     Returns the Currently Active COD Marker
        /// </summary>
        public COX_Data ActiveCOD_M()
        {
            if (cod != null) return cod;

            return j2k.cod; // The COD Marker Segment is Not in the Tile, but in the Main Header
        }

        /// <summary>
        ///     Returns the Currently Active Progression Order Marker
        /// </summary>
        public POC_Data ActivePOC_M()
        {
            if (poc != null) return poc;

            return j2k.poc; // The POC Marker Segment is Not in the Tile, but in the Main Header
        }

        /// <summary>
        ///     Returns the Currently Active QCC / QCD Marker for a Component
        /// </summary>
        public QCX_Data ActiveQCX_M(int c)
        {
            if (qcc[c] != null) return qcc[c]; // a. If the QCC Marker Segment Exists in The Tile Header, it is used...

            if (qcd != null) return qcd;

            if (j2k.qcc[c] != null) return j2k.qcc[c]; // The QCC Marker Segment is Not in the Tile Header, but in the Main Header

            return j2k.qcd; // The QCD Marker Segment is Not in the Tile, but in the Main Header
        }


        /// <summary>
        ///     Returns the NumPrecinct Value for a Specific Resolution
        /// </summary>
        public int NumPrecincts(int r, int i)
        {
            return NumPrecinctsWide[i][r] * NumPrecinctsHigh[i][r];
        }


        public int Tcx0_M(int i)
        {
            return tx0 / siz.XRsiz[i];
        }

        public int Tcy0_M(int i)
        {
            return ty0 / siz.YRsiz[i];
        }

        public int Tcx1_M(int i)
        {
            // This is the ceiling of tx1 / XRsiz for positive tx1. For example, tx1 = 257 with
            // XRsiz = 2 gives 129, whereas Tcx0_M floors.
            return (tx1 - 1) / siz.XRsiz[i] + 1;
        }

        public int Tcy1_M(int i)
        {
            return (ty1 - 1) / siz.YRsiz[i] + 1;
        }

        /// <summary>
        ///     Returns the Area Associated with a Resolution Level (constraining function)
        /// </summary>
        public Rectangle Area(int i, int r)
        {
            return Rectangle.FromLTRB(Trx0(i, r), Try0(i, r), Trx1(i, r), Try1(i, r));
        }

        /// <summary>
        ///     This Function Returns The Active NL Marker for this Tile.
        /// </summary>
        public int NL_M(int i)
        {
            return J2K.NL(this, i);
        }

        /// <summary>
        ///     Function Solely for Encapsulation
        /// </summary>
        public int Trx0_M(int i, int r)
        {
            // The _M forms recompute from tile extents and NL, so they work before SetupBounds.
            // Trx0 and the other cached forms only work after it.
            var sh = 1 << (NL[i] - J2K.N(r));
            return CeilingDiv(Tcx0_M(i), sh);
        }

        /// <summary>
        ///     Returns The Componentwise Tile-Resolution Level Expressed by r.
        /// </summary>
        public int Trx0(int i, int r)
        {
            return __trx0[i][r];
        }

        /// <summary>
        ///     Function Solely for Encapsulation
        /// </summary>
        public int Try0_M(int i, int r)
        {
            var sh = 1 << (NL[i] - J2K.N(r));
            return CeilingDiv(Tcy0_M(i), sh);
        }

        /// <summary>
        ///     Returns The Componentwise Tile-Resolution Level Expressed by r.
        /// </summary>
        public int Try0(int i, int r)
        {
            return __try0[i][r];
        }

        /// <summary>
        ///     Function Solely for Encapsulation
        /// </summary>
        public int Trx1_M(int i, int r)
        {
            var sh = 1 << (NL[i] - J2K.N(r));
            return CeilingDiv(Tcx1_M(i), sh);
        }

        /// <summary>
        ///     Returns The Componentwise Tile-Resolution Level Expressed by r.
        /// </summary>
        public int Trx1(int i, int r)
        {
            return __trx1[i][r];
        }

        /// <summary>
        ///     Function Solely for Encapsulation
        /// </summary>
        public int Try1_M(int i, int r)
        {
            var sh = 1 << (NL[i] - J2K.N(r));
            return CeilingDiv(Tcy1_M(i), sh);
        }

        /// <summary>
        ///     Returns The Componentwise Tile-Resolution Level Expressed by r.
        /// </summary>
        public int Try1(int i, int r)
        {
            return __try1[i][r];
        }


        /// <summary>
        ///     Returns the x0 Coordinate of the Current Tile-Component.
        /// </summary>
        public int Tbx0(int i, int r, int b)
        {
            return __tbx0[i][r][b];
        }

        /// <summary>
        ///     Returns the x1 Coordinate of the Current Tile-Component.
        /// </summary>
        public int Tbx1(int i, int r, int b)
        {
            return __tbx1[i][r][b];
        }

        /// <summary>
        ///     Returns the y0 Coordinate of the Current Tile-Component.
        /// </summary>
        public int Tby0(int i, int r, int b)
        {
            return __tby0[i][r][b];
        }

        /// <summary>
        ///     Returns the y1 Coordinate of the Current Tile-Component.
        /// </summary>
        public int Tby1(int i, int r, int b)
        {
            return __tby1[i][r][b];
        }


        /// <summary>
        ///     Length of Code-Block Side
        /// </summary>
        internal int Nb2_M(int r, int i)
        {
            // For example, NL = 5 and J2K.N(r) = 3 give 1 << 2 = 4.
            var nb = NL[i] - J2K.N(r);
            return 1 << nb;
        }

        /// <summary>
        ///     Number of Precincts Wide
        /// </summary>
        public int NumPrecinctsWide_M(int r, int i)
        {
            var trx0 = Trx0_M(i, r);
            var trx1 = Trx1_M(i, r);
            // An empty resolution has zero precincts. Otherwise the count is ceil(trx1 / PSize) -
            // floor(trx0 / PSize). For example, 70..200 with PSize 64 gives 4 - 1 = 3.
            if (trx0 == trx1)
                return 0;

            return CeilingDiv(trx1, PSizeX(i, r)) - trx0 / PSizeX(i, r);
        }

        /// <summary>
        ///     Number of Precincts High
        /// </summary>
        public int NumPrecinctsHigh_M(int r, int i)
        {
            var try0 = Try0_M(i, r);
            var try1 = Try1_M(i, r);
            if (try0 == try1)
                return 0;

            return CeilingDiv(try1, PSizeY(i, r)) - try0 / PSizeY(i, r);
        }


        /// <summary>
        ///     Returns the xcb Value needed for Tier1
        /// </summary>
        public int Xcbp(int r, int i)
        {
            var ret = ActiveCOX[i].cbWidth + 2;

            // The code-block exponent (cbWidth + 2) is capped by the precinct exponent, so a
            // code-block never exceeds its precinct. For example, cbWidth = 4 gives 6, but PPx = 5
            // at r = 1 caps it at 4.
            return Math.Min(ret, ActiveCOX[i].PPx(r) - (r != 0 ? 1 : 0));
        }

        /// <summary>
        ///     Returns the ycb Value needed for Tier1
        /// </summary>
        public int Ycbp(int r, int i)
        {
            var ret = ActiveCOX[i].cbHeight + 2;

            return Math.Min(ret, ActiveCOX[i].PPy(r) - (r != 0 ? 1 : 0));
        }

        /// <summary>
        ///     Returns PSizeX from Cache.
        /// </summary>
        public int PSizeX(int i, int r)
        {
            return __PSizeX[i][r];
        }

        /// <summary>
        ///     Returns PSizeY from Cache.
        /// </summary>
        public int PSizeY(int i, int r)
        {
            return __PSizeY[i][r];
        }

        public int Px0(int r, int i, int k)
        {
            return __px0[i][r][k];
        }

        public int Py0(int r, int i, int k)
        {
            return __py0[i][r][k];
        }

        public int Px1(int r, int i, int k)
        {
            return __px1[i][r][k];
        }

        public int Py1(int r, int i, int k)
        {
            return __py1[i][r][k];
        }

        public int Prx0(int r, int i, int k)
        {
            return __prx0[i][r][k];
        }

        public int Prx1(int r, int i, int k)
        {
            return __prx1[i][r][k];
        }

        public int Pry0(int r, int i, int k)
        {
            return __pry0[i][r][k];
        }

        public int Pry1(int r, int i, int k)
        {
            return __pry1[i][r][k];
        }

        public int Tbkx0(int r, int i, int k, int band)
        {
            return Math.Max(Tbx0(i, r, band), Prx0(r, i, k));
        }

        public int Tbkx1(int r, int i, int k, int band)
        {
            return Math.Min(Tbx1(i, r, band), Prx1(r, i, k));
        }

        public int Tbky0(int r, int i, int k, int band)
        {
            return Math.Max(Tby0(i, r, band), Pry0(r, i, k));
        }

        public int Tbky1(int r, int i, int k, int band)
        {
            return Math.Min(Tby1(i, r, band), Pry1(r, i, k));
        }

        public int NumCodeBlocksWide(int r, int i, int k, int band)
        {
            var cbW = 1 << Xcbp(r, i);
            // This counts the code-block columns touched by the intersection of the band and
            // precinct k, aligned to the code-block grid. For example, 70..200 with cbW = 64 gives
            // 4 - 1 = 3.
            return CeilingDiv(Tbkx1(r, i, k, band), cbW) - Tbkx0(r, i, k, band) / cbW;
        }

        public int NumCodeBlocksHigh(int r, int i, int k, int band)
        {
            var cbH = 1 << Ycbp(r, i);
            var y0 = Math.Max(Tby0(i, r, band), Pry0(r, i, k));
            return CeilingDiv(Math.Min(Tby1(i, r, band), Pry1(r, i, k)), cbH) - y0 / cbH;
        }

        public int Cbh(int r, int i)
        {
            return __cbh[i][r];
        }

        public int Cbw(int r, int i)
        {
            return __cbw[i][r];
        }

        public static int CeilingDiv(int x, int y)
        {
            // This is the ceiling of x / y for y > 0 and x >= 0. For example, (7, 4) gives 2. With
            // negative x, C# integer division truncates toward zero.
            return (x + y - 1) / y;
        }

        public static int CeilingDiv(long x, int y)
        {
            // Here x + y - 1 is summed as long, so a large x cannot overflow before the division.
            return (int)((x + y - 1) / y);
        }


        public void SetupPacketHeaders(J2K.Direction d)
        {
            var csiz = siz.Csiz;
            int i, r;
            byte n;
            int j, k;

            // The first dimension is sized from component 0's Levels, so no component may have
            // more levels than component 0. NumPrecincts requires SetupCache to have run.
            headers = new PacketHeader[ActiveCOX[0].Levels + 1, csiz][];

            for (k = 0; k < csiz; k++)
            {
                n = ActiveCOX[k].Levels;
                j = 0;
                for (r = 0; r <= n; r++)
                {
                    var npr = NumPrecincts(r, k);

                    headers[r, k] = new PacketHeader[npr];
                    for (var m = 0; m < npr; m++)
                    {
                        var tempPacket = new PacketHeader(r, k, m, j2k, this);
                        headers[r, k][m] = tempPacket;
                        // Here j numbers precincts across all resolutions of component k. The key
                        // is index + (k + j*Csiz) * NumTiles. For example, index = 2, four tiles,
                        // Csiz = 3, k = 1 and j = 5 give 2 + 16*4 = 66.
                        i = (int)(index + (k + j++ * j2k.Csiz) * j2k.siz.NumXtiles * j2k.siz.NumYtiles);
                        tempPacket.Index = i;

                        // Dictionary.Add throws on a duplicate key, so calling this twice for a
                        // JPP stream without clearing HeaderJPPList throws.
                        if (j2k.type == StreamType.JPP) HeaderJPPList.Add(i, tempPacket);
                    }
                }
            }

            j2k.LogTime("end of routine");
        }

        public Rectangle CBArea(int r, int i, int k, int x, int y, int band)
        {
            var nCbW = Cbw(r, i);
            var nCbH = Cbh(r, i);

            // Here x and y are offsets from the first code-block column and row of the
            // band-precinct intersection. The block is clipped to that intersection, so edge
            // blocks may be smaller than nCbW by nCbH.
            var i1 = Tbkx0(r, i, k, band) / nCbW + x;
            var j1 = Tbky0(r, i, k, band) / nCbH + y;

            var x0 = Math.Max(i1 * nCbW, Tbkx0(r, i, k, band));
            var x1 = Math.Min((i1 + 1) * nCbW, Tbkx1(r, i, k, band));
            var y0 = Math.Max(j1 * nCbH, Tbky0(r, i, k, band));
            var y1 = Math.Min((j1 + 1) * nCbH, Tbky1(r, i, k, band));
            return Rectangle.FromLTRB(x0, y0, x1, y1);
        }

        internal void SetupTagTrees(bool PrePreparedData)
        {
            foreach (var PHB in BandList)
                PHB.SetupForWrite(PrePreparedData);
        }

        public void Dispose()
        {
            // Only the arrays from Utils.RentArray are returned. The accessors reading ActiveCOX,
            // tcx* or NL must not be used after this.
            Utils.ReturnArray(ActiveCOX);
            Utils.ReturnArray(ActiveQCX);

            Utils.ReturnArray(tcx0);
            Utils.ReturnArray(tcx1);
            Utils.ReturnArray(tcy0);
            Utils.ReturnArray(tcy1);

            Utils.ReturnArray(NL);
        }
    }
}
