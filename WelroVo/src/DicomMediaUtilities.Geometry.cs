/*
 * Geometry helpers for a DICOM media layer: point and size arithmetic, rectangle normalisation and
 * mapping through transforms, ellipse outlines, line intersection, point rotation, frame-number
 * validation and a text hash. Most helpers are pure functions on System.Drawing value types.
 * ApplyTransform and InflateRectangle instead change their argument in place. TransformBoundingBox
 * and FitTransformedBounds both start from GetCornerPoints, but they build different rectangles
 * from the mapped corners.
 */
using WelroVo;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;

internal static partial class DicomMediaUtilities
{
  /// <summary>
  /// Treats both segments as parametric lines, with t1 along the first and t2 along the second, and
  /// solves for the crossing. Zero segment parameters put the crossing at each start and one puts
  /// it at each end.
  /// </summary>
  private static void IntersectLines(PointF start1, PointF end1, PointF start2, PointF end2, out bool intersects, out bool segmentsIntersect, out PointF intersection, out PointF closest1, out PointF closest2)
  {
    float dx1 = end1.X - start1.X;
    float dy1 = end1.Y - start1.Y;
    float dx2 = end2.X - start2.X;
    float dy2 = end2.Y - start2.Y;
    float denominator = dy1 * dx2 - dx1 * dy2;
    float t1 = ((start1.X - start2.X) * dy2 + (start2.Y - start1.Y) * dx2) / denominator;
    // Parallel lines give a zero denominator, so a nonzero numerator divided by it is infinite;
    // every output then becomes NaN and intersects is false.
    if (float.IsInfinity(t1))
    {
      intersects = false;
      segmentsIntersect = false;
      intersection = new PointF(float.NaN, float.NaN);
      closest1 = new PointF(float.NaN, float.NaN);
      closest2 = new PointF(float.NaN, float.NaN);
      return;
    }
    intersects = true;
    // Dividing by the negated denominator makes t2 the matching parameter on the second line.
    float t2 = ((start2.X - start1.X) * dy1 + (start1.Y - start2.Y) * dx1) / -denominator;
    intersection = new PointF(start1.X + dx1 * t1, start1.Y + dy1 * t1);
    segmentsIntersect = t1 >= 0f && t1 <= 1f && t2 >= 0f && t2 <= 1f;
    // The clamped parameters put closest1 and closest2 on the segments themselves, even when the
    // lines cross outside them.
    if (t1 < 0f)
      t1 = 0f;
    else if (t1 > 1f)
      t1 = 1f;
    if (t2 < 0f)
      t2 = 0f;
    else if (t2 > 1f)
      t2 = 1f;
    closest1 = new PointF(start1.X + dx1 * t1, start1.Y + dy1 * t1);
    closest2 = new PointF(start2.X + dx2 * t2, start2.Y + dy2 * t2);
  }

  internal static PointF[] GetRectangleEllipse(RectangleF rect)
  {
    return CreateEllipsePoints(GetCenter(rect), rect.Size);
  }

  internal static PointF[] CreateEllipsePoints(PointF center, SizeF size)
  {
    float radiusX = Math.Abs(size.Width / 2f);
    float radiusY = Math.Abs(size.Height / 2f);
    // Divides the Ramanujan estimate of the perimeter by 40, giving points per quarter. For radii
    // 20 and 20 this is (π·80 − 80)/40 ≈ 4.28, which rounds to 4, so the outline has 16 points
    // plus a closing copy.
    int quarter = (int) Math.Round((double) ((float) (Math.PI * (3f * radiusX + radiusY) - Math.Sqrt((double) ((3f * radiusX + radiusY) * (radiusX + 3f * radiusY)))) / 40f));
    if (quarter < 1)
      quarter = 1;
    int half = quarter * 2;
    int count = quarter * 4;
    PointF[] points = new PointF[count + 1];
    float step = (float) (Math.PI * 2.0 / count);
    // Only the first quadrant, from 0 to π/2, is computed with trigonometry. The other quadrants
    // are filled in by mirroring it.
    for (int index = 0; index <= quarter; ++index)
    {
      float angle = index * step;
      points[index].X = radiusX * (float) Math.Cos((double) angle);
      points[index].Y = radiusY * (float) Math.Sin((double) angle);
    }
    // Fills the second quadrant by reflecting the first across the Y axis, pairing angle a with π
    // − a.
    for (int index = 1; index < quarter; ++index)
    {
      points[index + quarter].X = -points[quarter - index].X;
      points[index + quarter].Y = points[quarter - index].Y;
    }
    // Rotates the first half by π by negating both coordinates, which fills the third and fourth
    // quadrants.
    for (int index = 0; index < half; ++index)
    {
      points[index + half].X = -points[index].X;
      points[index + half].Y = -points[index].Y;
    }
    for (int index = 0; index < count; ++index)
    {
      points[index].X += center.X;
      points[index].Y += center.Y;
    }
    // The extra last point repeats the offset first point, so the polygon closes.
    points[count] = points[0];
    return points;
  }

