/*
 * Turns a DICOM image into GDI+ and SkiaSharp bitmaps. The public Bitmap overloads settle the
 * size, matrix, frame and window values, then create a target bitmap and hand it to DrawGdi.
 * DrawGdi clips to the visible area and asks BasicBitmap for pixels. BasicBitmap pins the byte
 * buffer returned by Render and wraps it in a bitmap of the right pixel format. Rendering takes
 * the reader lock on the dataset, and GDI work runs under Utils.GdiLock.
 */
using WelroVo.Enums;
using WelroVo.Extensions;
using WelroVo.Internal;
using SkiaSharp;

namespace WelroVo
{
    /// <summary>
    ///   Primary class for creation of bitmaps from standard dicom datasets.
    /// </summary>
    internal partial class DicomImage : System.IDisposable
    {
        public System.Drawing.Bitmap Bitmap(System.Drawing.Size Size, System.Drawing.Imaging.PixelFormat Format, System.Drawing.Drawing2D.Matrix Matrix, int frame, float windowWidth = float.MinValue, float windowCenter = float.MinValue, bool useVOIIfPresent = true)
        {
            // Frames are numbered from 1, so 0 is rejected here; the frame value is otherwise
            // passed on unchanged.
            if (frame == 0)
                throw new DicomException(ErrorCode.BadRenderingParameters, "'Frame' parameter is 1-index not 0, first frame number should be 1");

            if (DataSet.Pixels == null)
                throw new DicomException(ErrorCode.RenderingError);

            // An empty size falls back to the image's own Size, not its RenderedSize.
            if (Size == System.Drawing.Size.Empty)
                Size = this.Size;

            // This runs before any window values are applied or drawing starts, passing the native
            // size, the requested size and the matrix for this frame.
            DataSet.BestResolution1(Matrix, frame, RequestType.Synchronous).SetArea(this.Size, Size, Matrix);

            DicomDataSetCollection voiSequence;
            // With no VOI LUT sequence, an empty collection stands in so the Count test below
            // still works.
            if (DataSet[Enums.Keyword.VOILUTSequence].ExistsWithValue)
                voiSequence = DataSet[Enums.Keyword.VOILUTSequence].Value as DicomDataSetCollection;
            else
                voiSequence = new DicomDataSetCollection();

            // Explicit window values are used only when both are supplied and either VOI is not
            // preferred or the dataset has no VOI items. For example, width 400 and centre 40 with
            // useVOIIfPresent true and two VOI items leave the dataset's VOI in charge.
            if (windowWidth != float.MinValue && windowCenter != float.MinValue && (!useVOIIfPresent || voiSequence.Count == 0))
            {
                // The sequence is removed from the dataset itself, so the explicit Width and Level
                // set next become the values used for rendering.
                DataSet.Remove(Enums.Keyword.VOILUTSequence);
                Width = windowWidth;
                Level = windowCenter;
            }

            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), Size);
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(rectangle.Width, rectangle.Height, Format);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                GdiRenderer gdiRenderer = new GdiRenderer();
                // The whole bitmap serves as both clip and final image area, with a black
                // background and every pipeline step enabled.
                this.DrawGdi(new DrawParams(new GdiDrawTarget(graphics), Matrix, rectangle, rectangle, System.Drawing.Color.Black, frame, 0, 1f, PipelineSteps.All), gdiRenderer);
            }
            return bitmap;
        }

        public System.Drawing.Bitmap Bitmap()
        {
            // Renders the current Frame with no explicit window, so any VOI in the dataset
            // applies.
            return Bitmap(this.Frame, float.MinValue, float.MinValue, true);
        }

        public System.Drawing.Bitmap Bitmap(int frame, float windowWidth = float.MinValue, float windowCenter = float.MinValue, bool useVOIIfPresent = true)
        {
            System.Drawing.Size renderedSize = this.RenderedSize;
            // Defaults to the rendered size, 32-bit ARGB output and the matrix that Matrix builds
            // for that size.
            return Bitmap(renderedSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb, Matrix(new System.Drawing.SizeF(renderedSize.Width, renderedSize.Height)), frame, windowWidth, windowCenter, useVOIIfPresent);
        }

        internal WelroVo.Enums.DisplayMode DisplayModeUsed
        {
            get
            {
                // An explicitly set mode wins. Only the enum's default value falls through to
                // detection from the pixel data.
                if (this.DisplayMode != default(WelroVo.Enums.DisplayMode))
                    return this.DisplayMode;
                if (this.IsMono())
                    return DisplayMode.Monochrome;
                return DisplayMode.RGB;
            }
        }

        /// <summary>
        /// Calculates rendered image size.
        /// </summary>
        /// <param name="Matrix">Matrix for calculations.</param>
        public System.Drawing.Size DisplaySize(System.Drawing.Drawing2D.Matrix Matrix)
        {
            return this.DisplayArea(Matrix).Size;
        }

        public System.Drawing.Drawing2D.Matrix UserMatrix
        {
            get
            {
                return this.m_UserMatrix;
            }
            set
            {
                this.m_UserMatrix = value;
                // Update runs after every assignment so the new matrix takes effect straight away.
                this.Update();
            }
        }

        internal virtual void DrawGdi(DrawParams DrawParams, IRenderer Renderer)
        {
            // Returns before taking the lock when the clip misses the final image area entirely.
            System.Drawing.Rectangle rectangle1 = System.Drawing.Rectangle.Intersect(DrawParams.Clip, DrawParams.FinalImageArea);
            if (rectangle1.Width == 0 || rectangle1.Height == 0)
                return;

            using (ReaderLock readerLock = new ReaderLock(this.DataSet))
            {
                System.Drawing.Rectangle rectangle2 = this.DisplayArea(DrawParams.Matrix);
                rectangle2.Intersect(DrawParams.Clip);
                // A clipped display area with no pixels leaves nothing to draw.
                if (!(rectangle2.Height * rectangle2.Width > 0))
                    return;

                float zoom = DicomGlobal.Zoom(DrawParams.Matrix);
                // GPU filtering or a matrix that is not rectilinear means the frame is rendered
                // untransformed and the target applies the matrix. Otherwise Render produces
                // pixels already in display space.
                bool transformed = UsedMagMinMode(zoom, zoom) == FilterMode.Gpu || !MatrixExtensions.IsRectilinear(DrawParams.Matrix);

                System.Drawing.Bitmap bitmap;
                if (transformed)
                {
                    System.Drawing.Rectangle fullArea = new System.Drawing.Rectangle(System.Drawing.Point.Empty, this.Size);
                    // The full frame is rendered at native size with an identity matrix, leaving
                    // scaling and rotation to MultiplyTransform below.
                    bitmap = this.BasicBitmap(true, new System.Drawing.Drawing2D.Matrix(), fullArea, DrawParams.FrameToDraw);
                }
                else if (this.DataSet.Pixels == null)
                {
                    // With no pixel data, a blank bitmap the size of the final area is drawn.
                    bitmap = new System.Drawing.Bitmap(DrawParams.FinalImageArea.Width, DrawParams.FinalImageArea.Height);
                }
                else
                {
                    bitmap = this.BasicBitmap(true, DrawParams.Matrix, rectangle2, DrawParams.FrameToDraw);
                }

                lock (Utils.GdiLock)
                {
                    // Save and Restore are paired around the clip and transform so the target's
                    // prior state comes back after drawing.
                    DrawParams.Target.Save();
                    DrawParams.Target.Clip(DrawParams.Clip);
                    DrawParams.Target.SetBackground(this.CaptureBackColour);
                    if (transformed)
                    {
                        DrawParams.Target.Save();
                        DrawParams.Target.MultiplyTransform(DrawParams.Matrix);
                        // The inner Save/Restore pair confines the extra transform to this one
                        // image, which is drawn with a half-pixel negative offset.
                        DrawParams.Target.DrawImage(bitmap, System.Drawing.PointF.Empty, new System.Drawing.PointF(-0.5f, -0.5f));
                        DrawParams.Target.Restore();
                    }
                    else
                    {
                        // Pixels are already transformed and clipped, so the image goes at the
                        // clipped area's top-left corner.
                        DrawParams.Target.DrawImage(bitmap, rectangle2.Location, System.Drawing.PointF.Empty);
                    }
                    DrawParams.Target.Unclip();
                    DrawParams.Target.Restore();
                }
                // The temporary bitmap is released after every drawing path.
                bitmap.Dispose();
            }
        }

        public System.Drawing.Color CaptureBackColour
        {
            get
            {
                return qp;
            }
            set
            {
                qp = value;
            }
        }

        private SkiaSharp.SKBitmap BasicSKBitmap(bool Sync, System.Drawing.Drawing2D.Matrix RenderMatrix, System.Drawing.Rectangle RenderArea, int frameToDraw)
        {
            DicomImage.cf cf = new DicomImage.cf();
            bool isMono = this.DisplayModeUsed == DisplayMode.Monochrome;
            int colourPixelWidth = DicomGlobal.GetRegWord("ColourPixelWidth", 4);
            int pixelWidth = isMono ? 1 : colourPixelWidth;
            DrawType drawType = isMono ? DrawType.MONO8 : DrawType.RGB;
            // The stride is each row's byte count rounded up to a multiple of 4, since + binds
            // tighter than &. For example, width 101 in colour at 4 bytes gives 407 & -4 = 404.
            int stride = RenderArea.Width * pixelWidth + 3 & -4;
            byte[] structure = this.Render(null, null, RenderArea, drawType, RenderMatrix, RenderArea, stride, pixelWidth, 8, null, true, DicomImage.RenderUsage.PRINT, frameToDraw, true, true, Sync);
            // The buffer stays pinned after this method returns. The handle is kept on cf, whose
            // rr method is registered below as the pixels' release delegate.
            cf.gcHandle = System.Runtime.InteropServices.GCHandle.Alloc(structure, System.Runtime.InteropServices.GCHandleType.Pinned);
            SKBitmap skBitmap = new SKBitmap();
            // The info is Gray8 for mono and Bgra8888 otherwise, with the row bytes taken from the
            // stride above.
            SKImageInfo info = new SKImageInfo(RenderArea.Width, RenderArea.Height, isMono ? SKColorType.Gray8 : SKColorType.Bgra8888, SKAlphaType.Opaque);
            // InstallPixels points the SKBitmap at the pinned buffer directly instead of copying
            // it.
            skBitmap.InstallPixels(info, cf.gcHandle.AddrOfPinnedObject(), stride, new SKBitmapReleaseDelegate(cf.rr), null);
            return skBitmap;
        }

        private System.Drawing.Bitmap BasicBitmap(bool Sync, System.Drawing.Drawing2D.Matrix RenderMatrix, System.Drawing.Rectangle RenderArea, int frameToDraw)
        {
            bool isMono = this.DisplayModeUsed == DisplayMode.Monochrome;
            bool isLinux = DicomGlobal.currentPlatform == WorkingPlatform.Linux;
            // The registry value sets the colour bytes per pixel. It defaults to 4 on Linux and 3
            // elsewhere.
            int colourPixelWidth = DicomGlobal.GetRegWord("ColourPixelWidth", isLinux ? 4 : 3);
            int pixelWidth = isMono ? 1 : colourPixelWidth;

            System.Drawing.Imaging.PixelFormat colourFormat = isLinux ? System.Drawing.Imaging.PixelFormat.Format24bppRgb : System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            // A width of 3 always forces 24-bit RGB, overriding the platform default. Any other
            // width keeps the platform format.
            if (pixelWidth == 3)
                colourFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            System.Drawing.Imaging.PixelFormat pixelFormat = isMono ? System.Drawing.Imaging.PixelFormat.Format8bppIndexed : colourFormat;

            DrawType drawType = isMono ? DrawType.MONO8 : DrawType.RGB;
            // The stride is rounded up to a 4-byte boundary. For example, mono width 101 gives 104
            // and 3-byte colour width 101 gives (303 + 3) & -4 = 304.
            int stride = RenderArea.Width * pixelWidth + 3 & -4;

            System.Runtime.InteropServices.GCHandle gcHandle = default(System.Runtime.InteropServices.GCHandle);
            try
            {
                gcHandle = System.Runtime.InteropServices.GCHandle.Alloc(this.Render(null, null, RenderArea, drawType, RenderMatrix, RenderArea, stride, pixelWidth, 8, null, true, DicomImage.RenderUsage.SCREEN, frameToDraw, true, true, Sync), System.Runtime.InteropServices.GCHandleType.Pinned);
                System.IntPtr addrOfPinnedObject = gcHandle.AddrOfPinnedObject();
                lock (Utils.GdiLock)
                {
                    // The constructor that takes a Scan0 pointer wraps the pinned memory without
                    // copying it, so the buffer must stay pinned while input is in use.
                    using (System.Drawing.Bitmap input = new System.Drawing.Bitmap(RenderArea.Width, RenderArea.Height, stride, pixelFormat, addrOfPinnedObject))
                    {
                        // A zero resolution is replaced with 96 DPI before the copy is made.
                        if (input.HorizontalResolution == 0f || input.VerticalResolution == 0f)
                            input.SetResolution(96f, 96f);

                        // An 8bpp indexed bitmap needs a palette that maps each index to a grey
                        // level.
                        if (drawType == DrawType.MONO8)
                            input.Palette = this.CreateGreyPalette(input.Palette);

                        // The copy owns its own pixel memory, so it stays valid after input is
                        // disposed and the handle is freed in finally.
                        return new System.Drawing.Bitmap(input);
                    }
                }
            }
            finally
            {
                if (gcHandle.IsAllocated)
                    gcHandle.Free();
            }
        }

        private System.Drawing.Imaging.ColorPalette CreateGreyPalette(System.Drawing.Imaging.ColorPalette palette)
        {
            // Entry i becomes opaque grey (i, i, i), so index 0 is black and index 255 is white on
            // a 256-entry palette.
            for (int index = 0; index < palette.Entries.Length; index++)
                palette.Entries[index] = System.Drawing.Color.FromArgb(byte.MaxValue, index, index, index);
            return palette;
        }

        internal void AddBorder(DrawParams DrawParams, System.Drawing.Rectangle Rectangle)
        {
            // A border is drawn only when the pen is visible, has positive width and is narrower
            // than the rectangle in both dimensions.
            if (this.m_BorderPen.Color != System.Drawing.Color.Transparent
                && this.m_BorderPen.Width > 0f
                && this.m_BorderPen.Width < Rectangle.Width
                && this.m_BorderPen.Width < Rectangle.Height)
            {
                System.Drawing.RectangleF rectangle = DrawParams.FinalImageArea;
                // Pens stroke centred on the path, so insetting by half the width keeps the stroke
                // inside the final area. For example, width 4 on (0,0,100,100) gives (2,2,96,96),
                // and the stroke covers 0 to 100.
                rectangle.Inflate(-this.m_BorderPen.Width / 2f, -this.m_BorderPen.Width / 2f);
                DrawParams.Target.DrawRectangle(this.m_BorderPen, rectangle);
            }
        }
    }
}
