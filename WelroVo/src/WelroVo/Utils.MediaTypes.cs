/*
 * Helpers for image handling: they classify transfer syntaxes (lossy check, largest sample value,
 * media type), read media-type parameters, normalise numbers and angles, and do 2D geometry.
 * FindCircle finds a circle's centre by passing two perpendicular bisectors to FindIntersection.
 * EllipsePoints computes one quadrant of an outline and builds the rest by mirroring. The members
 * keep no shared state.
 */
namespace WelroVo {
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using System.IO;
  using System.Linq;
  using System.Net.Http.Headers;
  using SkiaSharp;
  using static UIDs.TransferSyntaxes;

  static partial class Utils {
    /// <summary>
    /// Only these three syntaxes count as lossy; any other string, including null, gives false.
    /// </summary>
    internal static Boolean IsLossy(String TransferSyntax) =>
      TransferSyntax == JPEGBaseline ||
      TransferSyntax == JPEG2000Lossy ||
      TransferSyntax == JPEGExtended;

    /// <summary>
    /// Adding 1 and clearing the low bit rounds odd values up and leaves even ones unchanged: 7
    /// becomes 8 and then stays 8, while 6 becomes 7 and then drops back to 6.
    /// </summary>
    internal static Int64 RoundEven(Int64 p) => (p + 1) & ~1;
    internal static UInt32 RoundEven(UInt32 p) => (p + 1) & ~1U;
    internal static UInt32 RoundEven(Int32 p) => RoundEven((UInt32)p);

    internal static String Dequote(String p) {
      // The outer characters are removed only when the first one is a double quote. Null and
      // values shorter than two characters come back unchanged.
      if (p != null && p.Length >= 2 && p[0] == '\"') p = p.Substring(1, p.Length - 2);
      return p;
    }

