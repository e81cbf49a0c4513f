/*
 * Applies and undoes one level of the reversible integer 5/3 lifting wavelet of JPEG 2000 on a
 * component's coefficient blocks. ForwardTransform filters the block at coefficients[index - 1][0]
 * vertically into two temporary row buffers, then filters each buffer horizontally into the four
 * blocks at coefficients[index]. InverseTransform runs these passes in reverse order, horizontal
 * then vertical, and writes the rebuilt samples back into coefficients[index - 1][0]. Going
 * forward each pass computes high-pass values before low-pass ones, and going back it restores low
 * before high, because each step reads values the other produced.
 */
using System;
using System.Drawing;

internal partial class CodeBlockDecoder
{
    //Forward Discrete Wavelet Transform
    public void ForwardTransform(int component, dq bands, int level)
    {
        int[][][,] coefficients = Coefficients[component];
        bands.l(component, level);
        Rectangle area = bands.l(component, level + 1);
        int[][,] columns = new int[2][,];
        // Level r reads the block one slot below index and writes at index; one level up, index is
        // one lower, e.g. with a count of 5, level 1 gives index 5 and level 2 gives 4.
        int index = GetBlockCount(bands, component) - level + 1;
        LogTiming("Start of FDWT - r=" + level.ToString());
        // Level 0 has nothing below it, so the method stops after logging and before any buffer is
        // allocated.
        if (level == 0)
            return;
        EnsureBlockArrays<int>(component, index, GetBlockCount(bands, component), Coefficients);
        int lowStart = bands.k(component, level, 0);
        int lowEnd = bands.l(component, level, 0);
        int highStart = bands.k(component, level, 2);
        int highEnd = bands.l(component, level, 2);
        columns[0] = new int[area.Width, lowEnd - lowStart];
        columns[1] = new int[area.Width, highEnd - highStart];
        int[,] source = coefficients[index - 1][0];
        int[,] low = columns[0];
        int[,] high = columns[1];
        // A single-row area cannot be filtered: an odd row keeps its sample doubled as high-pass
        // and an even row copies it as low-pass, and the inverse halves it again, e.g. 7 becomes
        // 14 and back to 7.
        if (area.Height == 1)
        {
            for (int x = 0, column = area.Left; column < area.Right; x++, column++)
            {
                if (area.Top % 2 == 1)
                    high[x, 0] = source[column, area.Top] * 2;
                else
                    low[x, 0] = source[column, area.Top];
            }
        }
        else
        {
            // Predict step: each odd row becomes its sample minus the floor of the mean of the
            // even rows either side, those positions being passed through MirrorPosition. For
            // example odd 15 between evens 10 and 13 gives 15 - (23 >> 1) = 4.
            for (int row = area.Top / 2; row < area.Bottom / 2; row++)
            {
                int previous = MirrorPosition(row * 2, lowStart * 2, lowEnd * 2);
                int next = MirrorPosition(row * 2 + 2, lowStart * 2, lowEnd * 2);
                for (int x = 0, column = area.Left; column < area.Right; x++, column++)
                    high[x, row - highStart] = source[column, row * 2 + 1] - (source[column, previous] + source[column, next] >> 1);
            }
            // Update step, which must follow the predict loop because it reads the finished high
            // rows: each even row adds (left + right + 2) >> 2 of its high neighbours, so 10 with
            // neighbours 4 and -1 becomes 10 + (5 >> 2) = 11.
            for (int row = (area.Top + 1) / 2; row < (area.Bottom + 1) / 2; row++)
            {
                int target = MirrorPosition(row * 2, area.Top, area.Bottom) / 2;
                int previous = MirrorPosition(row * 2 - 1, area.Top, area.Bottom) / 2;
                int next = MirrorPosition(row * 2 + 1, area.Top, area.Bottom) / 2;
                for (int x = 0, column = area.Left; column < area.Right; x++, column++)
                    low[x, target - lowStart] = source[column, row * 2] + (high[x, previous - highStart] + high[x, next - highStart] + 2 >> 2);
            }
        }
        LogTiming("Middle of FDWT");
        // Horizontal pass over each vertical band: band 0 fills output blocks 0 and 1 and band 1
        // fills blocks 2 and 3, with low-pass at band * 2 and high-pass at band * 2 + 1.
        for (int band = 0; band < 2; band++)
        {
            int start = bands.k(component, level, band * 2);
            int end = bands.l(component, level, band * 2);
            int lowFirst = bands.i(component, level, band * 2);
            int lowLast = bands.j(component, level, band * 2);
            int highFirst = bands.i(component, level, band * 2 + 1);
            int highLast = bands.j(component, level, band * 2 + 1);
            int[,] input = columns[band];
            int[,] lowOut = coefficients[index][band * 2];
            int[,] highOut = coefficients[index][band * 2 + 1];
            // Offset is the first absolute column held in the buffer, so subtracting it turns
            // column positions into buffer indices; for lowFirst 3 and highFirst 2 it is min(6, 5)
            // = 5.
            int offset = Math.Min(lowFirst * 2, highFirst * 2 + 1);
            if (area.Width == 1)
            {
                for (int y = 0, row = start; row < end; y++, row++)
                {
                    if (area.Left % 2 == 1)
                        highOut[0, row] = input[0, y] * 2;
                    else
                        lowOut[0, row] = input[0, y];
                }
            }
            else
            {
                // Same predict-then-update order as the vertical pass, now along columns; the low
                // loop reads highOut, so it has to run second.
                for (int column = highFirst; column < highLast; column++)
                {
                    int previous = MirrorPosition(column * 2, lowFirst * 2, lowLast * 2);
                    int next = MirrorPosition(column * 2 + 2, lowFirst * 2, lowLast * 2);
                    for (int y = 0, row = start; row < end; y++, row++)
                        highOut[column, row] = input[column * 2 + 1 - offset, y] - (input[previous - offset, y] + input[next - offset, y] >> 1);
                }
                for (int column = lowFirst; column < lowLast; column++)
                {
                    int target = MirrorPosition(column * 2, area.Left, area.Right) / 2;
                    int previous = MirrorPosition(column * 2 - 1, area.Left, area.Right) / 2;
                    int next = MirrorPosition(column * 2 + 1, area.Left, area.Right) / 2;
                    for (int y = 0, row = start; row < end; y++, row++)
                        lowOut[target, row] = input[column * 2 - offset, y] + (highOut[previous, row] + highOut[next, row] + 2 >> 2);
                }
            }
        }
        LogTiming("End of FDWT");
    }

