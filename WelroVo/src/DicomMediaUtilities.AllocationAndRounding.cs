using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.RegularExpressions;
using WelroVo;
using WelroVo.Validation;

internal static partial class DicomMediaUtilities
{
    /// <summary>
    /// The name is matched case-insensitively and must not have a leading dot. An unknown name
    /// throws DicomException 554.
    /// </summary>
    internal static ImageFormat GetImageFormat(string A_0)
    {
        switch (A_0.ToLower())
        {
            case "bmp":
                return ImageFormat.Bmp;
            case "icon":
                return ImageFormat.Icon;
            case "exif":
                return ImageFormat.Exif;
            case "gif":
                return ImageFormat.Gif;
            case "jpeg":
            case "jpg":
                return ImageFormat.Jpeg;
            case "png":
                return ImageFormat.Png;
            case "emf":
                return ImageFormat.Emf;
            case "wmf":
                return ImageFormat.Wmf;
            case "tiff":
            case "tif":
                return ImageFormat.Tiff;
        }

        throw new DicomException(554, A_0);
    }

    internal static T[] CreateArray<T>(long A_0)
    {
        return new T[A_0];
    }

    internal static byte[] CreateByteArray(long A_0)
    {
        return CreateArray<byte>(A_0);
    }

    internal static short[] CreateInt16Array(long A_0)
    {
        return CreateArray<short>(A_0);
    }
    internal static ushort[] CreateUInt16Array(long A_0)
    {
        return CreateArray<ushort>(A_0);
    }
    internal static float[] CreateSingleArray(long A_0)
    {
        return CreateArray<float>(A_0);
    }
    internal static uint[] CreateUInt32Array(long A_0)
    {
        return CreateArray<uint>(A_0);
    }
    internal static int[] CreateInt32Array(long A_0)
    {
        return CreateArray<int>(A_0);
    }

    internal static string NormalizeNumericString(string A_0)
    {
        // Any character other than a digit or dot becomes '1', so the length is kept: "1.2a3"
        // becomes "1.213".
        A_0 = Regex.Replace(A_0, "[^0-9.]", "1");

        // Runs of dots collapse to one, so no component is empty.
        A_0 = Regex.Replace(A_0, "\\.+", ".");
        // Leading zeros after a dot are dropped while the last character of that component is
        // kept: "1.007.0" becomes "1.7.0".
        A_0 = Regex.Replace(A_0, "\\.0+([^\\.])", ".$1");

        // The loop drops one trailing character at a time until TryProcess accepts the value, so
        // the result is the longest accepted prefix of the cleaned string.
        while (!TryProcess(DicomUid.FromString(A_0)))
        {
            A_0 = A_0.Substring(0, A_0.Length - 1);
        }
        return A_0;
    }

    internal static int GetMinutesSince2000()
    {
        // This uses local time, not UTC.
        return (int)DateTime.Now.Subtract(new DateTime(2000, 1, 1)).TotalMinutes;
    }

    /// <summary>
    /// A_1 == 1 means one byte per channel, so channels 0 and 2 of each 3-byte pixel are swapped.
    /// Any other value means two bytes per channel, and the 2-byte words at offsets 0 and 4 of each
    /// 6-byte pixel are swapped. A trailing partial pixel within A_2 bytes is left as it is.
    /// </summary>
    internal static void SwapChannelOrder(byte[] A_0, int A_1, int A_2)
    {
        if (A_1 == 1)
        {
            for (int i = 0; i < A_2 - 2; i += 3)
            {
                byte b = A_0[i + 2];
                A_0[i + 2] = A_0[i];
                A_0[i] = b;
            }
            return;
        }

        for (int j = 0; j < A_2 - 5; j += 6)
        {
            byte b1 = A_0[j + 4];
            byte b2 = A_0[j + 5];
            A_0[j + 4] = A_0[j];
            A_0[j + 5] = A_0[j + 1];
            A_0[j] = b1;
            A_0[j + 1] = b2;
        }
    }

