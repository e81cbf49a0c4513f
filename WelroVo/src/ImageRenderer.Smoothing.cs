using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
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
/// sub-pixel shift of the mask. Contrast Frame Averaging, when absent, means one contrast frame.
/// </summary>
internal class DicomMaskRange
{
    public MaskMode Mode;
    public int[] ApplicableFrames;
    public int[] MaskFrames;
    public int[] ContrastFrames;
    public int NumberOfContrastFrames = 1;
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
    /// Fills the order filter weights for sample fraction z at f[offset...]; a is the cubic
    /// spline alpha.
    /// </summary>
    private static void MakeFilterWeights(double z, float[] f, int offset, int o, FilterMode mode, float a)
    {
        switch (mode)
        {
            case FilterMode.Replicate:
                f[offset] = f[offset + 1] = f[offset + 2] = f[offset + 3] = 0;
                f[z < 0.5 ? offset + 1 : offset + 2] = 1;
                break;

            case FilterMode.BiLinear:
                f[offset + 1] = (float)z;
                f[offset] = (float)(1 - z);
                break;

            case FilterMode.BSpline2:
            {
                float t = (float)z, t2 = t * t, t3 = t2 * t;
                f[offset] = (-t3 + 2 * t2 - t) / 2;
                f[offset + 1] = (3 * t3 - 5 * t2 + 2) / 2;
                f[offset + 2] = (-3 * t3 + 4 * t2 + t) / 2;
                f[offset + 3] = (t3 - t2) / 2;
                break;
            }

            case FilterMode.BSpline:
                f[offset + 3] = (float)(DicomMediaUtilities.Cube(z) / 6);
                f[offset + 2] = (float)(DicomMediaUtilities.Cube(z + 1) / 6 - DicomMediaUtilities.Cube(z) * 2 / 3);
                f[offset + 1] = (float)(DicomMediaUtilities.Cube(z - 1) * 2 / 3 + DicomMediaUtilities.Cube(2 - z) / 6);
                // The first weight is 1 minus the others, so flat areas keep their value.
                f[offset] = 1 - f[offset + 3] - f[offset + 2] - f[offset + 1];
                break;

            case FilterMode.CubicSpline:
            {
                double z2 = z * z, z3 = z * z * z;
                // Cubic convolution kernel with parameter a; its weights over z-1..z+2 fall in
                // the reverse order of the indices.
                f[offset + 3] = (float)(-a * z3 + a * z2);
                f[offset + 2] = (float)((-a - 2) * z3 + (2 * a + 3) * z2 - a * z);
                f[offset + 1] = (float)((a + 2) * z3 - (a + 3) * z2 + 1);
                f[offset] = 1 - f[offset + 3] - f[offset + 2] - f[offset + 1];
                break;
            }

            case FilterMode.MovingAverage:
            {
                // The first and last taps are partial and share 1-z; each inner tap gets
                // 1/(o-1), so o = 3 and z = 0.5 give 0.25, 0.5, 0.25. o must be at least 2.
                f[offset] = (1f - (float)z) / (o - 1);
                float sum = 1 - f[offset];
                for (int n = 1; n < o - 1; n++)
                {
                    float v = 1f / (o - 1);
                    f[offset + n] = v;
                    sum -= v;
                }

                f[offset + o - 1] = sum;
                break;
            }
        }
    }

    private bool UsingUnsharpEnhancement() => Scale != 0 && GetLimit() > 0;

