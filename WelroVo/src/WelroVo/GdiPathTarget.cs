/*
 * Builds a GDI+ GraphicsPath through the IPathTarget calls, such as rectangles, curves, lines,
 * text, ellipses and arcs. GdiDrawTarget later reads the GraphicsPath property to fill or stroke
 * it. The instance owns the path and disposes it in Dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
    internal class GdiPathTarget : IPathTarget
    {
        #region Private Fields

        private readonly GraphicsPath m_path;

        #endregion Private Fields

        #region Internal Constructors

        internal GdiPathTarget()
        {
            m_path = new GraphicsPath();
        }

        #endregion Internal Constructors

        #region Internal Properties

        internal GraphicsPath GraphicsPath
        {
            get { return m_path; }
        }

        #endregion Internal Properties

        #region IPathTarget Members

        public void Finish()
        {
        }

        public void AddRectangle(RectangleF rectangleF)
        {
            m_path.AddRectangle(rectangleF);
        }

        public void AddClosedCurve(PointF[] TempPoints, float p)
        {
            m_path.AddClosedCurve(TempPoints, p);
        }

        public void AddCurve(PointF[] TempPoints, float p)
        {
            m_path.AddCurve(TempPoints, p);
        }

        /// <summary>
        /// Closed ends the figure so that its last point joins its first.
        /// </summary>
        public void AddLines(PointF[] t, bool Closed)
        {
            m_path.AddLines(t);
            if (Closed)
                m_path.CloseFigure();
        }

        public void Transform(Matrix m)
        {
            m_path.Transform(m);
        }

        public RectangleF GetBounds()
        {
            return m_path.GetBounds();
        }

        public void AddString(string text1, FontFamily fontFamily, int p, float p_2, Rectangle rectangle, StringFormat StringFormat)
        {
            m_path.AddString(text1, fontFamily, p, p_2, rectangle, StringFormat);
        }

        /// <summary>
        /// Flatten changes the path itself, so its curves stay replaced by line segments for all
        /// later drawing.
        /// </summary>
        public PointF[] PathPoints()
        {
            m_path.Flatten();
            return m_path.PathPoints;
        }

        /// <summary>
        /// With alternate (even-odd) filling, a rectangle enclosing the shapes already added makes
        /// them holes, so filling covers everything outside them.
        /// </summary>
        public void MarkAsShutter(RectangleF TotalArea)
        {
            m_path.FillMode = FillMode.Alternate;
            AddRectangle(TotalArea);
        }

        public void AddEllipse(RectangleF rout)
        {
            m_path.AddEllipse(rout);
        }

        /// <summary>
        /// Both angles are negated and passed through Utils.RadiansToDegrees, and a2 is used as the
        /// sweep rather than an end angle. For example, a1=π/2 and a2=π give a start of -90 and a
        /// sweep of -180.
        /// </summary>
        public void AddArc(RectangleF rout, float a1, float a2)
        {
            float x1 = Utils.RadiansToDegrees(-a1);
            float x2 = Utils.RadiansToDegrees(-a2);
            m_path.AddArc(rout, x1, x2);
        }

        #endregion IPathTarget Members

        #region IDisposable Members

        public void Dispose()
        {
            m_path.Dispose();
        }

        #endregion IDisposable Members
    }
}
