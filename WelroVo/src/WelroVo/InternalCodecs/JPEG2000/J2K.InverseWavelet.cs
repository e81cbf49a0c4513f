using System;
using System.Drawing;

namespace WelroVo.InternalCodecs.JPEG2000
{
    // The two inverse wavelet transforms, written after the ones in the other copy of this class
    // (CodeBlockDecoder.cs and CodeBlockDecoder.InverseWavelet.cs, which stay out of the build).
    partial class J2K
    {
        // Inverse 5/3 (reversible) wavelet transform of one level, in place in IntValues
        public bool ReversibleIDWT_New(int component, Tile tile, int level)
        {
            int[][][,] coefficients = IntValues[component];
            Rectangle area = tile.Area(component, level + 1);
            int[][,] columns = new int[2][,];
            int index = NL(tile, component) - level + 1;
            if (level == 0)
                return false;
            if (!tile.Dirty[component][index][0] && !tile.Dirty[component][index][1] && !tile.Dirty[component][index][2] && !tile.Dirty[component][index][3])
                return false;
            // Flags are cleared only after the early return above, so a call that rebuilds nothing
            // leaves them untouched.
            for (int band = 0; band < 4; band++)
                tile.Dirty[component][index][band] = false;
            // Marks the finer level as holding data so the next level up can be rebuilt from it.
            tile.Dirty[component][index - 1][0] = true;
            ConfirmLevels<int>(component, index - 1, NL(tile, component), IntValues);
            for (int band = 0; band < 2; band++)
            {
                int start = tile.Tby0(component, level, band * 2);
                int end = tile.Tby1(component, level, band * 2);
                int lowFirst = tile.Tbx0(component, level, band * 2);
                int lowLast = tile.Tbx1(component, level, band * 2);
                int highFirst = tile.Tbx0(component, level, band * 2 + 1);
                int highLast = tile.Tbx1(component, level, band * 2 + 1);
                columns[band] = new int[area.Width, end - start];
                int[,] output = columns[band];
                int[,] lowIn = coefficients[index][band * 2];
                int[,] highIn = coefficients[index][band * 2 + 1];
                int offset = Math.Min(lowFirst * 2, highFirst * 2 + 1);
                if (area.Width == 1)
                {
                    for (int y = 0, row = start; row < end; y++, row++)
                    {
                        // A single-column region keeps one sample in whichever band its parity picks;
                        // an odd sample was stored doubled, so it is halved here.
                        if (area.Left % 2 == 1)
                            output[0, y] = highIn[0, row] / 2;
                        else
                            output[0, y] = lowIn[0, row];
                    }
                }
                else
                {
                    // The inverse must run the lifting steps in reverse of the forward order: remove
                    // the update from the low samples first, because the predict step below reads
                    // those restored even samples.
                    for (int column = lowFirst; column < lowLast; column++)
                    {
                        int source = Reflect(column * 2, area.Left, area.Right) / 2;
                        int previous = Reflect(column * 2 - 1, area.Left, area.Right) / 2;
                        int next = Reflect(column * 2 + 1, area.Left, area.Right) / 2;
                        for (int y = 0, row = start; row < end; y++, row++)
                            output[column * 2 - offset, y] = lowIn[source, row] - (highIn[previous, row] + highIn[next, row] + 2 >> 2);
                    }
                    // Reads even outputs written by the loop above, so this loop must stay second.
                    for (int column = highFirst; column < highLast; column++)
                    {
                        int previous = Reflect(column * 2, area.Left, area.Right);
                        int next = Reflect(column * 2 + 2, area.Left, area.Right);
                        for (int y = 0, row = start; row < end; y++, row++)
                            output[column * 2 + 1 - offset, y] = highIn[column, row] + (output[previous - offset, y] + output[next - offset, y] >> 1);
                    }
                }
            }
            int lowStart = tile.Tby0(component, level, 0);
            int lowEnd = tile.Tby1(component, level, 0);
            int highStart = tile.Tby0(component, level, 2);
            int[,] target = coefficients[index - 1][0];
            int[,] low = columns[0];
            int[,] high = columns[1];
            if (area.Height == 1)
            {
                for (int x = 0, column = area.Left; column < area.Right; x++, column++)
                {
                    if (area.Top % 2 != 1)
                        target[column, area.Top] = low[x, 0];
                    else
                        target[column, area.Top] = high[x, 0] / 2;
                }
                return true;
            }
            // Vertical pass comes last here because the forward transform ran it first; even rows are
            // restored before odd rows for the same lifting reason.
            for (int row = (area.Top + 1) / 2; row < (area.Bottom + 1) / 2; row++)
            {
                int source = Reflect(row * 2, area.Top, area.Bottom) / 2;
                int previous = Reflect(row * 2 - 1, area.Top, area.Bottom) / 2;
                int next = Reflect(row * 2 + 1, area.Top, area.Bottom) / 2;
                for (int x = 0, column = area.Left; column < area.Right; x++, column++)
                    target[column, row * 2] = low[x, source - lowStart] - (high[x, previous - highStart] + high[x, next - highStart] + 2 >> 2);
            }
            // Odd rows use the even rows of target just written, so the order of these two loops is
            // fixed.
            for (int row = area.Top / 2; row < area.Bottom / 2; row++)
            {
                int previous = Reflect(row * 2, area.Top, area.Bottom);
                int next = Reflect(row * 2 + 2, area.Top, area.Bottom);
                for (int x = 0, column = area.Left; column < area.Right; x++, column++)
                    target[column, row * 2 + 1] = high[x, row - highStart] + (target[column, previous] + target[column, next] >> 1);
            }
            return true;
        }

