using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo.Internal
{
    /// <summary>
    /// An explicit lookup table: Data (ushort[] or short[]) holds the output for the inputs
    /// MinValue, MinValue + 1, ...
    /// </summary>
    public class LookupTable
    {
        public Array Data;
        public int MinValue;
    }
}

[Flags]
internal enum FlipState
{
    Unchanged = 0,
    doFlipHorizontal = 1,
    doFlipVertical = 2
}

/// <summary>
/// One mask subtraction item: which frames it applies to, the mask and contrast frames, and the
/// sub-pixel shift of the mask.
/// </summary>
internal class DicomMaskRange
{
    public MaskMode Mode;
    public int[] ApplicableFrames;
    public int[] MaskFrames;
    public int[] ContrastFrames;
    public int NumberOfContrastFrames;
    public int SubtractionItemId;
    public int TIDOffset;
    public PointF MaskShift;
    public float MaskFraction = 1f;

    public object Clone() => MemberwiseClone();
}

internal partial class ImageRenderer
{
    /// <summary>
    /// Keeps the pinned pixel buffer of an SKBitmap until Skia releases the pixels.
    /// </summary>
    private class HandleHolder
    {
        public GCHandle Handle;

        public void Release(IntPtr address, object context) => Handle.Free();
    }

    /// <summary>
    /// Turns stored pixel values into signed or unsigned integers (Mask keeps the stored bits,
    /// Bias is the sign bit of signed data), and those through the modality table in Table.
    /// </summary>
    private class LookupMapper
    {
        public int Mask;
        public int Bias;
        public WindowLevelMapper Table;

        int Map(int value)
        {
            value &= Mask;
            return (value & Bias) != 0 ? value | ~Mask : value;
        }

        public int MapByte(byte value) => Map(value);

        public int MapUShort(ushort value) => Map(value);

        public int MapUInt(uint value) => Map((int)value);

        public float MapIndexToValue(int value)
        {
            int[] samples = Table.GetSamples();
            int index = Math.Min(Math.Max(value - Table.GetWindowStart(), 0), samples.Length - 1);
            return samples[index];
        }
    }

    private class LinearScale
    {
        public float Slope;
        public float Intercept;

        public float Apply(int value) => value * Slope + Intercept;
    }

    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new DelegateCache();
        public static Converter<int, float> ToFloatConverter;

        public float ToFloat(int value) => value;
    }

    /// <summary>
    /// Opens the external file that holds the pixel data, once per frame asked for.
    /// </summary>
    internal class FileSource
    {
        public string Path;

        public Stream OpenStream(int frame) => new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// The state RenderPixels shares with its parallel row loop.
    /// </summary>
    private class DrawRequest
    {
        public ImageRenderer Owner;
        public byte[] ByteBuffer;
        public ushort[] ShortBuffer;
        public DrawType Kind;
        public DrawType OverlayKind;
        public int Width;
        public int Height;
        public int Stride;
        public int OffsetX;
        public int Flags;
        public int FrameCount;
        public int Depth;
        public int Threshold;
        public byte[] OverlayBytes;
        public ushort[] OverlayShorts;
        public uint[] OverlayInts;
        public PaletteLut Palette;
        public int[] Lengths;
        public int[] Offsets;

        /// <summary>
        /// Renders one output row of the visible area.
        /// </summary>
        public void RenderFrame(int row)
        {
            Owner.CopyPixelData(ByteBuffer, ShortBuffer, Kind, Width, Height, Stride, OffsetX, OverlayKind, OverlayBytes, OverlayShorts, OverlayInts, FrameCount, Depth, Palette, Lengths, Offsets, Threshold, 0, Flags, row, row + 1);
        }
    }

    private FilterMode GetFilterMode(float zv, float zh)
    {
        bool mag = zv > 1 || zh > 1;
        FilterMode mode = mag ? GetPrimaryFilter() : GetSecondaryFilter();
        // The default resolves to replicate when magnifying and to moving average when reducing.
        if (mode == FilterMode.Default)
            mode = mag ? FilterMode.Replicate : FilterMode.MovingAverage;

        return mode;
    }

    /// <summary>
    /// Renders the frames into data, averaging them when there are several.
    /// </summary>
    private void RenderMaskFrame(PixelBufferKind use, Rectangle mapArea, DrawType outputType, ushort[] data, int outputBits, int[] frames, bool useMask, Matrix m, bool realTime)
    {
        if (frames == null || frames.Length == 0)
            return;

        if (frames.Length == 1)
        {
            RenderPixels(null, data, mapArea, outputType, m, mapArea, mapArea.Width * 2, 2, outputBits, null, true, use, frames[0], false, false, realTime);
            return;
        }

        // Sums are held as int so that adding 16-bit frames does not overflow ushort; data is
        // reused for every frame.
        int samps = mapArea.Width * mapArea.Height;
        int[] sum = DicomMediaUtilities.CreateInt32Array(samps);

        foreach (int f in frames)
        {
            RenderPixels(null, data, mapArea, outputType, m, mapArea, mapArea.Width * 2, 2, outputBits, null, true, use, f, false, false, realTime);

            for (int i = 0; i < samps; i++)
                sum[i] += data[i];
        }

        int count = frames.Length;
        for (int i = 0; i < samps; i++)
            data[i] = (ushort)(sum[i] / count);
    }

    /// <summary>
    /// The smoothed (filtered) render of the other copy (DicomImage.Smooth). True when the area
    /// counts as drawn; this version has no resampling passes, so the plain render always draws
    /// (the "NoSmooth" override still skips the drawing, as there).
    /// </summary>
    private bool RenderFromCache(byte[] dcDest, ushort[] shDest, Matrix m1, Rectangle drawableArea, PixelBufferKind use, Rectangle mapArea, DrawType inputType, DrawType outputType, int mapRowStep, int mapColStep, int outputBits, int frame, IList<Color> finallookup, bool useSmoothing, bool useMasking, PixelRequest request)
    {
        return DataSet.Overrides.ContainsKey("NoSmooth");
    }
}
