/*
 * Holds the decoding state of a JPEG 2000 codestream belonging to a DICOM data set: main-header
 * marker data, tiles and per-component coefficient planes, and runs the wavelet stages over them.
 * Coefficients live in IntValues; the irreversible path mirrors them into FloatValues, where
 * CopyIntToFloat scales them by each subband's quantization step and CopyFloatToInt rounds the
 * result back. IDWTAll walks every tile and component and picks an integer or a float inverse
 * transform, while DummyIDWT only places subbands side by side. ReversibleFDWT_New runs one
 * forward 5/3 lifting level, vertical then horizontal, with Reflect giving symmetric extension at
 * edges. ConfirmLevels is called before a level's planes are written.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using WelroVo.Codecs;

namespace WelroVo.InternalCodecs
{
    namespace JPEG2000
    {
        partial class J2K
        {
            readonly DicomDataSet Parent;

            public StreamType type;
            Stream stream;

            public Jpeg2000CompressionOptions Options;

            /// <summary>Main header data.</summary>
            public SIZ_Data siz;
            public COX_Data cod;
            public COX_Data[] coc;
            public QCX_Data qcd;
            public QCX_Data[] qcc;
            public COM_Data com;
            public RGN_Data rgn;

            public Tile CurrentTile;
            
            /// <summary>
            /// Tiles in codestream.
            /// </summary>
            public Tile[] Tiles;

            public POC_Data poc;

            /// <summary>
            /// Indexed [component][level][band][x, y]; level 0 is the finest, and
            /// ReversibleFDWT_New at resolution r reads the LL plane at level NL−r and writes four
            /// subbands at level NL−r+1.
            /// </summary>
            public int[][][][,] IntValues;
            /// <summary>
            /// Same layout as IntValues, used only by the irreversible path to carry dequantized
            /// values between transform steps.
            /// </summary>
            public float[][][][,] FloatValues;
            byte CurrentByte;
            byte BitsLeft;
            bool BitStuffed;

            internal bool CalculateRates;
            internal int P;

            /// <summary>
            /// Captured once, when the class is first initialized, and shared by every instance.
            /// </summary>
            static readonly DateTime baseline = DateTime.UtcNow;

            void DummyIDWT(Internal.PixelRequest request)
            {
                int a = BestDownSample(request.Zoom);
                foreach (var tile in Tiles)
                {
                    for (int c = 0; c < siz.Csiz; c++)
                    {
                        // Number of levels to rebuild for this component: its decomposition count
                        // plus one, less the level count derived from the zoom.
                        int r = NL(tile, c) + 1 - a;
                        // Starts at 1, so nothing is copied when r is 1 or less.
                        for (int j = 1; j < r; j++)
                        {
                            int J = NL(tile, c) - j + 1;
                            ConfirmLevels(c, J - 1, NL(tile, c), IntValues);
                            for (int res = 0; res < 4; res++)
                            {
                                // Bands 1 and 3 shift right by the LL band's right edge, and bands
                                // 2 and 3 shift down by its bottom edge, tiling the four subbands
                                // into quadrants of the next finer LL plane.
                                int offX = (res & 1) > 0 ? tile.Tbx1(c, j, 0) : 0;
                                int offY = (res & 2) > 0 ? tile.Tby1(c, j, 0) : 0;

                                for (int x = tile.Tbx0(c, j, res); x < tile.Tbx1(c, j, res); x++)
                                {
                                    for (int y = tile.Tby0(c, j, res); y < tile.Tby1(c, j, res); y++)
                                    {
                                        IntValues[c][J - 1][0][x + offX, y + offY] = IntValues[c][J][res][x, y];
                                    }
                                }
                            }
                        }
                    }
                }
            }

            bool IDWTAll(bool forceArray, Internal.PixelRequest request)
            {
                bool changed = false;
                int a = BestDownSample(request.Zoom);
                foreach (var tile in Tiles)
                {
                    for (int c = 0; c < siz.Csiz; c++)
                    {
                        int r = NL(tile, c) + 1 - a;
                        // A value of 1 selects the integer reversible inverse; any other value
                        // takes the float path.
                        if (tile.ActiveCOX[c].WaveletTransform == 1)
                        {
                            for (int j = 0; j < r; j++)
                            {
                                // Makes sure the target level's arrays exist before the reversible
                                // step writes into them.
                                if (forceArray)
                                    ConfirmLevels(c, r - j - 1, r - 1, IntValues);
                                changed |= ReversibleIDWT_New(c, tile, j);
                            }
                        }
                        else
                        {
                            for (int j = 0; j < r; j++)
                            {
                                // Each step first dequantizes that level's integer coefficients
                                // into FloatValues; only the last level's float result is rounded
                                // back into IntValues.
                                CopyIntToFloat(c, j, tile);
                                changed |= IrreversibleIDWT(c, tile, j);
                            }
                            CopyFloatToInt(c, r - 1, tile);
                        }
                    }
                }
                return changed;
            }

            internal void CopyIntToFloat(int i, int r, Tile tile)
            {
                LogTime("Start of CopyIntToFloat");
                // Per-band gain exponent: 0 for LL, 1 for the two mixed bands, 2 for HH.
                int[] dec =
                {
                    0,
                    1,
                    1,
                    2
                };
                int bLast = 3;
                // Resolution 0 has only its LL band, while every higher resolution has bands 1 to
                // 3.
                if (r == 0)
                    bLast = 0;
                // Level index works out as NL for r = 0 and r = 1, then NL−1 for r = 2, and so on.
                int nTotLev = NL(tile, i) - r;
                if (r != 0)
                    nTotLev++;

                ConfirmLevels(i, nTotLev, NL(tile, i), FloatValues);

                for (int b = r != 0 ? 1 : 0; b <= bLast; b++)
                {
                    // Bands not flagged dirty keep their existing float values.
                    if (!tile.Dirty[i][nTotLev][b])
                        continue;
                    int bitdepth = siz.BitDepth(i);
                    int nt = nTotLev;
                    int expn = bitdepth + dec[b];
                    // Step size is 2^(bitdepth + gain − epsilon) × (1 + mu / 2048); for bitdepth
                    // 8, HH gain 2, epsilon 9 and mu 0 this gives 2^1 × 1 = 2.0.
                    float stepsiz = (float)Math.Pow(2, expn - tile.ActiveQCX[i].Epsilonb(tile, r, i, b)) *
                            (1.0f + tile.ActiveQCX[i].Mub(tile, r, i, b) / 2048.0f);
                    int x0 = tile.Tbx0(i, r, b);
                    int x1 = tile.Tbx1(i, r, b);
                    int y0 = tile.Tby0(i, r, b);
                    int y1 = tile.Tby1(i, r, b);
                    float[,] floatArr = FloatValues[i][nt][b];
                    int[,] intArr = IntValues[i][nt][b];
                    for (int x = x0; x < x1; x++)
                    {
                        for (int y = y0; y < y1; y++)
                        {
                            floatArr[x, y] = intArr[x, y] * stepsiz;
                        }
                    }
                }
                LogTime("End of CopyIntToFloat");
            }
            internal void CopyFloatToInt(int i, int r, Tile tile)
            {
                LogTime("Start of CopyFloatToInt");
                // Level that receives the reconstructed LL plane; its region is the area of
                // resolution r + 1.
                int j = NL(tile, i) - r;
                ConfirmLevels(i, j, NL(tile, i), IntValues);
                for (int xcoord = tile.Trx0(i, r + 1); xcoord < tile.Trx1(i, r + 1); xcoord++)
                {
                    // MathF.Round rounds midpoints to even by default, so 2.5 becomes 2 and 3.5
                    // becomes 4.
                    for (int ycoord = tile.Try0(i, r + 1); ycoord < tile.Try1(i, r + 1); ycoord++)
                    {
                        // Rounded to the nearest integer, as a reconstruction is.
                        IntValues[i][j][0][xcoord, ycoord] = (int)MathF.Round(FloatValues[i][j][0][xcoord, ycoord]);
                    }
                }
                // Clears the dirty flag of this level's band-0 plane, the flag CopyIntToFloat
                // tests before rescaling.
                tile.Dirty[i][j][0] = false;
                LogTime("End of CopyIntToFloat");
            }
            /// <summary>
            /// Mirrors val into 0..range−1 with period 2(range−1); the 8(range−1) offset keeps the
            /// modulus positive for moderately negative val. With range 5, val −1 gives 1 and val 5
            /// gives 3.
            /// </summary>
            internal int Reflect(int val, int range)
            {
                return Math.Min((8 * (range - 1) + val) % (2 * (range - 1)), 2 * (range - 1) - (8 * (range - 1) + val) % (2 * (range - 1)));
            }
            /// <summary>
            /// Same whole-sample mirroring over the interval i0..i1−1; with i0 = 0 and i1 = 4, i =
            /// −1 maps to 1 and i = 4 maps to 2.
            /// </summary>
            internal int Reflect(int i, int i0, int i1)
            {
                int range = 2 * (i1 - i0 - 1);
                int val = i - i0 + range * 8;

                return i0 + Math.Min(val % range, range - val % range);
            }
            /// <summary>
            /// Forward lifting: d = odd − floor((left even + right even) / 2), then s = even +
            /// floor((d before + d after + 2) / 4), first down columns into Ct and then along rows
            /// into the subband planes.
            /// </summary>
            public void ReversibleFDWT_New(int i, Tile tile, int r)
            {
                LogTime("Start of FDWT - r=" + r.ToString());

                int[][][,] c = IntValues[i];
                Rectangle rect = tile.Area(i, r + 1);
                int[][,] Ct = new int[2][,];
                int nk = NL(tile, i) - r + 1;

                // Resolution 0 has no lower level to split, so nothing is written.
                if (r == 0)
                    return;

                ConfirmLevels(i, nk, NL(tile, i), IntValues);
                int ly0 = tile.Tby0(i, r, 0);
                int ly1 = tile.Tby1(i, r, 0);
                int hy0 = tile.Tby0(i, r, 2);
                int hy1 = tile.Tby1(i, r, 2);
                // Ct[0] holds the low-pass rows and Ct[1] the high-pass rows, each as wide as the
                // source area.
                Ct[0] = new int[rect.Width, ly1 - ly0];
                Ct[1] = new int[rect.Width, hy1 - hy0];
                int[,] LLarr = c[nk - 1][0];
                int[,] Larr = Ct[0];
                int[,] Harr = Ct[1];

                // A single row is not filtered: an odd row goes to the high band doubled, an even
                // row goes unchanged to the low band.
                if (rect.Height == 1)
                {
                    for (int k0 = 0, xx = rect.Left; xx < rect.Right; k0++, xx++)
                    {
                        if (rect.Top % 2 == 1)
                            Harr[k0, 0] = LLarr[xx, rect.Top] * 2;
                        else
                            Larr[k0, 0] = LLarr[xx, rect.Top];
                    }
                }
                else
                {
                    // Predict step over the odd rows inside the area; >> binds after +, and its
                    // arithmetic shift floors negative sums.
                    for (int yy = rect.Top / 2; yy < rect.Bottom / 2; yy++)
                    {
                        int p = Reflect(yy * 2, ly0 * 2, ly1 * 2);
                        int q = Reflect(yy * 2 + 2, ly0 * 2, ly1 * 2);
                        for (int k0 = 0, xx = rect.Left; xx < rect.Right; k0++, xx++)
                            Harr[k0, yy - hy0] = LLarr[xx, yy * 2 + 1] - (LLarr[xx, p] + LLarr[xx, q] >> 1);
                    }
                    // Update step over the even rows, using the high-pass rows just before and
                    // after, mirrored at the area edges.
                    for (int yy = (rect.Top + 1) / 2; yy < (rect.Bottom + 1) / 2; yy++)
                    {
                        int m = Reflect(yy * 2, rect.Top, rect.Bottom) / 2;
                        int n = Reflect(yy * 2 - 1, rect.Top, rect.Bottom) / 2;
                        int x = Reflect(yy * 2 + 1, rect.Top, rect.Bottom) / 2;
                        for (int k0 = 0, xx = rect.Left; xx < rect.Right; k0++, xx++)
                            Larr[k0, m - ly0] = LLarr[xx, yy * 2] + (Harr[k0, n - hy0] + Harr[k0, x - hy0] + 2 >> 2);
                    }
                }

                LogTime("Middle of FDWT");
                // Band 0 splits the low rows into subbands 0 and 1, and band 1 splits the high
                // rows into subbands 2 and 3.
                for (int band = 0; band < 2; band++)
                {
                    int y0 = tile.Tby0(i, r, band * 2);
                    int y1 = tile.Tby1(i, r, band * 2);
                    int lx0 = tile.Tbx0(i, r, band * 2);
                    int lx1 = tile.Tbx1(i, r, band * 2);
                    int hx0 = tile.Tbx0(i, r, band * 2 + 1);
                    int hx1 = tile.Tbx1(i, r, band * 2 + 1);
                    int[,] src = Ct[band];
                    int[,] lowArr = c[nk][band * 2];
                    int[,] highArr = c[nk][band * 2 + 1];
                    // Converts an absolute column into a Ct column, since Ct column 0 is the
                    // area's first column.
                    int offset = Math.Min(lx0 * 2, hx0 * 2 + 1);

                    // A single column follows the same doubling rule as the single-row case.
                    if (rect.Width == 1)
                    {
                        for (int k0 = 0, yy = y0; yy < y1; k0++, yy++)
                        {
                            if (rect.Left % 2 == 1)
                                highArr[0, yy] = src[0, k0] * 2;
                            else
                                lowArr[0, yy] = src[0, k0];
                        }
                    }
                    else
                    {
                        // Horizontal predict step, writing high-pass columns at their absolute
                        // band coordinates.
                        for (int xx = hx0; xx < hx1; xx++)
                        {
                            int w = Reflect(xx * 2, lx0 * 2, lx1 * 2);
                            int xr = Reflect(xx * 2 + 2, lx0 * 2, lx1 * 2);
                            for (int k0 = 0, yy = y0; yy < y1; k0++, yy++)
                                highArr[xx, yy] = src[xx * 2 + 1 - offset, k0] - (src[w - offset, k0] + src[xr - offset, k0] >> 1);
                        }
                        // Horizontal update step, which reads the high-pass columns just computed,
                        // so it must run after the predict loop.
                        for (int xx = lx0; xx < lx1; xx++)
                        {
                            int m = Reflect(xx * 2, rect.Left, rect.Right) / 2;
                            int n = Reflect(xx * 2 - 1, rect.Left, rect.Right) / 2;
                            int x = Reflect(xx * 2 + 1, rect.Left, rect.Right) / 2;
                            for (int k0 = 0, yy = y0; yy < y1; k0++, yy++)
                                lowArr[m, yy] = src[xx * 2 - offset, k0] + (highArr[n, yy] + highArr[x, yy] + 2 >> 2);
                        }
                    }
                }
                LogTime("End of FDWT");
            }
        }
    }
}