    /// <summary>
    /// The smoothed (filtered) render: the source is rendered unscaled into a margin-padded
    /// buffer and resampled in two separable passes. False when there is nothing to resample
    /// (unit zoom, no filter), so the caller draws directly.
    /// </summary>
    private bool RenderFromCache(byte[] dcDest, ushort[] shDest, Matrix m1, Rectangle drawableArea, PixelBufferKind use, Rectangle mapArea, DrawType inputType, DrawType outputType, int mapRowStep, int mapColStep, int outputBits, int frame, IList<Color> finallookup, bool useSmoothing, bool useMasking, PixelRequest request)
    {
        if (DataSet.Overrides.ContainsKey("NoSmooth"))
            return true;

        int bf = 1;
        SizeF mz = m1.TransformSizeAbs(new SizeF(1, 1));
        float zv = mz.Height, zh = mz.Width;

        if (request.Zoom != 1)
        {
            // Below zoom 1 the source is rendered at bf times the size (the integer part of 1/zoom).
            bf = (int)(1 / request.Zoom);
            zv = zv / request.Zoom;
            zh = zh / request.Zoom;
        }

        Matrix m3 = m1.Clone();
        m3.Scale(bf, bf);

        int xn = drawableArea.Width;
        int yn = drawableArea.Height;

        if (zh == 1 && zv == 1 && !UsingUnsharpEnhancement())
            return false;

        FilterMode mode = GetFilterMode(zv, zh);
        bool usingFilter = mode == FilterMode.BSpline || mode == FilterMode.BSpline2 || mode == FilterMode.CubicSpline || mode == FilterMode.MovingAverage || mode == FilterMode.BiLinear;

        if (!usingFilter && UsingUnsharpEnhancement())
        {
            usingFilter = true;
            // Sharpening needs weights to act on: bilinear when magnifying, replicate otherwise.
            mode = (zh > 1 || zv > 1) ? FilterMode.BiLinear : FilterMode.Replicate;
        }

        // Unchanged output is filtered only for 8-bit mono or 3-sample colour input.
        if (outputType == DrawType.UNCHANGED && inputType != DrawType.MONO8 && inputType != DrawType.BGR && inputType != DrawType.RGB)
            usingFilter = false;

        if (!usingFilter)
            return false;

        // Number of filter taps.
        int order;
        if (mode == FilterMode.MovingAverage)
            order = GetIndex() > 0 ? GetIndex() : (int)(1 / Math.Min(zv, zh)) + 1;
        else if (mode == FilterMode.BiLinear)
            order = 2;
        else
            order = 4;

        // Margin of source pixels kept on every side of the rendered buffer, so the taps plus
        // the unsharp spread never read before its start.
        int preOrder = (order + 5) / 2 + GetLimit();

        int forder = order;
        if (UsingUnsharpEnhancement())
            forder += GetLimit() * 2;

        Matrix invertMatrix = new Matrix(zh, 0, 0, zv, 0, 0).Inverse();

        Matrix m2 = m3.Copy(true);
        m2.Scale(1f / bf, 1f / bf);
        m2.Translate(-drawableArea.X, -drawableArea.Y, MatrixOrder.Append);
        m2.Multiply(invertMatrix, MatrixOrder.Append);
        // Index 0 of the intermediate buffer lies preOrder pixels before the first drawn pixel.
        // (The other copy moved the moving average a further half pixel here; that put its window
        // half a source pixel up and left, so it is not carried over.)
        m2.Translate(preOrder, preOrder, MatrixOrder.Append);

        // The source render uses a truncated copy of m2; offx and offy carry the dropped fraction.
        Matrix m4 = DicomMediaUtilities.QuantizeMatrix(m2, -1, bf);
        float offx = m4.OffsetX - m2.OffsetX;
        float offy = m4.OffsetY - m2.OffsetY;

        SizeF realSize = invertMatrix.TransformSizeAbs((SizeF)drawableArea.Size);
        realSize = realSize + new SizeF(2 * preOrder, 2 * preOrder);

        int realWidth = (int)realSize.Width;
        int realHeight = (int)realSize.Height;
        // Rows needed to cover every output row over forder taps, so the vertical pass stays
        // inside temp.
        int y2lines = (int)((yn + 1 + 0.5f) / zv + forder + 1);
        if (realHeight < y2lines)
            realHeight = y2lines;

        int bytes = (outputBits + 7) / 8;

        int samples = 1;
        DrawType renderType = outputType;
        if (outputType != DrawType.MONO16 && !ValidateAttributes(false))
            renderType = DrawType.MONO8;

        if (outputType == DrawType.UNCHANGED)
            renderType = inputType;

        if (renderType == DrawType.RGB || renderType == DrawType.BGR)
            samples = 3;

        int mapWidth = realWidth * bytes * samples;
        byte[] buffer = DicomMediaUtilities.CreateByteArray(mapWidth * realHeight);

        Rectangle srcRect = new Rectangle(0, 0, realWidth, realHeight);
        RenderPixels(buffer, null, srcRect, renderType, m4, srcRect, mapWidth, bytes * samples, outputBits, null, false, use, frame, useMasking, false, request.Synchronous == RequestType.Synchronous);

        if (DataSet.Overrides.ContainsKey("NoSmooth2"))
            return true;

        float[] temp = CreateFloatBuffer((realHeight + 2) * xn * samples);

        int outputwidth = xn * samples;
        bool expandoutput = (outputType == DrawType.RGB || outputType == DrawType.BGR) && renderType == DrawType.MONO8;

        // Each output pixel sums forder*forder source pixels: first each row by the horizontal
        // weights into temp, then temp by the vertical weights. The weights depend only on the
        // output position and the zoom, so they are worked out once: f1x/f1y hold them and
        // firsth/firstv the first source sample.
        float[] f1x = DicomMediaUtilities.CreateSingleArray(xn * forder);
        int[] firsth = DicomMediaUtilities.CreateInt32Array(xn);
        float[] f2 = DicomMediaUtilities.CreateSingleArray(forder);
        for (int x = 0; x < xn; x++)
        {
            int x2 = x * forder;
            float xloc = offx + (x + .5f) / zh + preOrder - order / 2f + .5f;
            int xb = (int)xloc;

            MakeFilterWeights(xloc - xb, f1x, x2, order, mode, defaultOffset);

            if (UsingUnsharpEnhancement())
            {
                // The unsharp kernel is 2*length+1 wide, each off-centre tap weighing p and the
                // centre q, so its weights sum to 1 + enhancement... with q set so the total is 1.
                float p = -Scale / (GetLimit() * 2 + 1);
                float q = 1 + Scale + p;

                // Convolving the filter with the mask widens it to forder taps, starting length
                // samples earlier.
                xb -= GetLimit();
                for (int i = 0; i < forder; i++)
                    f2[i] = 0f;

                for (int a = 0; a < GetLimit() * 2 + 1; a++)
                    for (int b = 0; b < order; b++)
                        f2[b + a] += f1x[x2 + b] * (a == GetLimit() ? q : p);

                Array.Copy(f2, 0, f1x, x2, forder);
            }

            firsth[x] = xb;
        }

        float[] f1y = DicomMediaUtilities.CreateSingleArray(yn * forder);
        float[] f2y = DicomMediaUtilities.CreateSingleArray(forder);
        int[] firstv = DicomMediaUtilities.CreateInt32Array(yn);
        for (int y = 0; y < yn; y++)
        {
            int y2 = y * forder;
            float yloc = offy + (y + .5f) / zv + preOrder - order / 2f + .5f;
            int yb = (int)yloc;

            MakeFilterWeights(yloc - yb, f1y, y2, order, mode, defaultOffset);

            if (UsingUnsharpEnhancement())
            {
                float p = -Scale / (GetLimit() * 2 + 1);
                float q = 1 + Scale + p;

                yb -= GetLimit();
                for (int i = 0; i < forder; i++)
                    f2y[i] = 0f;

                for (int a = 0; a < GetLimit() * 2 + 1; a++)
                    for (int b = 0; b < order; b++)
                        f2y[b + a] += f1y[b + y2] * (a == GetLimit() ? q : p);

                Array.Copy(f2y, 0, f1y, y2, forder);
            }

            firstv[y] = yb;
        }

        // The horizontal pass finishes for all columns before the vertical pass reads temp.
        Parallel.For(0, xn, col => HorizontalSmoothing(outputType, xn, buffer, forder, samples, mapWidth, temp, col, col + 1, 0, realHeight, f1x, firsth));
        Parallel.For(0, yn, row => VerticalSmoothing(dcDest, shDest, drawableArea, mapArea, outputType, mapRowStep, mapColStep, outputBits, forder, samples, temp, outputwidth, expandoutput, f1y, firstv, row, row + 1, 0, xn));

        return true;
    }

