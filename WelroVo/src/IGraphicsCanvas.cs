/*
 * Declares a disposable drawing canvas over System.Drawing types. Text, rectangles, lines,
 * polygons, paths and images are drawn through it. Transforms, clipping, compositing mode, text
 * colour and saved state are managed on the same object. Paths are passed as IDrawingSurface
 * rather than a GDI+ path type.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

interface IGraphicsCanvas : IDisposable
{
    void DrawString(string text, Font font, Brush brush, System.Drawing.RectangleF layout, StringFormat format);
    void DrawRectangle(Pen pen, System.Drawing.RectangleF rectangle);
    void DrawRectangleAt(Pen pen, float x, float y, float width, float height);
    void DrawPolygon(Pen pen, List<PointF> points);
    System.Drawing.RectangleF GetRegionBounds(System.Drawing.Region region);
    void DrawLine(Pen pen, PointF start, PointF end);
    Matrix GetTransform();
    void RotateAt(float angle, PointF centre);
    System.Drawing.RectangleF GetClipBounds();
    void SetTransform(Matrix matrix);
    void MultiplyTransform(Matrix matrix);
    System.Drawing.RectangleF MeasureString(string text, Font font, System.Drawing.RectangleF layout, StringFormat format);
    void FillRectangle(Brush brush, System.Drawing.RectangleF rectangle);
    /// <summary>
    /// Paths use the same IDrawingSurface type that GetClipPath returns, so a clip path can be
    /// filled or drawn directly.
    /// </summary>
    void FillPath(Brush brush, IDrawingSurface path);
    void DrawPath(Pen pen, IDrawingSurface path);
    void SetClip(Rectangle clip);
    void ResetClip();
    void SetCompositingMode(CompositingMode mode);
    /// <summary>
    /// The image destination is given by only two points, the upper-left and upper-right corners.
    /// </summary>
    void DrawImageParallelogram(Image image, PointF upperLeft, PointF upperRight);
    void DrawImageRect(Image image, System.Drawing.RectangleF destination);
    void SaveState();
    void RestoreState();
    IDrawingSurface GetClipPath();
    void SetTextColor(Color colour);
}
