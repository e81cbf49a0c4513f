using System;
using System.Drawing;

internal partial class CodeBlockDecoder
{
    /// <summary>
    /// Do 2D-IDWT
    /// </summary>
    /// <param name="tile">The tile</param>
    /// <param name="band">Object holding the band layout and flags of the tile</param>
    /// <param name="resolution">The resolution</param>
    /// <returns>Success</returns>
    public bool ReconstructBlock(int tile, BandInfo band, int resolution)
    {
        this.LogTiming("Start of I-IDWT");
        // The level index counts down as the resolution rises, so resN - 1 is the next finer level
        // that receives the result.
        int resN = GetBlockCount(band, tile) - resolution + 1;
        // Resolution 0 has no level below it to rebuild, so it returns before any array is
        // touched.
        if (resolution == 0)
        {
            return false;
        }
        this.EnsureBlockArrays<float>(tile, resN - 1, GetBlockCount(band, tile), this.Coefficients2);
        // If none of the four subband flags is set, this level has already been rebuilt or holds
        // nothing, and the method returns false.
        if (!band.ac[tile][resN][0] && !band.ac[tile][resN][1] && !band.ac[tile][resN][2] && !band.ac[tile][resN][3])
        {
            return false;
        }
        // Clearing these flags and setting the low band flag of the finer level makes a repeated
        // call for the same level return false.
        for (int subband = 0; subband < 4; subband++)
        {
            band.ac[tile][resN][subband] = false;
        }
        band.ac[tile][resN - 1][0] = true;

        float[][][,] vm = this.Coefficients2[tile];
        Rectangle rec = band.l(tile, resolution + 1);
        float[][,] lowpass = new float[2][,];

        /* horizontal pass for low pass and high pass rows */
        for (int pass = 0; pass < 2; pass++)
        {
            // Both horizontal passes must finish first, because the vertical pass below reads
            // lowpass[0] and lowpass[1].
            this.ApplyLifting(tile, band, resolution, -1.5861343f, -0.052980117f, 0.8829111f, 0.44350687f, 1.2301741f, 0.8128931f, resN, vm, rec, lowpass, pass);
        }

        this.LogTiming("Middle of I-IDWT");
        int offV = band.k(tile, resolution, 0);
        int offVP = band.l(tile, resolution, 0);
        int offH = band.k(tile, resolution, 2);
        float[,] low = vm[resN - 1][0];
        float[,] lowCP = lowpass[0];
        float[,] highCP = lowpass[1];
        int left = rec.Left;
        int right = rec.Right;
        // Even rows use ceiling bounds and odd rows use floor bounds. For example, Top = 3 and
        // Bottom = 8 give even j in 2..3 (rows 4 and 6) and odd j in 1..3 (rows 3, 5 and 7).
        int vdcFloorTop = rec.Top / 2;
        int vdcFloorBottom = rec.Bottom / 2;
        int vdcCeilTop = (rec.Top + 1) / 2;
        int vdcCeilBottom = (rec.Bottom + 1) / 2;

        if (rec.Height == 1)
        {
            /* single row: copy, halving a high pass sample at an odd position */
            for (int k = 0, i = left; i < right; k++, i++)
            {
                // A one-row area is not lifted. A lone sample on an odd row comes from the high
                // pass and is halved, while one on an even row is copied unchanged.
                low[i, rec.Top] = rec.Top % 2 == 1 ? highCP[k, 0] / 2f : lowCP[k, 0];
            }
        }
        else
        {
            /* interleaving with scaling */
            for (int j = vdcCeilTop; j < vdcCeilBottom; j++)
            {
                // Mirroring keeps the source row inside Top..Bottom before it is halved to an
                // index in the low band.
                int src = this.MirrorPosition(j * 2, rec.Top, rec.Bottom) / 2;
                for (int k = 0, i = left; i < right; k++, i++)
                {
                    low[i, 2 * j] = 1.2301741f * lowCP[k, src - offV];
                }
            }
            for (int j = vdcFloorTop; j < vdcFloorBottom; j++)
            {
                for (int k = 0, i = left; i < right; k++, i++)
                {
                    low[i, 2 * j + 1] = 0.8128931f * highCP[k, j - offH];
                }
            }

            /* lifting steps */
            for (int j = vdcCeilTop; j < vdcCeilBottom; j++)
            {
                // Neighbours past an edge are reflected back inside, so the first and last rows
                // still have two neighbours.
                int prev = this.MirrorPosition(j * 2 - 1, rec.Top, rec.Bottom);
                int next = this.MirrorPosition(j * 2 + 1, rec.Top, rec.Bottom);
                for (int i = left; i < right; i++)
                {
                    low[i, 2 * j] = low[i, 2 * j] - 0.44350687f * (low[i, prev] + low[i, next]);
                }
            }
            for (int j = vdcFloorTop; j < vdcFloorBottom; j++)
            {
                // Odd rows are mirrored against rec, the bounds of the area, like the even rows.
                int prev = this.MirrorPosition(j * 2, rec.Top, rec.Bottom);
                int next = this.MirrorPosition(j * 2 + 2, rec.Top, rec.Bottom);
                for (int i = left; i < right; i++)
                {
                    low[i, 2 * j + 1] = low[i, 2 * j + 1] - 0.8829111f * (low[i, prev] + low[i, next]);
                }
            }
            for (int j = vdcCeilTop; j < vdcCeilBottom; j++)
            {
                int prev = this.MirrorPosition(j * 2 - 1, rec.Top, rec.Bottom);
                int next = this.MirrorPosition(j * 2 + 1, rec.Top, rec.Bottom);
                for (int i = left; i < right; i++)
                {
                    low[i, 2 * j] = low[i, 2 * j] - -0.052980117f * (low[i, prev] + low[i, next]);
                }
            }
            for (int j = vdcFloorTop; j < vdcFloorBottom; j++)
            {
                int prev = this.MirrorPosition(j * 2, rec.Top, rec.Bottom);
                int next = this.MirrorPosition(j * 2 + 2, rec.Top, rec.Bottom);
                for (int i = left; i < right; i++)
                {
                    low[i, 2 * j + 1] = low[i, 2 * j + 1] - -1.5861343f * (low[i, prev] + low[i, next]);
                }
            }
        }

        this.LogTiming("End of I-IDWT");
        return true;
    }