    public static PointF[] GetCornerPoints(this RectangleF A_0)
    {
        return new PointF[4]
        {
            A_0.Location,
            new PointF(A_0.Right, A_0.Top),
            new PointF(A_0.Right, A_0.Bottom),
            new PointF(A_0.Left, A_0.Bottom)
        };
    }
    public static Point GetBottomRight(this Rectangle A_0)
    {
        return new Point(A_0.Right, A_0.Bottom);
    }
    public static PointF GetBottomRightF(this RectangleF A_0)
    {
        return new PointF(A_0.Right, A_0.Bottom);
    }
    public static byte ClampToByte(int A_0)
    {
        if (A_0 < 0)
        {
            return 0;
        }

        if (A_0 > 255)
        {
            return byte.MaxValue;
        }

        return (byte)A_0;
    }
    public static DicomUid MapWorklistUid(DicomUid A_0)
    {
        // Matching is by prefix, so any UID that begins with the General Purpose Worklist UID maps
        // to it.
        if (DicomUid.ToUidString(A_0).StartsWith((string)WelroVo.UIDs.MetaSOPClasses.GeneralPurposeWorklist))
        {
            return DicomUid.FromString(WelroVo.UIDs.MetaSOPClasses.GeneralPurposeWorklist.Value);
        }

        return A_0;
    }
    /// <summary>
    /// The casts truncate toward zero, so -1.7 becomes -1, not -2.
    /// </summary>
    public static Point TruncatePoint(PointF A_0)
    {
        return new Point((int)A_0.X, (int)A_0.Y);
    }
    public static Size TruncateSize(SizeF A_0)
    {
        return new Size((int)A_0.Width, (int)A_0.Height);
    }
    public static Rectangle TruncateRectangle(RectangleF A_0)
    {
        return new Rectangle((int)A_0.X, (int)A_0.Y, (int)A_0.Width, (int)A_0.Height);
    }
    public static Matrix QuantizeMatrix(Matrix A_0, float A_1, int A_2)
    {
        float[] array = CreateSingleArray(6);
        for (int i = 0; i < 4; i++)
        {
            // The linear part is rounded to the nearest 1/A_2 step. With A_2 = 4, 0.3 * 4 = 1.2
            // rounds to 1, which gives 0.25.
            array[i] = RoundToDigits(A_0.Elements[i] * A_2, 0) / A_2;
        }
        for (int j = 4; j < 6; j++)
        {
            // Translations are floored rather than rounded. Because A_1 is applied both inside and
            // outside the floor, an A_1 of -1 gives the ceiling instead: 2.3 becomes 3 when A_2 =
            // 1.
            array[j] = A_1 * (float)Math.Floor((double)(A_1 * A_0.Elements[j] * A_2)) / A_2;
        }
        return new Matrix(array[0], array[1], array[2], array[3], array[4], array[5]);
    }

    public static float RoundToDigits(float A_0, int A_1)
    {
        return (float)Math.Round((double)A_0, A_1);
    }

    /// <summary>
    /// Adding 0.5 and then truncating toward zero rounds negative values up. -1.7 becomes -1.2,
    /// which truncates to -1.
    /// </summary>
    public static Point RoundPoint(PointF A_0)
    {
        return new Point((int)(A_0.X + 0.5f), (int)(A_0.Y + 0.5f));
    }
    public static Point GetTopLeft(Rectangle A_0)
    {
        return new Point(A_0.X, A_0.Y);
    }
    public static PointF GetTopLeftF(RectangleF A_0)
    {
        return new PointF(A_0.X, A_0.Y);
    }
    /// <summary>
    /// True unless R, G and B are all equal. Alpha is ignored.
    /// </summary>
    public static bool IsNonGray(Color A_0)
    {
        if (A_0.R == A_0.G)
        {
            return A_0.B != A_0.G;
        }
        return true;
    }
    public static SizeF ToSizeF(Size A_0)
    {
        return new SizeF(A_0.Width, A_0.Height);
    }

    internal static void ValidateInstance(string A_0)
    {
        List<ValidationException> list = new DicomDataSet
        {
            InstanceUID = A_0,
            ValidationOptions = ValidationOptions.All
        }.ValidateAll();
        // Only the first validation failure is thrown.
        if (list.Any())
        {
            throw list.FirstOrDefault();
        }
    }
}
