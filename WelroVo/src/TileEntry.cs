/*
 * Holds one tile's bounds, data and ordering keys; sorting puts lower Priority first, then lower
 * Group, then lower Rank, so at equal priority a Group 1 tile comes before a Group 2 tile.
 */
using System;
using System.Drawing;

class TileEntry : IComparable<TileEntry>
{
    internal RectangleF Bounds;
    internal int Rank;
    internal int Slot;
    internal byte[] Data;
    internal bool IsEncoded;
    internal int Priority;
    internal int Group;
    internal int Offset;

    internal int DataLength => Data.Length;

    public int CompareTo(TileEntry other)
    {
        if (Priority != other.Priority)
            return Math.Sign(Priority - other.Priority);
        if (Group != other.Group)
            return Math.Sign(Group - other.Group);
        return Math.Sign(Rank - other.Rank);
    }
}
