using System;
using System.Drawing;

internal partial class CodeBlockDecoder
{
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
            int prev = this.MirrorPosition(i * 2, offV * 2, offVP * 2) - vmin;
            int next = this.MirrorPosition(i * 2 + 2, offV * 2, offVP * 2) - vmin;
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
            int prev = this.MirrorPosition(i * 2, offV * 2, offVP * 2) - vmin;
            int next = this.MirrorPosition(i * 2 + 2, offV * 2, offVP * 2) - vmin;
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