  public static PointF OffsetBySize(PointF point, SizeF size)
  {
    return new PointF(point.X + size.Width, point.Y + size.Height);
  }

  public static PointF AddPoints(PointF first, PointF second)
  {
    return new PointF(first.X + second.X, first.Y + second.Y);
  }

  public static PointF SubtractPoints(PointF first, PointF second)
  {
    return new PointF(first.X - second.X, first.Y - second.Y);
  }

  public static PointF SubtractSize(PointF point, SizeF size)
  {
    return new PointF(point.X - size.Width, point.Y - size.Height);
  }

  public static PointF GetCenter(this RectangleF rect)
  {
    return new PointF((rect.Left + rect.Right) / 2f, (rect.Top + rect.Bottom) / 2f);
  }

  public static RectangleF StandardizeRectangleF(RectangleF rect)
  {
    float left = Math.Min(rect.Left, rect.Right);
    float top = Math.Min(rect.Top, rect.Bottom);
    return new RectangleF(left, top, Math.Abs(rect.Width), Math.Abs(rect.Height));
  }

  public static Rectangle StandardizeRectangle(Rectangle rect)
  {
    int left = Math.Min(rect.Left, rect.Right);
    int top = Math.Min(rect.Top, rect.Bottom);
    return new Rectangle(left, top, Math.Abs(rect.Width), Math.Abs(rect.Height));
  }

  public static void InflateRectangle(ref RectangleF rect, float horizontal, float vertical)
  {
    rect.X -= horizontal;
    rect.Width += horizontal * 2f;
    rect.Y -= vertical;
    rect.Height += vertical * 2f;
  }

  /// <summary>
  /// Maps corners 0 to 2 through the transform. Width and height are GetDiagonalLength of the
  /// vectors from corner 0 to 1 and from 1 to 2. Each keeps the sign of the source rectangle's
  /// extent, and the result is centred on the midpoint of corners 0 and 2.
  /// </summary>
  internal static RectangleF FitTransformedBounds(this RectangleF rect, Func<PointF, PointF> transform)
  {
    PointF[] corners = GetCornerPoints(rect).Select(point => transform(point)).ToArray();
    SizeF widthVector = SizeF.Subtract(new SizeF(corners[1]), new SizeF(corners[0]));
    SizeF heightVector = SizeF.Subtract(new SizeF(corners[2]), new SizeF(corners[1]));
    float width = GetDiagonalLength(widthVector) * Math.Sign(rect.Width);
    float height = GetDiagonalLength(heightVector) * Math.Sign(rect.Height);
    PointF center = new PointF((corners[0].X + corners[2].X) / 2f, (corners[0].Y + corners[2].Y) / 2f);
    return new RectangleF(center.X - width / 2f, center.Y - height / 2f, width, height);
  }

  /// <summary>
  /// Maps only the location and the bottom-right corner. FromLTRB does not reorder them, so a
  /// flipping transform yields a negative width or height.
  /// </summary>
  internal static RectangleF TransformBounds(this RectangleF rect, Func<PointF, PointF> transform)
  {
    PointF topLeft = transform(rect.Location);
    PointF bottomRight = transform(GetBottomRightF(rect));
    return RectangleF.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
  }

  /// <summary>
  /// Takes both x values first, then both y values.
  /// </summary>
  public static float DistanceXY(float x1, float x2, float y1, float y2)
  {
    return (float) Math.Sqrt((double) ((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2)));
  }

  public static float Distance(PointF first, PointF second)
  {
    return DistanceXY(first.X, second.X, first.Y, second.Y);
  }

  /// <summary>
  /// Reflects the rectangle across the line x + y = pivot.X + pivot.Y, which swaps its width and
  /// height. For example, rect (0,0,4,2) with pivot (2,1) becomes (1,−1,2,4).
  /// </summary>
  internal static RectangleF ReflectAcrossDiagonal(RectangleF rect, PointF pivot)
  {
    float top = pivot.Y + (pivot.X - rect.Right);
    float bottom = pivot.Y + (pivot.X - rect.Left);
    float left = pivot.X + (pivot.Y - rect.Bottom);
    float right = pivot.X + (pivot.Y - rect.Top);
    return new RectangleF(left, top, right - left, bottom - top);
  }