    internal static String ParameterValue(MediaTypeHeaderValue m, String name) {
      // Names are compared exactly, so case matters. A missing parameter gives null, which Dequote
      // passes through.
      var nvhv = m.Parameters.FirstOrDefault(x => x.Name == name);
      return Dequote(nvhv?.Value);
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so a second wrap is needed. For example, -90 % 360 is
    /// -90, adding 360 gives 270, and 270 % 360 is 270.
    /// </summary>
    internal static Single Angle0To360(Single p) => ((p % 360) + 360) % 360;

    /// <summary>
    /// Returns the largest sample value allowed: 255 for 8-bit baseline JPEG and 4095 for 12-bit
    /// extended JPEG. Every other syntax is treated as unlimited.
    /// </summary>
    internal static UInt32 BitsSupported(String outputTS) =>
      outputTS switch {
        JPEGBaseline => 255U,
        JPEGExtended => 4095U,
        _ => UInt32.MaxValue,
      };

    internal static Bitmap BitmapFromStream(Stream s) {
      try {
        return new Bitmap(s);
      }
      catch (ArgumentException x) {
        // An image that cannot be read surfaces as ArgumentException from Bitmap. It is rethrown
        // as a DicomException that carries the original exception.
        throw new DicomException(
          726,
          x);
      }
    }

    [SuppressMessage("", "IDE1006")]
    internal static Single TransformToAngle(Func<PointF, PointF> t) {
      // Maps the origin and the unit X vector through t and measures the direction of the image
      // vector. For a 90° rotation, (1,0) maps to (0,1) and atan2(1,0) gives 90 degrees.
      var p1 = t(new PointF(0, 0));
      var p2 = t(new PointF(1, 0));
      return RadiansToDegrees(Math.Atan2(p2.Y - p1.Y, p2.X - p1.X));
    }

    internal static Boolean IsPET(String SOPClass) =>
      SOPClass == UIDs.SOPClasses.EnhancedPETImage ||
      SOPClass == UIDs.SOPClasses.PositronEmissionTomography;

    internal static String TransferSyntaxToMediaType(String TransferSyntax) =>
      TransferSyntax switch {
        RLELossless => "image/dicom-rle",
        JPEGBaseline => "image/jpeg",
        JPEGExtended => "image/jpeg",
        JPEGLossless => "image/jpeg",
        JPEGLosslessFirstOrder => "image/jpeg",
        JPEGLSLossless => "image/jls",
        JPEGLSLossy => "image/jls",
        JPEG2000Lossless => "image/jp2",
        JPEG2000Lossy => "image/jp2",
        "1.2.840.10008.1.2.4.92" => "image/jpx",
        "1.2.840.10008.1.2.4.93" => "image/jpx",
        MPEG2 => "video/mpeg2",
        MPEG2_HL => "video/mpeg2",
        MPEG4 => "video/mp4",
        MPEG4_BD => "video/mp4",
        "1.2.840.10008.1.2.4.104" => "video/mp4",
        "1.2.840.10008.1.2.4.105" => "video/mp4",
        "1.2.840.10008.1.2.4.106" => "video/mp4",
        _ => "application/octet-stream"
      };

    internal static void FindCircle(
      PointF a, PointF b, PointF c, out PointF center, out Single radius) {
      // Each chord's midpoint is paired with the direction (-dy, dx), which is perpendicular to
      // that chord. The two bisectors meet at the centre. For a=(0,0), b=(2,0), c=(2,2), the lines
      // x=1 and y=1 give centre (1,1) and radius √2.
      var x1 = (b.X + a.X) / 2;
      var y1 = (b.Y + a.Y) / 2;
      var dx1 = b.X - a.X;
      var dy1 = -(b.Y - a.Y);
      var x2 = (c.X + b.X) / 2;
      var y2 = (c.Y + b.Y) / 2;
      var dx2 = c.X - b.X;
      var dy2 = -(c.Y - b.Y);
      FindIntersection(
        new PointF(x1, y1), new PointF(x1 + dy1, y1 + dx1),
        new PointF(x2, y2), new PointF(x2 + dy2, y2 + dx2),
        out var isLine, out var _,
        out center, out var _, out var _);
      // When FindIntersection reports no intersection, centre and radius are both returned as
      // zero.
      if (!isLine) {
        center = new PointF(0, 0);
        radius = 0;
        return;
      }

      var dx = center.X - a.X;
      var dy = center.Y - a.Y;
      radius = (Single)Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Writes the lines as p1+t1·(p2−p1) and p3+t2·(p4−p3). The denominator is a cross product,
    /// zero when the lines are parallel. A parameter between 0 and 1 lies on its segment.
    /// </summary>
    static void FindIntersection(
      PointF p1, PointF p2, PointF p3, PointF p4,
      out Boolean lines_intersect, out Boolean segments_intersect,
      out PointF intersection, out PointF close_p1, out PointF close_p2) {
      var dx12 = p2.X - p1.X;
      var dy12 = p2.Y - p1.Y;
      var dx34 = p4.X - p3.X;
      var dy34 = p4.Y - p3.Y;
      var denominator = (dy12 * dx34) - (dx12 * dy34);
      var t1 = (((p1.X - p3.X) * dy34) + ((p3.Y - p1.Y) * dx34)) / denominator;
      // Floating-point division by zero gives infinity rather than an exception, so parallel lines
      // are detected here.
      if (Single.IsInfinity(t1)) {
        lines_intersect = false;
        segments_intersect = false;
        intersection = new PointF(Single.NaN, Single.NaN);
        close_p1 = new PointF(Single.NaN, Single.NaN);
        close_p2 = new PointF(Single.NaN, Single.NaN);
        return;
      }

      lines_intersect = true;
      var t2 = (((p3.X - p1.X) * dy12) + ((p1.Y - p3.Y) * dx12)) / -denominator;
      intersection = new PointF(p1.X + (dx12 * t1), p1.Y + (dy12 * t1));
      segments_intersect = t1 is >= 0 and <= 1 && t2 is >= 0 and <= 1;
      // Parameters are clamped to each segment's ends to produce close_p1 and close_p2.
      if (t1 < 0) t1 = 0;
      else if (t1 > 1) t1 = 1;
      if (t2 < 0) t2 = 0;
      else if (t2 > 1) t2 = 1;
      close_p1 = new PointF(p1.X + (dx12 * t1), p1.Y + (dy12 * t1));
      close_p2 = new PointF(p3.X + (dx34 * t2), p3.Y + (dy34 * t2));
    }

    internal static PointF[] EllipsePoints(RectangleF Area) =>
      EllipsePoints(CenterPoint(Area), Area.Size);

    internal static PointF[] EllipsePoints(PointF ptCenter, SizeF szSize) {
      var a = Math.Abs(szSize.Width / 2);
      var b = Math.Abs(szSize.Height / 2);
      // n is the point count per quadrant, about one per 40 units of the computed length estimate
      // and at least 1. With a=b=100: π·400 − 400 ≈ 856.6, divided by 40 and rounded gives 21, so
      // 85 array slots.
      int
        n = Math.Max(1, (int)Math.Round((Single)(Math.PI * ((3 * a) + b) -
          Math.Sqrt((3 * a + b) * (a + (3 * b)))) / 40)),
        m = n * 2,
        np1 = n * 4;
      var points = new PointF[np1 + 1];
      var theta = (Single)(2 * Math.PI / np1);
      // Fills indices 0..n, covering angles 0 to π/2 inclusive.
      for (int
        i = 0;
        i <= n;
        i++) {
        var angle = i * theta;
        points[i].X = a * (Single)Math.Cos(angle);
        points[i].Y = b * (Single)Math.Sin(angle);
      }

      for (
        int j = 1;
        j < n;
        j++) {
        // Mirrors across the Y axis: index n+j takes the reflection of n−j.
        points[j + n].X = -points[n - j].X;
        points[j + n].Y = points[n - j].Y;
      }

      for (
        int k = 0;
        k < m;
        k++) {
        // Reflects the first half through the origin into indices 2n..4n−1.
        points[k + m].X = -points[k].X;
        points[k + m].Y = -points[k].Y;
      }

      for (
        int l = 0;
        l < np1;
        l++) {
        points[l].X += ptCenter.X;
        points[l].Y += ptCenter.Y;
      }

      // Repeats the first point so the outline closes.
      points[np1] = points[0];
      return points;
    }

    [SuppressMessage("", "IDE0060")]
    public static PointF PointF_Add(PointF a, SizeF b) => new(a.X + b.Width, a.Y + b.Height);

    public static PointF PointF_Add(PointF a, PointF b) => new(a.X + b.X, a.Y + b.Y);
  }
}
