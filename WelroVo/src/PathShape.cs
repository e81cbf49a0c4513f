/*
 * Collects figures in one GraphicsPath, which GraphicsCanvas fills or draws through GetPath. Most
 * methods append a figure, while others set fill mode, transform the path or read it; Reset does
 * nothing, so figures accumulate until the shape is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal class PathShape : IDrawingSurface, IDisposable
{
    // Ivar(s) ...
    private readonly GraphicsPath path;

    // Constructor(s) ...
    internal PathShape()
    {
        this.path = new GraphicsPath();
    }
    // Property accessor(s) ...
    internal GraphicsPath GetPath()
    {
        return this.path;
    }

    public void Reset()
    {
    }

    public void SetClipRectangle(RectangleF rect)
    {
        this.GetPath().AddRectangle(rect);
    }

    public void DrawCurve(PointF[] points, float tension)
    {
        this.GetPath().AddClosedCurve(points, tension);
    }

    public void DrawPolygon(PointF[] points, float tension)
    {
        this.GetPath().AddCurve(points, tension);
    }

    public void FillPolygon(PointF[] points, bool close)
    {
        // The points are joined by straight segments; with close set, a segment back to the first
        // point ends the figure.
        this.GetPath().AddLines(points);
        if (close)
        {
            this.GetPath().CloseFigure();
        }
    }

    public void ApplyTransform(Matrix matrix)
    {
        this.GetPath().Transform(matrix);
    }

    public RectangleF GetClipBounds()
    {
        return this.GetPath().GetBounds();
    }

    public void DrawText(string text, FontFamily family, int style, float emSize, Rectangle layoutRect, StringFormat format)
    {
        this.GetPath().AddString(text, family, style, emSize, layoutRect, format);
    }

    public PointF[] GetPoints()
    {
        // Flatten changes the stored path itself, replacing curves with line segments, so later
        // drawing and bounds also use the flattened form.
        this.GetPath().Flatten();
        return this.GetPath().PathPoints;
    }

    public void ClipTo(RectangleF rect)
    {
        // Alternate (even-odd) filling leaves unfilled the areas where the added rectangle
        // overlaps existing figures.
        this.GetPath().FillMode = FillMode.Alternate;
        this.SetClipRectangle(rect);
    }

    public void Crop(RectangleF rect)
    {
        this.GetPath().AddEllipse(rect);
    }

    public void ZoomAt(RectangleF rect, float startAngle, float sweepAngle)
    {
        // The angles come in radians and are negated and turned into degrees, as in
        // GdiPathTarget.AddArc.
        float start = WelroVo.Utils.RadiansToDegrees((double)-startAngle);
        float sweep = WelroVo.Utils.RadiansToDegrees((double)-sweepAngle);
        this.GetPath().AddArc(rect, start, sweep);
    }

    public void Dispose()
    {
        this.GetPath().Dispose();
    }
}