  internal static RectangleF RectangleFromOriginSize(PointF origin, SizeF size)
  {
    return new RectangleF(origin.X, origin.Y, size.Width, size.Height);
  }

  /// <summary>
  /// Because the pivot is the rectangle's own centre, the result keeps that centre and has its
  /// width and height swapped.
  /// </summary>
  internal static RectangleF RectangleAtCenter(RectangleF rect)
  {
    return ReflectAcrossDiagonal(rect, GetCenter(rect));
  }

  public static Point SizeToPoint(Size size)
  {
    return new Point(size.Width, size.Height);
  }

  public static PointF SizeFToPoint(SizeF size)
  {
    return new PointF(size.Width, size.Height);
  }

  internal static Size TruncateRectangleToSize(RectangleF rect)
  {
    return Size.Truncate(rect.Size);
  }

  public static Size PointToSize(Point point)
  {
    return new Size(point.X, point.Y);
  }

  public static Size RectangleToSize(Rectangle rect)
  {
    return new Size(rect.Width, rect.Height);
  }

  public static SizeF PointToSizeF(PointF point)
  {
    return new SizeF(point.X, point.Y);
  }

  public static Rectangle TransformRectangle(this Matrix matrix, Rectangle rect)
  {
    return Rectangle.Round(TransformBoundingBox(matrix, (RectangleF) rect));
  }

  /// <summary>
  /// Maps all four corners and returns their axis-aligned bounds, so the result holds the whole
  /// transformed shape.
  /// </summary>
  public static RectangleF TransformBoundingBox(this Matrix matrix, RectangleF rect)
  {
    PointF[] corners = GetCornerPoints(rect);
    ApplyTransform(matrix, corners);
    return RectangleF.FromLTRB(corners.Min(point => point.X), corners.Min(point => point.Y), corners.Max(point => point.X), corners.Max(point => point.Y));
  }

  internal static void ApplyTransform(this Matrix matrix, PointF[] points)
  {
    if (points == null)
      return;
    // TransformPoints overwrites the array in place.
    matrix.TransformPoints(points);
  }

  public static Pen CreatePen(Color color, int width)
  {
    // The returned Pen is disposable and belongs to the caller.
    return new Pen(color, (float) width);
  }

  public static PointF RotatePointAround(this PointF point, PointF origin, float degrees)
  {
    // x adds the x offset times cos plus the y offset times sin, and y subtracts the x offset
    // times sin from the y offset times cos. This turns the point opposite to the usual
    // counter-clockwise rotation of a y-up plane.
    float x = (float) (origin.X + (point.X - origin.X) * Math.Cos((double) ToRadians((double) degrees)) + (point.Y - origin.Y) * Math.Sin((double) ToRadians((double) degrees)));
    float y = (float) (origin.Y - (point.X - origin.X) * Math.Sin((double) ToRadians((double) degrees)) + (point.Y - origin.Y) * Math.Cos((double) ToRadians((double) degrees)));
    return new PointF(x, y);
  }

  public static bool IsVerticalDominant(Matrix matrix)
  {
    // Elements lists the matrix as m11, m12, m21, m22, dx, dy. This compares |m12| with |m11|.
    return Math.Abs(matrix.Elements[1]) > Math.Abs(matrix.Elements[0]);
  }

  internal static void ValidateFrameIndex(int frame, DicomDataSet dataSet)
  {
    // Frame numbers are 1-based, and FrameCount itself is valid.
    if (frame >= 1 && frame <= dataSet.FrameCount)
      return;
    throw new DicomException((DicomStreamBase) null, DicomError.InvalidFrameNumber);
  }

  internal static float ClampUnit(float value)
  {
    // NaN fails both comparisons and is returned unchanged.
    if (value < 0f)
      value = 0f;
    else if (value > 1f)
      value = 1f;
    return value;
  }

  public static void PrintLine(string text)
  {
    Console.WriteLine(text);
  }

  public static byte[] ComputeSha256Hash(string text)
  {
    // Hashes the ASCII bytes of the text with the shared hashProvider field. Characters outside
    // ASCII are encoded as '?' before hashing.
    return hashProvider.ComputeHash(Encoding.ASCII.GetBytes(text));
  }
}
