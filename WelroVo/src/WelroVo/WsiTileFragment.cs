using System;
using System.Diagnostics.CodeAnalysis;

namespace WelroVo
{
  /// <summary>
  /// Represents tile offset information.
  /// </summary>
  public struct WsiTileFragment
  {
    /// <summary>
    /// The struct has value semantics, so a copy read from a collection must be written back for a
    /// setter change to persist.
    /// </summary>
    private int frameIndex;
    /// <summary>
    /// A long offset allows fragment data beyond 2 GB, while a single tile length is capped by the
    /// uint range.
    /// </summary>
    private long offset;
    private uint length;

    /// <summary>
    /// Gets or sets the index of the fragment in the basic offset table.
    /// </summary>
    public int Index { readonly get { return this.frameIndex; } set { this.frameIndex = value; } }

    /// <summary>
    /// Gets or sets the beginning offset of the tile relative to the start of fragment data from which the offset table was read.
    /// </summary>
    public long Offset { readonly get { return this.offset; } set { this.offset = value; } }

    /// <summary>
    /// Gets or sets the length of the tile data section.
    /// </summary>
    public uint Length { readonly get { return this.length; } set { this.length = value; } }
  }
}