    private static void VerticalSmoothing(byte[] dcDest, ushort[] shDest, Rectangle drawableArea, Rectangle mapArea, DrawType outputType, int mapRowStep, int mapColStep, int outputBits, int forder, int samples, float[] temp, int outputwidth, bool expandoutput, float[] f1y, int[] firstv, int y1, int y2, int x1, int x2)
    {
        for (int y = y1; y < y2; y++)
        {
            int j = y * forder;
            int k = (y + 1) * forder;
            float maxv = outputType == DrawType.MONO16 ? (1 << outputBits) - 1 : 255;
            int offset2 = (y + drawableArea.Y - mapArea.Y) * mapRowStep + (drawableArea.X - mapArea.X + x1) * mapColStep;

            // x runs over the samples of every pixel in the row.
            for (int x = x1; x < x2 * samples; x++)
            {
                int offset = firstv[y] * outputwidth + x;
                float sum = 0f;
                for (int n = j; n < k; n++)
                {
                    sum += f1y[n] * temp[offset];
                    offset += outputwidth;
                }

                sum = Math.Min(Math.Max(sum, 0), maxv);

                if (outputType == DrawType.MONO16)
                {
                    ushort val = (ushort)sum;
                    if (dcDest != null)
                        Array.Copy(BitConverter.GetBytes(val), 0, dcDest, (y + drawableArea.Y - mapArea.Y) * mapRowStep + (drawableArea.X - mapArea.X + x) * mapColStep, 2);
                    else
                        shDest[((y + drawableArea.Y - mapArea.Y) * mapRowStep + (drawableArea.X - mapArea.X + x) * mapColStep) / 2] = val;
                }
                else if (expandoutput)
                {
                    // A grey value is copied into all three colour bytes.
                    dcDest[offset2] = dcDest[offset2 + 1] = dcDest[offset2 + 2] = (byte)sum;
                    offset2 += mapColStep;
                }
                else
                {
                    dcDest[offset2++] = (byte)sum;
                    // A wider destination step than the sample count gets a 255 fill byte after
                    // each pixel's samples.
                    if (mapColStep > samples && x % samples == samples - 1)
                        dcDest[offset2++] = 255;
                }
            }
        }
    }

