/*
 * Renders DICOM pixel data into GDI+ and Skia bitmaps. The RenderToBitmap overloads create a
 * target bitmap, may replace the VOI LUT with an explicit level and width, and pass a ViewportItem
 * to Draw. Draw holds a reader lock on the data set and renders pixels through RenderBitmap. It
 * renders either the whole untransformed image and lets the target apply the transform, or just
 * the visible region with the transform already applied. RenderBitmap and RenderSkBitmap pin the
 * byte buffer from RenderPixels and wrap it as 8-bit grey or colour, depending on the effective
 * display mode.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using SkiaSharp;

internal partial class ImageRenderer : IDisposable
{
    public Bitmap RenderToBitmap(Size size, PixelFormat pixelFormat, Matrix matrix, int frame, float level = float.MinValue, float width = float.MinValue, bool keepVoiLut = true)
    {
        // Frames are numbered from 1, so 0 is rejected here; negative values are not checked in
        // this method.
        if (frame == 0)
        {
            throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");
        }
        if (this.DataSet.Pixels == null)
        {
            throw new DicomException(520);
        }
        // An empty size falls back to the full image size.
        if (size == Size.Empty)
        {
            size = this.GetImageSize();
        }
        // The synchronous pixel request for this frame is registered before drawing, with its area
        // mapping the image size onto the output size under the matrix.
        this.DataSet.CreatePixelRequest(matrix, frame, RequestType.Synchronous).SetArea(this.GetImageSize(), size, matrix);
        DicomDataSetCollection dicomDataSetCollection;
        if (this.DataSet[Keyword.VOILUTSequence].ExistsWithValue)
        {
            dicomDataSetCollection = (this.DataSet[Keyword.VOILUTSequence].Value as DicomDataSetCollection);
        }
        else
        {
            dicomDataSetCollection = new DicomDataSetCollection();
        }
        DicomDataSetCollection voiLutItems = dicomDataSetCollection;
        // An explicit window is used only when both level and width are given and either
        // keepVoiLut is false or there are no VOI LUT items. For example, level 40 and width 400
        // with keepVoiLut true and one VOI LUT item are ignored. Removing the sequence keeps it
        // from taking effect alongside the explicit values.
        if (level != float.MinValue && width != float.MinValue && (!keepVoiLut || voiLutItems.Count == 0))
        {
            this.DataSet.Remove(Keyword.VOILUTSequence);
            this.SetLevel(level);
            this.SetCachedValue(width);
        }
        // The same rectangle at the origin serves as both clip and bounds, so the whole output
        // bitmap is drawn.
        Rectangle rectangle = new Rectangle(new Point(0, 0), size);
        Bitmap bitmap = new Bitmap(rectangle.Width, rectangle.Height, pixelFormat);
        // Only the Graphics is disposed here; the caller owns the returned bitmap.
        Graphics graphics = Graphics.FromImage(bitmap);
        try
        {
            IViewer viewer = new ViewerContext();
            this.Draw(new ViewportItem(new GraphicsCanvas(graphics), matrix, rectangle, rectangle, Color.Black, frame, 0, 1f, global::ImageFlags.AllBits), viewer);
        }
        finally
        {
            if (graphics != null)
            {
                graphics.Dispose();
            }
        }
        return bitmap;
    }

    public Bitmap RenderCurrentFrame()
    {
        // Passing the float.MinValue sentinels means no explicit window is applied.
        return this.RenderToBitmap(this.CurrentFrame, float.MinValue, float.MinValue, true);
    }

    public Bitmap RenderToBitmap(int frame, float level = float.MinValue, float width = float.MinValue, bool keepVoiLut = true)
    {
        // The matrix comes from CalculateMatrix for the display size, and the output is always
        // 32bpp ARGB.
        Size size = this.GetDisplaySize();
        return this.RenderToBitmap(size, PixelFormat.Format32bppArgb, this.CalculateMatrix(size), frame, level, width, keepVoiLut);
    }

    internal DisplayMode EffectiveDisplayMode()
    {
        // An explicit mode wins. For Auto, Evaluate returning true selects Monochrome and anything
        // else selects RGB.
        if (this.DisplayMode != WelroVo.Enums.DisplayMode.Auto)
        {
            return this.DisplayMode;
        }
        if (this.Evaluate())
        {
            return WelroVo.Enums.DisplayMode.Monochrome;
        }
        return WelroVo.Enums.DisplayMode.RGB;
    }

    public Size GetRenderedSize(Matrix matrix)
    {
        return this.GetBounds(matrix).Size;
    }

    public Matrix GetTransform()
    {
        return this.transform;
    }

    public void SetTransform(Matrix matrix)
    {
        this.transform = matrix;
        this.RedrawImage();
    }

    internal virtual void Draw(ViewportItem item, IViewer viewer)
    {
        // Nothing is drawn when the clip and the item bounds do not overlap.
        Rectangle rectangle = Rectangle.Intersect(item.Clip, item.Bounds);
        if (rectangle.Width != 0 && rectangle.Height != 0)
        {
            using (ReaderLock accessor = new ReaderLock(this.DataSet))
            {
                // The image's bounds under the item transform are cropped to the clip. An empty
                // result ends drawing early.
                Rectangle rectangle2 = this.GetBounds(item.Transform);
                rectangle2.Intersect(item.Clip);
                if (rectangle2.Height * rectangle2.Width <= 0)
                {
                    return;
                }
                float zoom = DicomGlobal.Zoom(item.Transform);
                // The whole-image path is taken when the filter mode at this zoom is Gpu or the
                // transform is not axis-aligned. In that case the image is rendered at identity
                // and the target applies the transform. Otherwise only the transformed, clipped
                // region is rendered.
                bool wholeImage = this.GetFilterMode(zoom, zoom) == FilterMode.Gpu || !MatrixExtensions.IsAxisAligned(item.Transform);
                Bitmap bitmap;
                if (wholeImage)
                {
                    Rectangle rectangle3 = new Rectangle(Point.Empty, this.GetImageSize());
                    bitmap = this.RenderBitmap(true, new Matrix(), rectangle3, item.Level);
                }
                else if (this.DataSet.Pixels == null)
                {
                    // With no pixel data, a blank bitmap the size of the item bounds is drawn.
                    Rectangle bounds = item.Bounds;
                    bitmap = new Bitmap(bounds.Width, bounds.Height);
                }
                else
                {
                    bitmap = this.RenderBitmap(true, item.Transform, rectangle2, item.Level);
                }
                // All target calls below run under the shared GDI lock object and are released in
                // finally.
                object sync = DicomMediaUtilities.GetGdiLockObject();
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(sync, ref lockTaken);
                    item.Target.SaveState();
                    item.Target.SetClip(item.Clip);
                    item.Target.SetTextColor(this.GetBackgroundColor());
                    if (wholeImage)
                    {
                        item.Target.SaveState();
                        item.Target.SetTransform(item.Transform);
                        // The transform is applied only inside the inner save and restore, and the
                        // image is placed with a -0.5 offset on each axis. The cropped path below
                        // uses no offset.
                        item.Target.DrawImageParallelogram(bitmap, PointF.Empty, new PointF(-0.5f, -0.5f));
                        item.Target.RestoreState();
                    }
                    else
                    {
                        // The region bitmap was already transformed, so it is placed at the
                        // clipped rectangle's location.
                        item.Target.DrawImageParallelogram(bitmap, rectangle2.Location, PointF.Empty);
                    }
                    item.Target.ResetClip();
                    item.Target.RestoreState();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(sync);
                    }
                }
                bitmap.Dispose();
            }
        }
    }

    private SKBitmap RenderSkBitmap(bool wholeImage, Matrix matrix, Rectangle area, int level)
    {
        HandleHolder holder = new HandleHolder();
        bool monochrome = this.EffectiveDisplayMode() == WelroVo.Enums.DisplayMode.Monochrome;
        int colourWidth = DicomGlobal.GetRegWord("ColourPixelWidth", 4);
        int pixelWidth = monochrome ? 1 : colourWidth;
        DrawType drawType = monochrome ? DrawType.MONO8 : DrawType.BGR;
        // Rows are padded up to a multiple of 4 bytes. For example, width 101 at 4 bytes per pixel
        // gives 404+3=407, and 407&-4=404. In mono, width 101 gives 104.
        int stride = area.Width * pixelWidth + 3 & -4;
        byte[] array = this.RenderPixels(null, null, area, drawType, matrix, area, stride, pixelWidth, 8, null, true, PixelBufferKind.Second, level, true, true, wholeImage);
        // The buffer stays pinned because Skia reads it in place. Passing holder.Release as the
        // release delegate ties the pin's lifetime to the SKBitmap.
        holder.Handle = GCHandle.Alloc(array, GCHandleType.Pinned);
        SKBitmap skbitmap = new SKBitmap();
        SKImageInfo info = new SKImageInfo(area.Width, area.Height, monochrome ? SKColorType.Gray8 : SKColorType.Bgra8888, SKAlphaType.Opaque);
        skbitmap.InstallPixels(info, holder.Handle.AddrOfPinnedObject(), stride, new SKBitmapReleaseDelegate(holder.Release), null);
        return skbitmap;
    }

    private Bitmap RenderBitmap(bool wholeImage, Matrix matrix, Rectangle area, int level)
    {
        bool monochrome = this.EffectiveDisplayMode() == WelroVo.Enums.DisplayMode.Monochrome;
        // The colour width comes from the "ColourPixelWidth" setting, defaulting to 4 on Linux and
        // 3 elsewhere.
        int colourWidth = DicomGlobal.GetRegWord("ColourPixelWidth", (DicomGlobal.platform == WorkingPlatform.Linux) ? 4 : 3);
        int pixelWidth = monochrome ? 1 : colourWidth;
        PixelFormat colourFormat = (DicomGlobal.platform == WorkingPlatform.Linux) ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb;
        // A width of 3 forces 24bpp regardless of platform.
        if (pixelWidth == 3)
        {
            colourFormat = PixelFormat.Format24bppRgb;
        }
        PixelFormat pixelFormat = monochrome ? PixelFormat.Format8bppIndexed : colourFormat;
        DrawType drawType = monochrome ? DrawType.MONO8 : DrawType.BGR;
        // The stride uses the same round-up-to-4 rule, for example width 101 at 3 bytes per pixel
        // gives 303+3=306, and 306&-4=304.
        int stride = area.Width * pixelWidth + 3 & -4;
        GCHandle gchandle = default(GCHandle);
        Bitmap result;
        try
        {
            gchandle = GCHandle.Alloc(this.RenderPixels(null, null, area, drawType, matrix, area, stride, pixelWidth, 8, null, true, PixelBufferKind.First, level, true, true, wholeImage), GCHandleType.Pinned);
            IntPtr address = gchandle.AddrOfPinnedObject();
            object sync = DicomMediaUtilities.GetGdiLockObject();
            bool lockTaken = false;
            try
            {
                Monitor.Enter(sync, ref lockTaken);
                // This bitmap wraps the pinned buffer directly. Copying it into result below lets
                // the pin be freed and the wrapper disposed.
                Bitmap bitmap = new Bitmap(area.Width, area.Height, stride, pixelFormat, address);
                // A zero resolution is replaced with 96 dpi.
                if (bitmap.HorizontalResolution == 0f || bitmap.VerticalResolution == 0f)
                {
                    bitmap.SetResolution(96f, 96f);
                }
                // An 8bpp indexed bitmap needs a grey palette so each index shows as that grey
                // level.
                if (drawType == DrawType.MONO8)
                {
                    bitmap.Palette = this.CreateGrayscalePalette(bitmap.Palette);
                }
                result = new Bitmap(bitmap);
                bitmap.Dispose();
                gchandle.Free();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(sync);
                }
            }
        }
        finally
        {
            // This frees the pin if an earlier step threw. After the Free inside the lock
            // succeeds, IsAllocated is false and nothing is freed twice.
            if (gchandle.IsAllocated)
            {
                gchandle.Free();
            }
        }
        return result;
    }

    private ColorPalette CreateGrayscalePalette(ColorPalette palette)
    {
        // Entry i becomes opaque grey (i,i,i). With 256 entries for 8bpp, this spans 0 to 255.
        int i = 0;
        while (i < palette.Entries.Length)
        {
            palette.Entries[i] = Color.FromArgb(255, i, i, i);
            i++;
        }
        return palette;
    }

    public Color GetBackgroundColor()
    {
        return this.backgroundColor;
    }

    public void SetBackgroundColor(Color color)
    {
        this.backgroundColor = color;
    }
}
