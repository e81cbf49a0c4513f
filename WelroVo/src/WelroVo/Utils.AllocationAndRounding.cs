/*
 * Static helpers for the partial Utils class: UID mapping, validation and repair, float-to-int
 * conversion of System.Drawing geometry, snapping a transform matrix to a grid, byte clamping,
 * typed array allocation, image format lookup by name, and in-place colour channel swaps in pixel
 * buffers. The helpers are mostly independent; Truncate(Matrix) allocates through NewFloat and
 * rounds through RoundN, and CleanUID depends on IsUID to know when to stop trimming.
 */
using System;
using System.Linq;
using System.Threading;

namespace WelroVo
{
  internal static partial class Utils
  {
    #region Public Members


    public static UIDString SOP2Meta(UIDString SOP)
    {
      // This is a prefix match, so any UID that starts with the GeneralPurposeWorklist meta class
      // UID maps to that class. Other values come back unchanged.
      if (((string)SOP).StartsWith(UIDs.MetaSOPClasses.GeneralPurposeWorklist)) 
        SOP = UIDs.MetaSOPClasses.GeneralPurposeWorklist;

      return SOP;
    }


    internal static void CheckUID(string s)
    {
      // A throwaway DicomDataSet exists only to run full validation on the UID. The first reported
      // exception is thrown, and a valid UID returns normally.
      var ex = new DicomDataSet { InstanceUID = s, ValidationOptions = Validation.ValidationOptions.All }.ValidateAll();
      if (ex.Any()) throw ex.FirstOrDefault();
    }


    /// <summary>
    /// Casting truncates toward zero rather than flooring, so (-1.7, 2.9) becomes (-1, 2).
    /// </summary>
    public static System.Drawing.Point Truncate(System.Drawing.PointF p) => new System.Drawing.Point((int)p.X, (int)p.Y);

    public static System.Drawing.Size Truncate(System.Drawing.SizeF p) => new System.Drawing.Size((int)p.Width, (int)p.Height);

    public static System.Drawing.Rectangle Truncate(System.Drawing.RectangleF p) => new System.Drawing.Rectangle((int)p.X, (int)p.Y, (int)p.Width, (int)p.Height);

    public static System.Drawing.Drawing2D.Matrix Truncate(System.Drawing.Drawing2D.Matrix m, float sign, int factor)
    {
      var f = NewFloat(6);
      // The four linear elements are rounded to steps of 1/factor; with factor 100, 0.12345
      // becomes 12.345, then 12, then 0.12. Math.Round's default rounds halves to even.
      for (int i = 0; i < 4; i++) f[i] = RoundN(m.Elements[i] * factor, 0) / factor;
      // The offsets are floored when sign is 1 and effectively ceilinged when sign is -1. With
      // factor 10, an offset of 2.345 gives 2.3 for sign 1 and -floor(-23.45)/10 = 2.4 for sign
      // -1.
      for (int i = 4; i < 6; i++) f[i] = sign * (float)Math.Floor(sign * m.Elements[i] * factor) / factor;

      return new System.Drawing.Drawing2D.Matrix(f[0], f[1], f[2], f[3], f[4], f[5]);

    }

    /// <summary>
    /// Clamps to the byte range, so 300 gives 255 and -4 gives 0.
    /// </summary>
    public static byte ByteClip(int x)
    {
      if (x < 0) return 0;
      if (x > 255) return 255;
      return (byte)(x);
    }

    public static float RoundN(float x, int Places) => (float)Math.Round(x, Places);

    /// <summary>
    /// Adding 0.5 before the cast rounds halves up only for non-negative values; -1.7 becomes -1.2,
    /// which truncates to -1.
    /// </summary>
    public static System.Drawing.Point Round(System.Drawing.PointF p) => new System.Drawing.Point((int)(p.X + 0.5F), (int)(p.Y + 0.5F));

    public static System.Drawing.Point Location(System.Drawing.Rectangle r) => new System.Drawing.Point(r.X, r.Y);
    public static System.Drawing.PointF Location(System.Drawing.RectangleF r) => new System.Drawing.PointF(r.X, r.Y);
    /// <summary>
    /// The corners are listed in the order top-left, top-right, bottom-right, bottom-left.
    /// </summary>
    public static System.Drawing.PointF[] Corners(this System.Drawing.RectangleF r) => new System.Drawing.PointF[]
                                                                          {
                                                                            r.Location,
                                                                            new System.Drawing.PointF(r.Right , r.Top),
                                                                            new System.Drawing.PointF(r.Right , r.Bottom),
                                                                            new System.Drawing.PointF(r.Left , r.Bottom)
                                                                          };