    private static void HorizontalSmoothing(DrawType outputType, int xn, byte[] buffer, int forder, int samples, int mapWidth, float[] temp, int x1, int x2, int ty1, int ty2, float[] f1x, int[] firsth)
    {
        for (int y = ty1; y < ty2; y++)
        {
            int row = y * mapWidth;
            if (outputType == DrawType.MONO16)
            {
                int offset1 = y * xn + x1;
                int n2 = x1 * forder;
                for (int x = x1; x < x2; x++)
                {
                    int offset2 = row + firsth[x] * 2;
                    float sum = 0f;
                    for (int n = 0; n < forder; n++)
                        sum += f1x[n2++] * (buffer[offset2++] + (buffer[offset2++] << 8));
                    temp[offset1++] = sum;
                }
            }
            else
            {
                int offset1 = (y * xn + x1) * samples;
                for (int x = x1; x < x2; x++)
                    for (int i3 = 0; i3 < samples; i3++)
                    {
                        int offset2 = row + firsth[x] * samples + i3;
                        float sum = 0f;
                        int n2 = x * forder;
                        for (int n = 0; n < forder; n++)
                        {
                            sum += f1x[n2++] * buffer[offset2];
                            offset2 += samples;
                        }

                        temp[offset1++] = sum;
                    }
            }
        }
    }
}
