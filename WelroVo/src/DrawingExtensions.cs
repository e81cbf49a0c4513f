/*
 * Extension helpers that copy rectangles, convert a point to a Vector2, and read Pen settings.
 * Every Pen read locks on the pen, so it is serialized with any other code that locks the same
 * pen.
 */
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Drawing;

internal static class DrawingExtensions
{
  public static Rectangle CopyRectangle(this Rectangle rectangle)
  {
    return new Rectangle(rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height);
  }

  public static RectangleF CopyRectangleF(this RectangleF rectangle)
  {
    return new RectangleF(rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height);
  }

  public static Vector2 ToVector2(this PointF point)
  {
    return new Vector2(point.X, point.Y);
  }

  public static float GetPenWidth(this Pen pen)
  {
    lock (pen)
      return pen.Width != 0.0 ? pen.Width : 1f;
  }

  public static Color GetPenColor(this Pen pen)
  {
    lock (pen)
      return pen.Color;
  }

  public static DashStyle GetDashStyle(this Pen pen)
  {
    lock (pen)
      return pen.DashStyle;
  }

  public static float[] GetDashPattern(this Pen pen)
  {
    lock (pen)
      return pen.DashPattern;
  }
}
