/*
 * Extension helpers that copy System.Drawing rectangles, turn a PointF into a Vector2, and read
 * Pen properties inside a lock on the pen. The lock keeps each read from overlapping with any
 * other code that locks the same pen.
 */
using System.Diagnostics;
using System.Numerics;
using Rectangle = System.Drawing.Rectangle;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;
using System.Drawing;
using System.Drawing.Imaging;

namespace WelroVo.Internal
{
    internal static class Conversions
    {
        /// <summary>
        /// Returns a new rectangle with the same position and size.
        /// </summary>
        public static Rectangle DX(this Rectangle r)
        {
            return new Rectangle(r.Left, r.Top, r.Width, r.Height);
        }
        public static RectangleF DX(this RectangleF r)
        {
            return new RectangleF(r.Left, r.Top, r.Width, r.Height);
        }
        /// <summary>
        /// Maps X and Y directly onto a System.Numerics vector.
        /// </summary>
        public static Vector2 DX(this PointF p)
        {
            return new Vector2(p.X, p.Y);
        }

        /// <summary>
        /// Falls back to a width of 1 both for a null pen and for a pen of width 0. For example,
        /// width 0 gives 1, while width 2.5 gives 2.5.
        /// </summary>
        public static float SafeWidth(this Pen pen)
        {
            float width;
            if (pen == null)
                return 1;
            lock (pen)
            {
                if (pen.Width == 0) width = 1; else width = pen.Width;
            }
            return width;
        }

        public static Color SafeColour(this Pen pen)
        {
            Color cColor;
            lock (pen)
            {
                cColor = pen.Color;
            }
            return cColor;
        }

        /// <summary>
        /// The assert documents that a pen is required here; it is checked only in debug builds.
        /// </summary>
        public static System.Drawing.Drawing2D.DashStyle SafeDashStyle(this Pen pen)
        {
            Debug.Assert(pen != null);
            System.Drawing.Drawing2D.DashStyle dashStyle;
            lock (pen)
                dashStyle = pen.DashStyle;
            return dashStyle;
        }

        public static float[] SafeDashPattern(this Pen pen)
        {
            float[] dashPattern;
            lock (pen)
                dashPattern = pen.DashPattern;
            return dashPattern;
        }
    }
}
