/*
 * Implements the canvas interface by forwarding drawing, clipping, transform and measuring calls
 * to one Graphics object, with antialiasing turned on at construction. Saved states form a stack,
 * so RestoreState returns to the most recent unmatched SaveState. Shapes passed in must be
 * PathShape objects, whose GraphicsPath is drawn or filled directly, and disposing the canvas
 * disposes the Graphics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

internal class GraphicsCanvas : IGraphicsCanvas, IDisposable
{
    // Ivar(s) ...
    private readonly Graphics graphics;
    /// <summary>
    /// Holds Graphics.Save tokens last-in, first-out; RestoreState on an empty stack throws
    /// InvalidOperationException, so each restore needs an earlier save.
    /// </summary>
    private readonly Stack<GraphicsState> states;

    // Constructor(s) ...
    internal GraphicsCanvas(Graphics graphics)
    {
        this.graphics = graphics;
        this.graphics.SmoothingMode = SmoothingMode.AntiAlias;
        this.states = new Stack<GraphicsState>();
    }

    public void SaveState()
    {
        this.states.Push(this.graphics.Save());
    }

    public void RestoreState()
    {
        this.graphics.Restore(this.states.Pop());
    }

    public void Dispose()
    {
        this.graphics.Dispose();
    }

    public void DrawString(string text, Font font, Brush brush, RectangleF layoutRect, StringFormat format)
    {
        this.graphics.DrawString(text, font, brush, layoutRect, format);
    }

    public void DrawRectangle(Pen pen, RectangleF rect)
    {
        this.graphics.DrawRectangle(pen, rect.Left, rect.Top, rect.Width, rect.Height);
    }

    public void DrawPolygon(Pen pen, List<PointF> points)
    {
        this.graphics.DrawPolygon(pen, points.ToArray());
    }

    public RectangleF GetRegionBounds(Region region)
    {
        return region.GetBounds(this.graphics);
    }

    public void DrawRectangleAt(Pen pen, float x1, float y1, float x2, float y2)
    {
        this.graphics.DrawRectangle(pen, x1, y1, x2, y2);
    }

    public void DrawLine(Pen pen, PointF start, PointF end)
    {
        this.graphics.DrawLine(pen, start, end);
    }

    public void RotateAt(float angle, PointF center)
    {
        Matrix transform = this.graphics.Transform;
        // MatrixOrder.Append applies the rotation after the existing transform, turning already
        // transformed output about center, before the matrix is assigned back.
        transform.RotateAt(angle, center, MatrixOrder.Append);
        this.graphics.Transform = transform;
    }

    public RectangleF GetClipBounds()
    {
        return this.graphics.VisibleClipBounds;
    }

    public void SetTransform(Matrix matrix)
    {
        // Replaces the current transform with the given matrix.
        this.graphics.Transform = matrix;
    }

    public void MultiplyTransform(Matrix matrix)
    {
        this.graphics.MultiplyTransform(matrix, MatrixOrder.Append);
    }

    public RectangleF MeasureString(string text, Font font, RectangleF layoutRect, StringFormat format)
    {
        // Uses only the first measured character range, so format must define at least one; the
        // result is the smallest rectangle covering all of that range's region scans.
        IEnumerable<RectangleF> scans = this.graphics.MeasureCharacterRanges(text, font, layoutRect, format)[0].GetRegionScans(new Matrix());
        // With no scans, as for empty text, Min would throw on the empty sequence, so an empty
        // rectangle is returned.
        if (!Enumerable.Any(scans)) return RectangleF.Empty;
        return RectangleF.FromLTRB(Enumerable.Min(scans, r => r.Left), Enumerable.Min(scans, r => r.Top), Enumerable.Max(scans, r => r.Right), Enumerable.Max(scans, r => r.Bottom));
    }

    public void FillRectangle(Brush brush, RectangleF rect)
    {
        this.graphics.FillRectangle(brush, rect);
    }

    public void FillPath(Brush brush, IDrawingSurface shape)
    {
        this.graphics.FillPath(brush, this.ToPath(shape));
    }

    public void DrawPath(Pen pen, IDrawingSurface shape)
    {
        this.graphics.DrawPath(pen, this.ToPath(shape));
    }

    public void SetClip(Rectangle rect)
    {
        using (Region region = new Region(rect))
        {
            this.graphics.Clip = region;
        }
    }

    public void SetCompositingMode(CompositingMode mode)
    {
        this.graphics.CompositingMode = mode;
    }

    public void DrawImageParallelogram(Image image, PointF location, PointF sourceOffset)
    {
        RectangleF source = new RectangleF(PointF.Empty, image.Size);
        // Offsetting shifts which part of the image is read: a 100x50 image with offset (10, 5)
        // uses source rectangle (10, 5, 100, 50).
        source.Offset(sourceOffset);
        this.graphics.DrawImage(image, location.X, location.Y, source, GraphicsUnit.Pixel);
    }

    public void DrawImageRect(Image image, RectangleF rect)
    {
        this.graphics.DrawImage(image, rect);
    }

    public IDrawingSurface GetClipPath()
    {
        return new PathShape();
    }

    public void SetTextColor(Color color)
    {
        // Graphics.Clear fills the whole drawing surface with color.
        this.graphics.Clear(color);
    }

    public void ResetClip()
    {
    }

    public Matrix GetTransform()
    {
        return this.graphics.Transform;
    }

    // Method(s) ...
    private GraphicsPath ToPath(IDrawingSurface shape)
    {
        // Any other implementation makes the cast yield null and GetPath throw
        // NullReferenceException.
        return (shape as PathShape).GetPath();
    }
}
