/*
 * Extension helpers for GDI+ Matrix that transform points, vectors, sizes and rectangles and test
 * a matrix for rotation, mirroring or axis alignment. Elements are read in the order m11, m12,
 * m21, m22, dx, dy, and several helpers treat magnitudes below 0.001 as zero.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System;
using WelroVo.Internal;
using System.Linq;

namespace WelroVo
{
    static class MatrixExtensions
    {
        internal static Matrix Clean(this Matrix m)
        {
            // Snaps each element with magnitude under 0.001 to exactly zero, so 0.0004 becomes 0
            // and rounding noise leaves no tiny shear terms.
            var v = m.Elements.Select(x => Math.Abs(x) < 0.001f ? 0 : x).ToArray();
            return new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]);
        }
        public static bool IsRotated(this Matrix m) { return Math.Abs(m.Elements[1]) > Math.Abs(m.Elements[0]); }
        public static Matrix Clone(this Matrix m, bool deep) { return m.Clone(); }
        public static SizeF TransformAbs(this Matrix m, SizeF p) { var v = TransformVector(m, p); return new SizeF(Math.Abs(v.Width), Math.Abs(v.Height)); }
        public static Rectangle Transform(this Matrix m, Rectangle r, bool Normalise) 
        {
            // Only two opposite corners are mapped, so under rotation the result spans those
            // corners rather than bounding all four.
            var v = new[] { r.Location, r.BottomRight() };
            m.TransformPoints(v);
            var r1 = Rectangle.FromLTRB(v[0].X, v[0].Y, v[1].X, v[1].Y);
            return Normalise ? r1.NormalizeRect() : r1;
        }
        public static RectangleF Transform(this Matrix m, RectangleF r, bool Normalise)
        {
            var v = new[] { r.Location, r.BottomRight() };
            m.EfficientTransformPoints(v);
            var r1 = RectangleF.FromLTRB(v[0].X, v[0].Y, v[1].X, v[1].Y);
            return Normalise ? r1.NormalizeRect() : r1;
        }
        public static PointF Transform(this Matrix m, PointF p) { var v = new[] {p}; m.EfficientTransformPoints(v); return v[0]; }
        public static SizeF TransformVector(this Matrix m, SizeF p) { return new SizeF(m.TransformVector((PointF)p)); }
        public static PointF TransformVector(this Matrix m, PointF p) { var v = new[] {p}; m.TransformVectors(v); return v[0]; }
        public static Matrix InvertCopy(this Matrix m)
        {
            Matrix com = m.Clone(true);
            // A non-invertible matrix is left as it is, so the caller gets a cleaned copy of the
            // input instead of an exception.
            if (com.IsInvertible)
            {
                com.Invert();
            }
            return com.Clean();
        }
        public static bool IsRectilinear(this Matrix m)
        {
            bool val;
            // True when the shear terms are near zero, or when m11 and m22 are both near zero as
            // in a 90 or 270 degree turn.
            if (Math.Abs(m.Elements[1]) < 0.001 && Math.Abs(m.Elements[2]) < 0.001)
                val = true;
            else if (!(Math.Abs(m.Elements[0]) < 0.001))
                val = false;
            else
                val = Math.Abs(m.Elements[3]) < 0.001;
            return val;
        }
        public static bool IsMirrored(this Matrix m) { return m.Elements[0] * m.Elements[3] - m.Elements[1] * m.Elements[2] < 0; }
        public static void ScaleAt(this Matrix m, float scaleX, float scaleY, PointF center)
        {
            // The offset (cx - sx*cx, cy - sy*cy) pins the center: scaling by 2 about (10,10)
            // gives offset -10, so (10,10) maps to itself.
            m.Multiply(new Matrix(scaleX, 0, 0, scaleY, 
                center.X - (scaleX * center.X), center.Y - (scaleY * center.Y)));
        }
    }
}