    public static System.Drawing.Point BottomRight(this System.Drawing.Rectangle r) => new System.Drawing.Point(r.Right, r.Bottom);
    public static System.Drawing.PointF BottomRight(this System.Drawing.RectangleF r) => new System.Drawing.PointF(r.Right, r.Bottom);

    /// <summary>
    /// Returns false only when R, G and B are all equal, that is grey; alpha is ignored.
    /// </summary>
    public static bool IsColoured(System.Drawing.Color c) { if (c.R == c.G) return !(c.B == c.G); return true; }

    public static System.Drawing.SizeF ToSizeF(System.Drawing.Size s) => new System.Drawing.SizeF(s.Width, s.Height);

    internal static void SetThreadName(Thread t, string name) => t.Name = name;
    #endregion

    #region Internal Members
    internal static System.Drawing.Imaging.ImageFormat ImageFormatFromFormat(string Format)
    {
      // Matching ignores case, and unknown names throw DicomException with UnsupportedFormat.
      switch (Format.ToLower())
      {
        case "bmp": return System.Drawing.Imaging.ImageFormat.Bmp;
        case "gif": return System.Drawing.Imaging.ImageFormat.Gif;
        case "jpeg":
        case "jpg": return System.Drawing.Imaging.ImageFormat.Jpeg;
        case "png": return System.Drawing.Imaging.ImageFormat.Png;
        case "tif":
        case "tiff": return System.Drawing.Imaging.ImageFormat.Tiff;
        case "wmf": return System.Drawing.Imaging.ImageFormat.Wmf;
        case "emf": return System.Drawing.Imaging.ImageFormat.Emf;
        case "exif": return System.Drawing.Imaging.ImageFormat.Exif;
        case "icon": return System.Drawing.Imaging.ImageFormat.Icon;
        default:
          throw new DicomException(DicomError.UnsupportedFormat, Format);
      }
    }

    internal static T[] New<T>(long length) => new T[length];

    internal static byte[] NewByte(long length) => New<byte>(length);
    internal static short[] NewShort(long length) => New<short>(length);
    internal static ushort[] NewUshort(long length) => New<ushort>(length);
    internal static float[] NewFloat(long length) => New<float>(length);
    internal static uint[] NewUint(long length) => New<uint>(length);

    internal static int[] NewInt(long length) => New<int>(length);

    internal static string CleanUID(string value)
    {
      // Each character that is not a digit or a dot becomes '1', so "1.2a.3" becomes "1.21.3".
      value = System.Text.RegularExpressions.Regex.Replace(value, "[^0-9.]", "1");
      value = System.Text.RegularExpressions.Regex.Replace(value, @"\.+", ".");
      // Leading zeros of a component are dropped, so "1.007" becomes "1.7", while a lone "0"
      // followed by a dot stays.
      value = System.Text.RegularExpressions.Regex.Replace(value, @"\.0+([^\.])", "." + "$1");

      while (!IsUID((UIDString)value)) value = value.Substring(0, value.Length - 1);
      // The loop above removes trailing characters until IsUID accepts the value, so the result is
      // a prefix of the cleaned string.
      return value;
    }

    /// <summary>
    /// Gives whole minutes of local time since 1 January 2000, truncated to int.
    /// </summary>
    internal static int SystemMinutes() => (int)DateTime.Now.Subtract(new DateTime(2000, 1, 1)).TotalMinutes;

    internal static void BGR2RGB(byte[] array, int Bytes, int Length)
    {
      if (Bytes == 1)
      {
        // 8-bit samples: the first and third byte of each 3-byte pixel swap. A trailing partial
        // pixel is skipped; with Length 8, only indexes 0 and 3 are processed.
        for (int index = 0; index < Length - 2; index += 3)
        {
          var t = array[index + 2];
          array[index + 2] = array[index];
          array[index] = t;
        }
      }
      else
      {
        // 16-bit samples: the first and third 2-byte samples swap, and the byte order inside each
        // sample is kept.
        for (int index = 0; index < Length - 5; index += 6)
        {
          var h = array[index + 4];
          var l = array[index + 5];

          array[index + 4] = array[index];
          array[index + 5] = array[index + 1];
          array[index] = h;
          array[index + 1] = l;
        }
      }
    }

    #endregion
  }
}
