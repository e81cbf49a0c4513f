/*
 * Static helpers for image and DICOM handling, with no shared state. They map format names to GDI+
 * image formats and allocate typed arrays from long lengths. They repair strings into UID form,
 * swap colour channels in raw pixel buffers, and convert points, sizes, rectangles and transforms
 * between float and integer forms. Truncating, rounding and quantizing conversions are kept as
 * separate methods. Other helpers map worklist UIDs to one class UID and validate an instance UID,
 * throwing the first error found.
 */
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
    internal static ImageFormat GetImageFormat(string name)
    {
        // The match ignores case, and "jpg" and "tif" are aliases. Any other name, including
        // "ico", ends in DicomException 554 carrying the name.
        switch (name.ToLower())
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

        throw new DicomException(554, name);
    }

    /// <summary>
    /// Every typed Create helper below delegates here, so they all take a long length.
    /// </summary>
    internal static T[] CreateArray<T>(long length)
    {
        return new T[length];
    }

    internal static byte[] CreateByteArray(long length)
    {
        return CreateArray<byte>(length);
    }

    internal static short[] CreateInt16Array(long length)
    {
        return CreateArray<short>(length);
    }
    internal static ushort[] CreateUInt16Array(long length)
    {
        return CreateArray<ushort>(length);
    }
    internal static float[] CreateSingleArray(long length)
    {
        return CreateArray<float>(length);
    }
    internal static uint[] CreateUInt32Array(long length)
    {
        return CreateArray<uint>(length);
    }
    internal static int[] CreateInt32Array(long length)
    {
        return CreateArray<int>(length);
    }

    internal static string NormalizeNumericString(string value)
    {
        // Each character other than a digit or dot becomes "1", so "A1.b" turns into "11.1".
        value = Regex.Replace(value, "[^0-9.]", "1");

        value = Regex.Replace(value, "\\.+", ".");
        value = Regex.Replace(value, "\\.0+([^\\.])", ".$1");

        // One trailing character is removed per pass until TryProcess accepts the UID built from
        // the string.
        while (!TryProcess(DicomUid.FromString(value)))
        {
            value = value.Substring(0, value.Length - 1);
        }
        return value;
    }

    internal static int GetMinutesSince2000()
    {
        // The span is measured in local time, and the cast drops any partial minute.
        return (int)DateTime.Now.Subtract(new DateTime(2000, 1, 1)).TotalMinutes;
    }

    /// <summary>
    /// bytesPerSample == 1 means one byte per channel, so channels 0 and 2 of each 3-byte pixel are swapped.
    /// Any other value means two bytes per channel, and the 2-byte words at offsets 0 and 4 of each
    /// 6-byte pixel are swapped. A trailing partial pixel within length bytes is left as it is.
    /// </summary>
    internal static void SwapChannelOrder(byte[] buffer, int bytesPerSample, int length)
    {
        if (bytesPerSample == 1)
        {
            for (int i = 0; i < length - 2; i += 3)
            {
                byte b = buffer[i + 2];
                buffer[i + 2] = buffer[i];
                buffer[i] = b;
            }
            return;
        }

        for (int j = 0; j < length - 5; j += 6)
        {
            byte b1 = buffer[j + 4];
            byte b2 = buffer[j + 5];
            buffer[j + 4] = buffer[j];
            buffer[j + 5] = buffer[j + 1];
            buffer[j] = b1;
            buffer[j + 1] = b2;
        }
    }

    public static PointF[] GetCornerPoints(this RectangleF rect)
    {
        // The corners are listed top-left, top-right, bottom-right, bottom-left. With y pointing
        // down, that goes clockwise.
        return new PointF[4]
        {
            rect.Location,
            new PointF(rect.Right, rect.Top),
            new PointF(rect.Right, rect.Bottom),
            new PointF(rect.Left, rect.Bottom)
        };
    }
    public static Point GetBottomRight(this Rectangle rect)
    {
        return new Point(rect.Right, rect.Bottom);
    }
    public static PointF GetBottomRightF(this RectangleF rect)
    {
        return new PointF(rect.Right, rect.Bottom);
    }
    /// <summary>
    /// For example, 300 gives 255 and -5 gives 0.
    /// </summary>
    public static byte ClampToByte(int value)
    {
        if (value < 0)
        {
            return 0;
        }

        if (value > 255)
        {
            return byte.MaxValue;
        }

        return (byte)value;
    }
    public static DicomUid MapWorklistUid(DicomUid uid)
    {
        // The test is a prefix match, so a UID that only begins with the worklist class UID is
        // also replaced by that class UID. Any other UID is returned as the same instance.
        if (DicomUid.ToUidString(uid).StartsWith((string)WelroVo.UIDs.MetaSOPClasses.GeneralPurposeWorklist))
        {
            return DicomUid.FromString(WelroVo.UIDs.MetaSOPClasses.GeneralPurposeWorklist.Value);
        }

        return uid;
    }
    /// <summary>
    /// The cast truncates toward zero, so (2.9, -1.7) gives (2, -1). RoundPoint behaves
    /// differently.
    /// </summary>
    public static Point TruncatePoint(PointF point)
    {
        return new Point((int)point.X, (int)point.Y);
    }
    public static Size TruncateSize(SizeF size)
    {
        return new Size((int)size.Width, (int)size.Height);
    }
    public static Rectangle TruncateRectangle(RectangleF rect)
    {
        return new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
    }
    /// <summary>
    /// Elements 0 to 3 hold the linear part of the transform and elements 4 and 5 hold the
    /// translation. Sign only affects the translation.
    /// </summary>
    public static Matrix QuantizeMatrix(Matrix matrix, float sign, int steps)
    {
        float[] elements = CreateSingleArray(6);
        for (int i = 0; i < 4; i++)
        {
            // The linear part is rounded to the nearest 1/steps step. With steps = 4, 0.3 * 4 = 1.2
            // rounds to 1, which gives 0.25.
            elements[i] = RoundToDigits(matrix.Elements[i] * steps, 0) / steps;
        }
        for (int j = 4; j < 6; j++)
        {
            // Translations are floored rather than rounded. Because sign is applied both inside and
            // outside the floor, a sign of -1 gives the ceiling instead: 2.3 becomes 3 when steps =
            // 1.
            elements[j] = sign * (float)Math.Floor(sign * matrix.Elements[j] * steps) / steps;
        }
        return new Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
    }

    public static float RoundToDigits(float value, int digits)
    {
        // Math.Round without a MidpointRounding argument rounds halves to even, so 2.5 gives 2 and
        // 3.5 gives 4. In QuantizeMatrix with steps = 2, a scale of 0.25 becomes 0.5 before
        // rounding and so ends up as 0.
        return (float)Math.Round(value, digits);
    }

    public static Point RoundPoint(PointF point)
    {
        // Adding 0.5 before truncating rounds halves up, so 2.5 gives 3 and 2.4 gives 2.
        return new Point((int)(point.X + 0.5f), (int)(point.Y + 0.5f));
    }
    public static Point GetTopLeft(Rectangle rect)
    {
        return new Point(rect.X, rect.Y);
    }
    public static PointF GetTopLeftF(RectangleF rect)
    {
        return new PointF(rect.X, rect.Y);
    }
    /// <summary>
    /// The result is false only when R, G and B are all equal, and alpha is ignored. For example,
    /// (10, 10, 11) counts as non-gray.
    /// </summary>
    public static bool IsNonGray(Color color)
    {
        if (color.R == color.G)
        {
            return color.B != color.G;
        }
        return true;
    }
    public static SizeF ToSizeF(Size size)
    {
        return new SizeF(size.Width, size.Height);
    }

    internal static void ValidateInstance(string instanceUid)
    {
        // A throwaway data set carries only the instance UID, so ValidateAll with every option
        // enabled reports problems with that UID.
        List<ValidationException> list = new DicomDataSet
        {
            InstanceUID = instanceUid,
            ValidationOptions = ValidationOptions.All
        }.ValidateAll();
        if (list.Any())
        {
            // Only the first exception is thrown and the rest are dropped. An empty list returns
            // normally.
            throw list.FirstOrDefault();
        }
    }
}