    //Inverse Discrete Wavelet Transform
    public bool InverseTransform(int component, dq bands, int level)
    {
        int[][][,] coefficients = Coefficients[component];
        bands.l(component, level);
        Rectangle area = bands.l(component, level + 1);
        int[][,] columns = new int[2][,];
        int index = GetBlockCount(bands, component) - level + 1;
        if (level == 0)
            return false;
        // Nothing is rebuilt unless at least one of the four ac entries for this index is set.
        if (!bands.ac[component][index][0] && !bands.ac[component][index][1] && !bands.ac[component][index][2] && !bands.ac[component][index][3])
            return false;
        // Clearing these entries and setting entry 0 one slot lower means a call for level + 1,
        // whose index is one smaller, finds its input marked.
        for (int band = 0; band < 4; band++)
            bands.ac[component][index][band] = false;
        bands.ac[component][index - 1][0] = true;
        EnsureBlockArrays<int>(component, index - 1, GetBlockCount(bands, component), Coefficients);
        for (int band = 0; band < 2; band++)
        {
            int start = bands.k(component, level, band * 2);
            int end = bands.l(component, level, band * 2);
            int lowFirst = bands.i(component, level, band * 2);
            int lowLast = bands.j(component, level, band * 2);
            int highFirst = bands.i(component, level, band * 2 + 1);
            int highLast = bands.j(component, level, band * 2 + 1);
            columns[band] = new int[area.Width, end - start];
            int[,] output = columns[band];
            int[,] lowIn = coefficients[index][band * 2];
            int[,] highIn = coefficients[index][band * 2 + 1];
            int offset = Math.Min(lowFirst * 2, highFirst * 2 + 1);
            if (area.Width == 1)
            {
                for (int y = 0, row = start; row < end; y++, row++)
                {
                    if (area.Left % 2 == 1)
                        output[0, y] = highIn[0, row] / 2;
                    else
                        output[0, y] = lowIn[0, row];
                }
            }
            else
            {
                // Undo the update first: subtracting the same rounded term restores each even
                // column exactly, e.g. 11 - ((4 - 1 + 2) >> 2) = 10; the predict can only be
                // undone after this, since it needs the restored even values.
                for (int column = lowFirst; column < lowLast; column++)
                {
                    int source = MirrorPosition(column * 2, area.Left, area.Right) / 2;
                    int previous = MirrorPosition(column * 2 - 1, area.Left, area.Right) / 2;
                    int next = MirrorPosition(column * 2 + 1, area.Left, area.Right) / 2;
                    for (int y = 0, row = start; row < end; y++, row++)
                        output[column * 2 - offset, y] = lowIn[source, row] - (highIn[previous, row] + highIn[next, row] + 2 >> 2);
                }
                // Adds back the floored mean of the restored even neighbours, turning 4 back into
                // 4 + (23 >> 1) = 15.
                for (int column = highFirst; column < highLast; column++)
                {
                    int previous = MirrorPosition(column * 2, area.Left, area.Right);
                    int next = MirrorPosition(column * 2 + 2, area.Left, area.Right);
                    for (int y = 0, row = start; row < end; y++, row++)
                        output[column * 2 + 1 - offset, y] = highIn[column, row] + (output[previous - offset, y] + output[next - offset, y] >> 1);
                }
            }
        }
        int lowStart = bands.k(component, level, 0);
        int lowEnd = bands.l(component, level, 0);
        int highStart = bands.k(component, level, 2);
        bands.l(component, level, 2);
        int[,] target = coefficients[index - 1][0];
        int[,] low = columns[0];
        int[,] high = columns[1];
        // As in the forward case a single row is copied or halved, and the early return skips the
        // vertical lifting below.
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
        // Vertical inverse, again update before predict: the even rows of target are written
        // first, and the odd-row loop then reads them from target itself.
        for (int row = (area.Top + 1) / 2; row < (area.Bottom + 1) / 2; row++)
        {
            int source = MirrorPosition(row * 2, area.Top, area.Bottom) / 2;
            int previous = MirrorPosition(row * 2 - 1, area.Top, area.Bottom) / 2;
            int next = MirrorPosition(row * 2 + 1, area.Top, area.Bottom) / 2;
            for (int x = 0, column = area.Left; column < area.Right; x++, column++)
                target[column, row * 2] = low[x, source - lowStart] - (high[x, previous - highStart] + high[x, next - highStart] + 2 >> 2);
        }
        for (int row = area.Top / 2; row < area.Bottom / 2; row++)
        {
            int previous = MirrorPosition(row * 2, area.Top, area.Bottom);
            int next = MirrorPosition(row * 2 + 2, area.Top, area.Bottom);
            for (int x = 0, column = area.Left; column < area.Right; x++, column++)
                target[column, row * 2 + 1] = high[x, row - highStart] + (target[column, previous] + target[column, next] >> 1);
        }
        return true;
    }
}