    /// <summary>
    /// Horizontal 1D-IDWT of the low pass or high pass rows of a resolution
    /// </summary>
    /// <param name="tileNumber">tile number</param>
    /// <param name="treeTile">Object holding the band layout of the tile</param>
    /// <param name="resNumber">The resolution</param>
    /// <param name="CMV_3_2">Constant necessary for 2D-IDWT</param>
    /// <param name="CMV_3_1">Constant necessary for 2D-IDWT</param>
    /// <param name="CMV_2_2">Constant necessary for 2D-IDWT</param>
    /// <param name="CMV_2_1">Constant necessary for 2D-IDWT</param>
    /// <param name="CMV_0_2">Constant necessary for 2D-IDWT</param>
    /// <param name="CMV_0_1">Constant necessary for 2D-IDWT</param>
    /// <param name="resN">Index of the resolution in the coefficient arrays</param>
    /// <param name="vlp">Coefficients of the tile</param>
    /// <param name="rec">Area of the resolution</param>
    /// <param name="lowpass">Receives the result for each pass</param>
    /// <param name="pass">0 for the low pass rows, 1 for the high pass rows</param>
    private void ApplyLifting(
        int tileNumber,
        BandInfo treeTile,
        int resNumber,
        float CMV_3_2 /* -1.5861343 */,
        float CMV_3_1 /* -0.052980117 */,
        float CMV_2_2 /* 0.8829111 */,
        float CMV_2_1 /* 0.44350687 */,
        float CMV_0_2 /* 1.2301741 */,
        float CMV_0_1 /* 0.8128931 */,
        int resN, float[][][,] vlp,
        Rectangle rec, float[][,] lowpass, int pass)
    {
        /* position of low pass, high pass in a band */
        int offV = treeTile.i(tileNumber, resNumber, pass * 2);
        int offVP = treeTile.j(tileNumber, resNumber, pass * 2);
        int offVdup = treeTile.i(tileNumber, resNumber, pass * 2 + 1);
        treeTile.j(tileNumber, resNumber, pass * 2 + 1);
        int offH = treeTile.k(tileNumber, resNumber, pass * 2);
        int offHP = treeTile.l(tileNumber, resNumber, pass * 2);
        int left = rec.Left / 2;
        int right = rec.Right / 2;
        int vdcCeilLeft = (rec.Left + 1) / 2;
        int vdcCeilRight = (rec.Right + 1) / 2;
        // The buffer has one column per sample of rec and one entry per row of the band (offHP -
        // offH).
        lowpass[pass] = new float[rec.Width, offHP - offH];
        float[,] low = lowpass[pass];
        float[,] lowBand = vlp[resN][pass * 2];
        float[,] highBand = vlp[resN][pass * 2 + 1];
        // vmin is the smallest interleaved column, which is stored at index 0. For example, offV =
        // 3 and offVdup = 2 give min(6, 5) = 5, so column 5 goes to index 0.
        int vmin = Math.Min(offV * 2, offVdup * 2 + 1);

        if (rec.Width == 1)
        {
            /* single column: copy, halving a high pass sample at an odd position */
            for (int row = 0, col = offH; col < offHP; row++, col++)
            {
                // A one-column area is not lifted. A sample in an odd column is halved high pass
                // data; an even column copies the low pass value.
                low[0, row] = rec.Left % 2 == 1 ? highBand[0, col] / 2f : lowBand[0, col];
            }
            return;
        }

        /* interleaving with scaling */
        for (int i = vdcCeilLeft; i < vdcCeilRight; i++)
        {
            // The source column is mirrored into Left..Right and then halved to index the low
            // band.
            int src = this.MirrorPosition(i * 2, rec.Left, rec.Right) / 2;
            for (int j = 0, col = offH; col < offHP; j++, col++)
            {
                low[2 * i - vmin, j] = CMV_0_2 * lowBand[src, col];
            }
        }
        for (int i = left; i < right; i++)
        {
            for (int j = 0, col = offH; col < offHP; j++, col++)
            {
                low[i * 2 + 1 - vmin, j] = CMV_0_1 * highBand[i, col];
            }
        }

        /* lifting steps */
        for (int i = vdcCeilLeft; i < vdcCeilRight; i++)
        {
            int prev = this.MirrorPosition(i * 2 - 1, rec.Left, rec.Right) - vmin;
            int next = this.MirrorPosition(i * 2 + 1, rec.Left, rec.Right) - vmin;
            for (int j = 0, col = offH; col < offHP; j++, col++)
            {
                low[2 * i - vmin, j] = low[2 * i - vmin, j] - CMV_2_1 * (low[prev, j] + low[next, j]);
            }
        }
        for (int i = left; i < right; i++)
        {
            int prev = this.MirrorPosition(i * 2, rec.Left, rec.Right) - vmin;
            int next = this.MirrorPosition(i * 2 + 2, rec.Left, rec.Right) - vmin;
            for (int j = 0, col = offH; col < offHP; j++, col++)
            {
                low[2 * i + 1 - vmin, j] = low[2 * i + 1 - vmin, j] - CMV_2_2 * (low[prev, j] + low[next, j]);
            }
        }
        for (int i = vdcCeilLeft; i < vdcCeilRight; i++)
        {
            int prev = this.MirrorPosition(i * 2 - 1, rec.Left, rec.Right) - vmin;
            int next = this.MirrorPosition(i * 2 + 1, rec.Left, rec.Right) - vmin;
            for (int j = 0, col = offH; col < offHP; j++, col++)
            {
                low[2 * i - vmin, j] = low[2 * i - vmin, j] - CMV_3_1 * (low[prev, j] + low[next, j]);
            }
        }
        for (int i = left; i < right; i++)
        {
            int prev = this.MirrorPosition(i * 2, rec.Left, rec.Right) - vmin;
            int next = this.MirrorPosition(i * 2 + 2, rec.Left, rec.Right) - vmin;
            for (int j = 0, col = offH; col < offHP; j++, col++)
            {
                low[2 * i + 1 - vmin, j] = low[2 * i + 1 - vmin, j] - CMV_3_2 * (low[prev, j] + low[next, j]);
            }
        }
    }

