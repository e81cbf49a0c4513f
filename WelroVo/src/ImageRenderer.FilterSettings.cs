/*
 * Holds a renderer's filter, scale, index, limit and mask-range settings behind getter and setter
 * pairs, with shared defaults and lookup tables filled once by a static constructor. The mask
 * helpers wrap one or more frames into a single DicomMaskRange and store it through SetMaskRanges.
 * Feature checks test bits of the presentation-feature flags.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;

internal partial class ImageRenderer : IDisposable
{
    /// <summary>
    /// Runs once, before the type is first used, so the defaults and tables exist before any
    /// instance reads them.
    /// </summary>
    static ImageRenderer()
    {
        DefaultScaleA = 1;
        DefaultLutIndex = 1;
        DefaultFrameIndex = 1;
        CodeNames = new string[] { "LE", "RT", "PR", "DI", "PA", "PL", "CR", "CD", "D", "V", "R", "M", "L" };
        // Each entry has one bit set, equal to 1 shifted left by its position from 0 to 7.
        BitMasks = new byte[] { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80 };
    }

    public void SetScale(float value) { this.scale = value; }

    public FilterMode GetPrimaryFilter() => this.minFilter;

    public void SetPrimaryFilter(FilterMode value) { this.minFilter = value; }

    public FilterMode GetSecondaryFilter() => this.filterMode;

    public void SetSecondaryFilter(FilterMode value) { this.filterMode = value; }

    public int GetIndex() => this.index;

    public void SetIndex(int value) { this.index = value; }

    public int GetLimit() => this.limit;

    public void SetLimit(int value) { this.limit = value; }

    public DicomMaskRange[] GetMaskRanges() => this.MaskRanges;

    public void SetMaskRanges(DicomMaskRange[] value) { this.MaskRanges = value; }

    /// <summary>
    /// Sets the mask range.
    /// </summary>
    /// <param name="frames">Mask frames.</param>
    /// <param name="mode">Mask mode.</param>
    public void ApplyMaskFrames(int[] frames, MaskMode mode)
    {
        var maskRange = new DicomMaskRange { MaskFrames = frames, Mode = mode };
        // Stores a fresh one-element array, so any earlier ranges are discarded rather than
        // appended to.
        this.SetMaskRanges(new[] { maskRange });
    }

    /// <summary>
    /// Sets the mask range.
    /// </summary>
    /// <param name="frame">Mask frame.</param>
    /// <param name="mode">Mask mode.</param>
    public void ApplyMaskFrame(int frame, MaskMode mode)
    {
        this.ApplyMaskFrames(new[] { frame }, mode);
    }

    /// <summary>
    /// True when any bit of feature is also set in PresentationFeatures, so a combined flag value
    /// passes if just one bit matches.
    /// </summary>
    internal bool HasFeature(PresentationStateFeatures feature) => (feature & this.PresentationFeatures) != 0;

    internal virtual float GetBaseScale() => 1.0f;

    /// <summary>
    /// Clamps into 1..FrameCount; with FrameCount 10, 0 becomes 1 and 15 becomes 10, and if
    /// FrameCount is below 1 the result is 1.
    /// </summary>
    private int ClampToRange(int value) => Math.Max(Math.Min(value, this.FrameCount), 1);

    internal class CacheEntry
    {
        internal Point[] Positions;
        internal int[] Depths;
        internal string Key2 = "";
        internal DateTime Timestamp;
        internal Matrix Transform;
        internal Point[] Outline;
        internal int[] Pixels2;
    }

    internal enum PixelBufferKind
    {
        First = 0,
        Second = 1,
        Third = 2,
        Fourth = 3,
        Fifth = 4,
    }
}
