/*
 * Abstracts a disposable drawing target with clipping, curve and polygon drawing, text layout, and
 * cropping, zooming and matrix transforms.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal interface IDrawingSurface : IDisposable
{
    void Reset();
    void SetClipRectangle(RectangleF bounds);
    void DrawCurve(PointF[] points, float lineWidth);
    void DrawPolygon(PointF[] points, float lineWidth);
    void FillPolygon(PointF[] points, bool isXor);
    RectangleF GetClipBounds();
    void DrawText(string s, FontFamily family, int style, float emSize, Rectangle layoutRectangle, StringFormat format);
    PointF[] GetPoints();
    void ClipTo(RectangleF bounds);
    void Crop(RectangleF bounds);
    /// <summary>
    /// Horizontal and vertical factors are separate, so a zoom need not keep the aspect ratio.
    /// </summary>
    void ZoomAt(RectangleF bounds, float horizontal, float vertical);
    void ApplyTransform(Matrix matrix);
}
