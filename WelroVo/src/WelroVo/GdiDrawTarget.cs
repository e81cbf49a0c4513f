/*
 * Implements IDrawTarget by passing each drawing, clipping and transform call on to the GDI+
 * Graphics given to the constructor. Paths built through MakePathTarget are GdiPathTarget objects,
 * and FillPath and DrawPath unwrap their GraphicsPath to draw them. Save and Restore keep a stack
 * of graphics states, so every Restore must match an earlier Save. Dispose disposes that Graphics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace WelroVo
{
    internal class GdiDrawTarget : IDrawTarget
    {
        #region Private Fields

        private readonly Graphics Graphics;
        /// <summary>
        /// States pushed by Save and popped by Restore. Calling Restore with the stack empty throws
        /// InvalidOperationException.
        /// </summary>
        private readonly Stack<GraphicsState> states = new Stack<GraphicsState>();

        #endregion Private Fields

        #region Internal Constructors

        internal GdiDrawTarget(Graphics g)
        {
            Graphics = g;
            // Antialiasing is on for everything drawn through this target.
            Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        }

        #endregion Internal Constructors

        #region IDrawTarget Members

        public void Save()
        {
            states.Push(Graphics.Save());
        }

        public void Restore()
        {
            Graphics.Restore(states.Pop());
        }

        public void Dispose()
        {
            Graphics.Dispose();
        }

        public void DrawString(string Text, Font Font, Brush Brush, RectangleF Area, StringFormat Format)
        {
            Graphics.DrawString(Text, Font, Brush, Area, Format);
        }

        public void DrawRectangle(Pen Pen2, RectangleF r)
        {
            Graphics.DrawRectangle(Pen2, r.Left, r.Top, r.Width, r.Height);
        }

        public void DrawLines(Pen Pen, List<PointF> pp)
        {
            Graphics.DrawLines(Pen, pp.ToArray());
        }

        public RectangleF GetBounds(Region region)
        {
            return region.GetBounds(Graphics);
        }

        public void DrawLine(Pen pen, float x0, float y0, float x1, float y2)
        {
            Graphics.DrawLine(pen, x0, y0, x1, y2);
        }

        public void DrawLine(Pen Pen, PointF p0, PointF p1)
        {
            Graphics.DrawLine(Pen, p0, p1);
        }

        /// <summary>
        /// The rotation is appended, so it is applied after the existing transform, and the new
        /// matrix is written back to Graphics.Transform.
        /// </summary>
        public void RotateAt(float Angle, PointF Centre)
        {
            Matrix m = Graphics.Transform;
            m.RotateAt(Angle, Centre, MatrixOrder.Append);
            Graphics.Transform = m;
        }

        public RectangleF VisibleClipBounds()
        {
            return Graphics.VisibleClipBounds;
        }

        /// <summary>
        /// Graphics.MultiplyTransform prepends by default, so this matrix is applied before the
        /// current transform.
        /// </summary>
        public void MultiplyTransform(Matrix scale)
        {
            Graphics.MultiplyTransform(scale);
        }

        /// <summary>
        /// The matrix is appended, so it is applied after the current transform, unlike
        /// MultiplyTransform.
        /// </summary>
        public void PreMultiplyTransform(Matrix scale)
        {
            Graphics.MultiplyTransform(scale, MatrixOrder.Append);
        }

        /// <summary>
        /// Uses only the first region, so Format must define at least one character range. It
        /// returns the box around all of that region's scan rectangles, or an all-zero rectangle
        /// when there are none.
        /// </summary>
        public RectangleF MeasureCharacterRanges(String Text, Font Font, RectangleF Area, StringFormat Format)
        {
            var rs = Graphics.MeasureCharacterRanges(Text, Font, Area, Format)[0].GetRegionScans(new Matrix());
            return rs.Any() 
                ? RectangleF.FromLTRB(rs.Min(z=>z.Left), rs.Min (z=>z.Top), rs.Max(z=>z.Right), rs.Max(z=>z.Bottom))
                : default(RectangleF);
        }

        public void FillRectangle(Brush Brush, RectangleF RectangleTextSize)
        {
            Graphics.FillRectangle(Brush, RectangleTextSize);
        }

        public void FillPath(Brush Brush, IPathTarget p)
        {
            Graphics.FillPath(Brush, Path(p));
        }

        public void DrawPath(Pen Pen, IPathTarget p)
        {
            Graphics.DrawPath(Pen, Path(p));
        }

        /// <summary>
        /// The region is disposed as soon as it has been assigned as the clip.
        /// </summary>
        public void Clip(Rectangle clip)
        {
            using (Region r=new Region(clip))
                Graphics.Clip = r;
        }

        public void SetCompositingMode(CompositingMode compositingMode)
        {
            Graphics.CompositingMode = compositingMode;
        }

        /// <summary>
        /// The source rectangle is the image's full size shifted by ImageOffset and is drawn
        /// unscaled at point, in pixels. For example, a 100x50 image with offset (10,5) is read
        /// from (10,5,100,50).
        /// </summary>
        public void DrawImage(Image Image, PointF point, PointF ImageOffset)
        {
            var OutputArea = new RectangleF(PointF.Empty, Image.Size);
            OutputArea.Offset(ImageOffset);
            Graphics.DrawImage(Image, point.X, point.Y, OutputArea, GraphicsUnit.Pixel);
        }

        public void DrawImage(Image Image, RectangleF OutputArea)
        {
            Graphics.DrawImage(Image, OutputArea);
        }

        public IPathTarget MakePathTarget()
        {
            return new GdiPathTarget();
        }

        public void SetBackground(Color captureBackColour)
        {
            Graphics.Clear(captureBackColour);
        }

        public void Unclip()
        {
        }

        public System.Drawing.Drawing2D.Matrix Transform()
        {
            return Graphics.Transform;
        }

        #endregion IDrawTarget Members

        #region Private Methods

        /// <summary>
        /// p must come from MakePathTarget. Any other IPathTarget makes the cast yield null.
        /// </summary>
        private GraphicsPath Path(IPathTarget p)
        {
            return (p as GdiPathTarget).GraphicsPath;
        }

        #endregion Private Methods
    }
}
