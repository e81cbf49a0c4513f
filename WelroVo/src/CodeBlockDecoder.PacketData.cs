/*
 * Reads coded packet data for a block, rebuilds sample values with an integer inverse 2D
 * transform, and gathers packets back into byte chunks. ReadData does one-time setup on Band2. It
 * then either resumes each component's reading at a saved stream position, or walks the shared
 * packet list in order. The current stream is shared state: SetStream swaps it, and the reading
 * and writing helpers act on whatever stream was set last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using WelroVo;
using WelroVo.Codecs;

internal partial class CodeBlockDecoder
{
    public void ReadData(Block block)
    {
        this.LogTiming("Start ReadData");
        // Setup runs once per Band2, because the flag is set before the work and later calls skip
        // straight to reading.
        if (!this.Band2.@as)
        {
            this.Band2.@as = true;
            this.Band2.i(ColorMethod.a);
            this.LogTiming("SetupPacketHeaders done");
            // Only with the default alignment are the packet entries sorted into the order
            // PacketComparer gives before reading.
            if (this.Geometry2 == default(Alignment))
            {
                PacketComparer comparer = new PacketComparer(this.Band2.j(), this.Band2.acd);
                comparer.a(this.Band2.ae);
                this.Band2.ae.Sort(comparer);
            }

            // One flag array is made per component and per level: level 0 gets one slot and every
            // higher level four. For example, a component whose ai value is 2 gets arrays of
            // lengths 1, 4 and 4.
            this.Band2.ac = new bool[(int) this.Geometry.a][][];
            for (int component = 0; component < this.Geometry.a; ++component)
            {
                this.Band2.ac[component] = new bool[this.Band2.ai[component] + 1][];
                for (int level = 0; level <= this.Band2.ai[component]; ++level)
                    this.Band2.ac[component][level] = level == 0 ? new bool[1] : new bool[4];
            }

            this.LogTiming("1");
            this.LogTiming("End of Setup");
        }

        // Center alignment reads each component from its own segment and then returns, so the
        // shared list Band2.ae is not used on this path.
        if (this.Geometry2 == Alignment.Center)
        {
            foreach (KeyValuePair<int, ComponentData> keyValuePair in block.a)
            {
                PrecinctInfo precinct = this.Band2.ad[keyValuePair.Key];
                ComponentData data    = keyValuePair.Value;
                // The lock covers both the stream swap and the reading, since the stream field is
                // shared across calls.
                lock (this)
                {
                    Segment2 segment = data.c();
                    this.SetStream(segment);
                    this.SetStreamPosition(precinct.aaz);
                    // Reading stops at the end of the stream, or when data.b reaches either the
                    // precinct's packet count or the segment's limit.
                    while (this.StreamPosition() < this.stream.Length && data.b < precinct.aaw.Length && data.b < segment.b())
                    {
                        PrecinctInfo next  = precinct.i();
                        PacketEntry  entry = new PacketEntry(precinct, data.b);
                        // When an entry cannot be read, Band2.ad moves on to the next precinct.
                        // That precinct's entries from aay to aax are then given data.b, and
                        // reading stops for this component.
                        if (!entry.c())
                        {
                            this.Band2.ad[keyValuePair.Key] = next;
                            precinct = next;
                            for (int index = precinct.aay; index <= precinct.aax; ++index)
                                precinct.a[index].a(data.b);
                            break;
                        }

                        ++data.b;
                        // Saving the position lets the next call resume right after the last
                        // packet read.
                        precinct.aaz = this.StreamPosition();
                    }
                }
            }

            return;
        }

        // Entries are read in list order until one fails or the position reaches the end mark in
        // au.a.
        foreach (PacketEntry entry in this.Band2.ae)
        {
            if (!entry.c())
                break;
            if (this.StreamPosition() >= this.Band2.au.a)
                break;
        }

        // With no end mark, or once it has been reached, the position is left alone.
        if (this.Band2.au.a == 0L)
            return;
        if (this.StreamPosition() >= this.Band2.au.a)
            return;
        if (DicomGlobal.GetRegWord("J2KAutoCorrectPaddingData", 0) <= 0)
            return;
        // Only when the setting is positive does the position jump to the end mark, capped at
        // three bytes before the stream end. For example, end mark 100 with stream length 90 gives
        // 87.
        this.SetStreamPosition(Math.Min(this.Band2.au.a, this.StreamLength() - 3L));
    }

    /// <summary>
    /// Undoes one level in place. The low half occupies the first (n+1)/2 rows and columns, and the
    /// high half the rest. Rows are rebuilt into numArray first, then columns are written back into
    /// coefficients.
    /// </summary>
    public void InverseWavelet2D(int[,] coefficients, int rows, int columns)
    {
        int[,] numArray = new int[rows, columns];
        int lowRows    = (rows + 1) / 2;
        int lowColumns = (columns + 1) / 2;

        for (int row = 0; row < (rows + 1) / 2; ++row)
        {
            int highRow     = row + lowRows;
            int highRowPrev = row + lowRows - 1;
            int evenRow     = row * 2;
            for (int column = 0; column < columns; ++column)
            {
                // At the edges the neighbours mirror: row 0 uses the following high row on both
                // sides, and a missing last high row is replaced by the one before it.
                int left  = row >= 1 ? coefficients[highRowPrev, column] : coefficients[highRow, column];
                int right = highRow < rows ? coefficients[highRow, column] : coefficients[highRowPrev, column];
                // 536870908 is four times 134217727, so the bias cancels. The result is the low
                // value minus (left+right+2)/4 rounded down, while the dividend stays
                // non-negative. For example, low 10 with neighbours 3 and 5 gives 10 - 2 = 8.
                numArray[evenRow, column] = coefficients[row, column] - (left + right + 2 + 536870908) / 4 + 134217727;
            }
        }

        for (int row = 0; row < rows / 2; ++row)
        {
            for (int column = 0; column < columns; ++column)
            {
                int next = 2 * row + 2 < rows ? numArray[row * 2 + 2, column] : numArray[row * 2, column];
                // 536870908 is twice 268435454, so the bias cancels again. Odd rows get the high
                // value plus half the sum of the even rows around them, rounded down; the last
                // even row stands in for a missing one below.
                numArray[row * 2 + 1, column] = coefficients[row + lowRows, column] + (numArray[row * 2, column] + next + 536870908) / 2 - 268435454;
            }
        }

        // The same two steps then run along each row, with the same mirroring at the column edges.
        for (int row = 0; row < rows; ++row)
        {
            for (int column = 0; column < (columns + 1) / 2; ++column)
            {
                int left  = column >= 1 ? numArray[row, column + lowColumns - 1] : numArray[row, column + lowColumns];
                int right = column + lowColumns < columns ? numArray[row, column + lowColumns] : numArray[row, column + lowColumns - 1];
                coefficients[row, column * 2] = numArray[row, column] - (left + right + 2 + 536870908) / 4 + 134217727;
            }

            for (int column = 0; column < columns / 2; ++column)
            {
                int next = 2 * column + 2 < columns ? coefficients[row, column * 2 + 2] : coefficients[row, column * 2];
                coefficients[row, column * 2 + 1] = numArray[row, column + lowColumns] + (coefficients[row, column * 2] + next + 536870908) / 2 - 268435454;
            }
        }
    }

    internal void SetStream(Stream value)
    {
        this.stream = value;
    }

    /// <summary>
    /// Writes the value at the given position, then restores the old position so sequential output
    /// continues where it was.
    /// </summary>
    internal void ReadAt(long position, uint value)
    {
        long savedPosition = this.stream.Position;
        this.stream.Position = position;
        this.WriteUInt32(value);
        this.stream.Position = savedPosition;
    }

    [SpecialName]
    public long StreamLength()
    {
        return this.stream.Length;
    }

    /// <summary>
    /// Each precinct's packets are written into a memory stream. Bytes from packets whose abd flag
    /// stays false remain in that stream and become part of the next chunk that is cut.
    /// </summary>
    internal List<TileEntry> CollectPackets()
    {
        List<TileEntry> ciList     = new List<TileEntry>();
        PrecinctInfo[,][] dcArray1 = this.Band2.af;
        int upperBound0 = dcArray1.GetUpperBound(0);
        int upperBound1 = dcArray1.GetUpperBound(1);
        for (int index0 = dcArray1.GetLowerBound(0); index0 <= upperBound0; ++index0)
        {
            for (int index1 = dcArray1.GetLowerBound(1); index1 <= upperBound1; ++index1)
            {
                PrecinctInfo[] dcArray2 = dcArray1[index0, index1];
                for (int index2 = 0; index2 < dcArray2.Length; ++index2)
                {
                    PrecinctInfo dc     = dcArray2[index2];
                    int          length = dc.aaw.Length;
                    int          offset = 0;
                    MemoryStream ms     = new MemoryStream();
                    TileEntry    last   = null;
                    for (int index3 = 0; index3 < length; ++index3)
                    {
                        PacketEntry de = dc.aaw[index3];
                        this.SetStream(ms);
                        de.d();
                        if (de.abd)
                        {
                            TileEntry ci2 = new TileEntry();
                            this.ResetState();
                            ci2.Data = ms.ToArray();
                            ms = new MemoryStream();
                            ci2.Slot = dc.j;
                            ci2.Priority = de.b;
                            ci2.Group = dc.aba;
                            ci2.Bounds = dc.b;
                            ci2.Rank = dc.c;
                            // Offset is the running total of this precinct's earlier chunks. For
                            // example, if DataLength gives 40 then 25, the offsets are 0, 40 and
                            // 65.
                            ci2.Offset = offset;
                            offset += ci2.DataLength();
                            last = ci2;
                            ciList.Add(ci2);
                        }
                        else if (index3 < length - 1)
                        {
                            // A packet that did not close a chunk increments the counter abc on
                            // the next entry of de.a.aaw.
                            de.a.aaw[index3 + 1].abc++;
                        }
                    }

                    // Only the last chunk of each precinct is flagged IsEncoded.
                    if (last != null)
                        last.IsEncoded = true;
                    this.ResetState();
                }
            }
        }

        // The final order comes from TileEntry's own comparison, not from traversal order.
        ciList.Sort();
        return ciList;
    }

    internal void ResetStream(bool value)
    {
        this.WriteContainer(this.stream, value);
    }
}