        /// <summary>
        /// Do 2D-IDWT
        /// </summary>
        /// <param name="component">The component</param>
        /// <param name="tile">The tile: band layout and flags</param>
        /// <param name="resolution">The resolution</param>
        /// <returns>Success</returns>
        public bool IrreversibleIDWT(int component, Tile tile, int resolution)
        {
            this.LogTime("Start of I-IDWT");
            // The level index counts down as the resolution rises, so resN - 1 is the next finer level
            // that receives the result.
            int resN = NL(tile, component) - resolution + 1;
            // Resolution 0 has no level below it to rebuild, so it returns before any array is
            // touched.
            if (resolution == 0)
            {
                return false;
            }
            this.ConfirmLevels<float>(component, resN - 1, NL(tile, component), FloatValues);
            // If none of the four subband flags is set, this level has already been rebuilt or holds
            // nothing, and the method returns false.
            if (!tile.Dirty[component][resN][0] && !tile.Dirty[component][resN][1] && !tile.Dirty[component][resN][2] && !tile.Dirty[component][resN][3])
            {
                return false;
            }
            // Clearing these flags and setting the low tile flag of the finer level makes a repeated
            // call for the same level return false.
            for (int subband = 0; subband < 4; subband++)
            {
                tile.Dirty[component][resN][subband] = false;
            }
            tile.Dirty[component][resN - 1][0] = true;

            float[][][,] vm = FloatValues[component];
            Rectangle rec = tile.Area(component, resolution + 1);
            float[][,] lowpass = new float[2][,];

            /* horizontal pass for low pass and high pass rows */
            for (int pass = 0; pass < 2; pass++)
            {
                // Both horizontal passes must finish first, because the vertical pass below reads
                // lowpass[0] and lowpass[1].
                IrreversibleIDWT_H(component, tile, resolution, -1.5861343f, -0.052980117f, 0.8829111f, 0.44350687f, 1.2301741f, 0.8128931f, resN, vm, rec, lowpass, pass);
            }

            this.LogTime("Middle of I-IDWT");
            int offV = tile.Tby0(component, resolution, 0);
            int offVP = tile.Tby1(component, resolution, 0);
            int offH = tile.Tby0(component, resolution, 2);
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
                    // index in the low tile.
                    int src = this.Reflect(j * 2, rec.Top, rec.Bottom) / 2;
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
                    int prev = this.Reflect(j * 2 - 1, rec.Top, rec.Bottom);
                    int next = this.Reflect(j * 2 + 1, rec.Top, rec.Bottom);
                    for (int i = left; i < right; i++)
                    {
                        low[i, 2 * j] = low[i, 2 * j] - 0.44350687f * (low[i, prev] + low[i, next]);
                    }
                }
                for (int j = vdcFloorTop; j < vdcFloorBottom; j++)
                {
                    // Odd rows are mirrored against rec, the bounds of the area, like the even rows.
                    int prev = this.Reflect(j * 2, rec.Top, rec.Bottom);
                    int next = this.Reflect(j * 2 + 2, rec.Top, rec.Bottom);
                    for (int i = left; i < right; i++)
                    {
                        low[i, 2 * j + 1] = low[i, 2 * j + 1] - 0.8829111f * (low[i, prev] + low[i, next]);
                    }
                }
                for (int j = vdcCeilTop; j < vdcCeilBottom; j++)
                {
                    int prev = this.Reflect(j * 2 - 1, rec.Top, rec.Bottom);
                    int next = this.Reflect(j * 2 + 1, rec.Top, rec.Bottom);
                    for (int i = left; i < right; i++)
                    {
                        low[i, 2 * j] = low[i, 2 * j] - -0.052980117f * (low[i, prev] + low[i, next]);
                    }
                }
                for (int j = vdcFloorTop; j < vdcFloorBottom; j++)
                {
                    int prev = this.Reflect(j * 2, rec.Top, rec.Bottom);
                    int next = this.Reflect(j * 2 + 2, rec.Top, rec.Bottom);
                    for (int i = left; i < right; i++)
                    {
                        low[i, 2 * j + 1] = low[i, 2 * j + 1] - -1.5861343f * (low[i, prev] + low[i, next]);
                    }
                }
            }

            this.LogTime("End of I-IDWT");
            return true;
        }
    }
}