    /// <summary>
    /// Return the parameter minus one, or zero when the parameter is zero
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static int DecrementOrZero(int value)
    {
        if (value == 0) return 0;
        return value - 1;
    }

    /// <summary>
    /// Write a count as a variable length code
    /// </summary>
    /// <param name="val">number of coding passes</param>
    public void WriteVarLength(int val)
    {
        if (val == 1)
        {
            this.AppendBit((byte)0);
            return;
        }
        if (val == 2)
        {
            this.AppendBit((byte)1);
            this.AppendBit((byte)0);
            return;
        }
        this.AppendBit((byte)1);
        this.AppendBit((byte)1);
        if (val <= 5)
        {
            this.WriteBits(val - 3, 2);
            return;
        }
        this.AppendBit((byte)1);
        this.AppendBit((byte)1);
        // Five bits hold val - 6, which is 0..30, so 36 is the largest value here.
        if (val <= 36)
        {
            this.WriteBits(val - 6, 5);
            return;
        }
        this.AppendBit((byte)1);
        this.AppendBit((byte)1);
        this.AppendBit((byte)1);
        this.AppendBit((byte)1);
        this.AppendBit((byte)1);
        // Seven bits hold 0..127, so the largest count this prefix can carry is 164.
        this.WriteBits(val - 37, 7);
    }
}
