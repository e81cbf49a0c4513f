using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using WelroVo;
using WelroVo.Enums;

/// <summary>
/// Static utility funtions
/// </summary>
internal static partial class DicomMediaUtilities
{
    /// <summary>
    /// Determines whether the specified UID passes validation.
    /// </summary>
    public static bool TryProcess(DicomUid uid)
    {
        // Any exception from validation counts as invalid rather than propagating.
        try
        {
            ValidateInstance(DicomUid.ToUidString(uid));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Determines whether the specified CVR value consists of two upper case letters
    /// </summary>
    /// <param name="vr"></param>
    /// <returns></returns>
    public static bool IsValidVRType(CVRType vr)
    {
        // Construct byte representation of VR value
        ushort word = (ushort)vr;
        // The VR code keeps its first character in the low byte and its second in the high byte.
        byte b1 = (byte)(word & 0xff);
        byte b2 = (byte)(word >> 8);

        // Both bytes must lie in 'A'..'Z'.
        if (b1 < 'A' || b2 < 'A') { return false; }
        return b1 <= 'Z' && b2 <= 'Z';
    }

    /// <summary>
    /// Removes trailing characters until the text is a valid UID.
    /// </summary>
    public static string TrimTrailingChar(string str)
    {
        // Drops one character at a time until the text validates; if nothing validates, the result
        // is the empty string.
        while (str != "")
        {
            if (!TryProcess(DicomUid.FromString(str)))
            {
                str = str.Substring(0, str.Length - 1);
            }
            else
            {
                return str;
            }
        }

        return str;
    }

    /// <summary>
    /// Copies the pixels of all frames of an image into a buffer.
    /// </summary>
    internal static void CopyImagePixels(Image image, byte[] buffer, int samplesPerPixel, int frameCount, int bytesPerSample, Size expectedSize)
    {
        int stride;
        PixelFormat format;
        bool swapChannels;
        if (samplesPerPixel == 1)
        {
            stride = image.Width * bytesPerSample;
            format = PixelFormat.Format8bppIndexed;
            swapChannels = false;
        }
        else
        {
            stride = image.Width * 3 * bytesPerSample;
            format = bytesPerSample == 1 ? PixelFormat.Format24bppRgb : PixelFormat.Format48bppRgb;
            swapChannels = true;
        }

        // LockBits needs a Bitmap; a non-Bitmap image is copied into one.
        Bitmap bitmap = image as Bitmap ?? new Bitmap(image);
        int offset = 0;
        FrameDimension dimension = new FrameDimension(image.FrameDimensionsList[0]);
        // Bytes per frame in the packed buffer, e.g. a 512x512 RGB image with 1 byte per sample
        // gives 512*3*512 = 786432.
        int frameSize = stride * image.Height;

        for (int frame = 0; frame < frameCount; frame++)
        {
            // Frame selection changes which frame LockBits reads, so each frame is checked against
            // the expected size before copying.
            image.SelectActiveFrame(dimension, frame);
            if (image.Width != expectedSize.Width || image.Height != expectedSize.Height)
            {
                throw new DicomException(704);
            }

            // LockBits converts to the requested format, so 8bpp yields one index byte per pixel
            // and 24/48bpp yields packed BGR samples, matching the stride computed above.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, format);
            IntPtr row = data.Scan0;
            for (int y = 0; y < image.Height; y++)
            {
                // Copies only the packed row width; data.Stride may include padding to a 4-byte
                // boundary, so the source pointer advances by data.Stride while the buffer
                // advances by stride.
                Marshal.Copy(row, buffer, offset, stride);
                row += data.Stride;
                offset += stride;
            }
            bitmap.UnlockBits(data);

            if (swapChannels)
            {
                // GDI+ stores colour pixels as BGR, so the channel order is swapped to get RGB.
                byte[] frameBuffer = new byte[frameSize];
                Buffer.BlockCopy(buffer, offset - frameSize, frameBuffer, 0, frameSize);
                SwapChannelOrder(frameBuffer, bytesPerSample, frameSize);
                Buffer.BlockCopy(frameBuffer, 0, buffer, offset - frameSize, frameSize);
            }
            else
            {
                Color[] entries = image.Palette.Entries;
                if (samplesPerPixel == 1 && image.Palette?.Entries?.Any() == true)
                {
                    // Walks back over only the frame just copied, replacing each palette index
                    // with the green component of its palette entry.
                    for (int i = offset - frameSize; i < offset; i++)
                    {
                        buffer[i] = entries[buffer[i]].G;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Converts degrees to radians.
    /// </summary>
    public static float ToRadians(double degrees)
    {
        return (float)(degrees * Math.PI / 180d);
    }

    /// <summary>
    /// Appends a point to the array and advances the index.
    /// </summary>
    internal static void AppendPoint(float[] points, ref int index, double x, double y)
    {
        points[index] = (float)x;
        points[index + 1] = (float)y;
        index += 2;
    }

    /// <summary>
    /// Sets a point in the array at the given index.
    /// </summary>
    internal static void SetPoint(float[] points, int index, double x, double y)
    {
        points[index++] = (float)x;
        points[index] = (float)y;
    }

    /// <summary>
    /// Determines the conversion of the specified value for the specified VR.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="vr">The Code VR Value</param>
    /// <returns>
    /// The converted value
    /// </returns>
    internal static string FormatValue(object value, CVRType vr)
    {
        // Null and empty input both yield an empty string, never null.
        if (value == null || (value is string && value as string == ""))
        { return ""; }

        try
        {
            DateTime dt;
            bool Date;
            switch (value)
            {
                case DateTime time:
                    dt = time;
                    Date = true;
                    break;
                default:
                    // Non-DateTime values are formatted as dates only when their text parses as a
                    // date under the current culture; otherwise the text is returned unchanged.
                    Date = DateTime.TryParse(value.ToString(), out dt);
                    break;
            }
            if (!Date)
            {
                return value.ToString();
            }
            return FormatDateTime(dt, vr) ?? value.ToString();
        }

        catch
        {
            // Any failure during formatting falls back to the value's own text.
            return value.ToString();
        }
    }

    /// <summary>
    /// Converts DateTime to a valid DICOM string
    /// </summary>
    /// <param name="at"></param>
    /// <param name="vr"></param>
    /// <returns></returns>
    internal static string FormatDateTime(DateTime at, CVRType vr)
    {
        switch (vr)
        {
            case CVRType.DA:
                return at.ToString("yyyyMMdd");
            case CVRType.TM:
                // TM keeps six fractional digits, e.g. 14:03:07.25 becomes "140307.250000".
                return at.ToString("HHmmss.ffffff");
            case CVRType.DT:
                return at.ToString("yyyyMMddHHmmss.ffffff");
            default:
                // VRs other than DA, TM and DT return null, for which FormatValue returns the
                // value's own text.
                return null;
        }
    }

    /// <summary>
    /// Gets the next identifier.  
    /// </summary>
    /// <returns>Thread-safe integer</returns>
    internal static ushort NextSequenceNumber()
    {
        // The cast wraps the counter, so after 65535 the sequence restarts from 0.
        return (ushort)Interlocked.Increment(ref instanceCount);
    }

    /// <summary>
    /// Parses the float value.
    /// </summary>
    internal static float ParseSingle(string text)
    {
        // Commas are treated as decimal points so "1,5" and "1.5" both parse as 1.5; the text
        // cannot contain thousands separators.
        return float.Parse(text.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// Parses the double value.
    /// </summary>
    internal static double ParseDouble(string text)
    {
        return double.Parse(text.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// Waits for all.  Purpose of this wrapper is to create a mock point in case we need to debug asynchronous events
    /// </summary>
    internal static void WaitAllHandles(EventWaitHandle[] handles)
    {
        // Waits on each handle in turn; the call returns only after every handle has been
        // signalled.
        foreach (var h in handles)
        {
            h.WaitOne();
        }
    }

    /// <summary>
    /// Sets the min threads.
    /// </summary>
    internal static void EnsureMinThreads(int count)
    {
        ThreadPool.GetMinThreads(out var minWorker, out var minIo);
        // Only raises the worker minimum, never lowers it, and leaves the I/O minimum as it is.
        if (count > minWorker)
        {
            ThreadPool.SetMinThreads(count, minIo);
        }
    }

    /// <summary>
    /// Copies to.  Purpose of this wrapper is to create a mock point in case we need to debug stream writes
    /// </summary>
    internal static void CopyStream(Stream input, Stream output)
    {
        input.CopyTo(output);
    }

    /// <summary>
    /// Maps pixel coordinates to fractions of the image size, e.g. Left 128 in a 512-wide image
    /// gives 0.25.
    /// </summary>
    internal static RectangleF NormalizeRect(Rectangle rect, Size image)
        => RectangleF.FromLTRB((float) rect.Left / image.Width, (float) rect.Top / image.Height, (float) rect.Right / image.Width, (float) rect.Bottom / image.Height);


    internal static string ToDisplayText(ILogTarget a) => (a == null) ? "-" : a.Label;

    internal static IPAddress[] ResolveHostAddresses(string hostNameOrAddress, AddressFamily family)
    {
        var list = new List<IPAddress>();
        // Only addresses of the requested family are kept; the result may be empty.
        foreach (var a in Dns.GetHostAddresses(hostNameOrAddress))
        {
            if (a.AddressFamily == family)
            {
                list.Add(a);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Copies the specified source.  Purpose of this wrapper is to create a mock point in case we need to debug array copies
    /// </summary>
    internal static void CopyBytes(Array source, int sourceIndex,  byte[] destination, int destinationIndex, uint count)
    {
        Array.Copy(source, sourceIndex, destination, destinationIndex, count);
    }

    internal static void CopyArray<T>(T[] source, long sourceIndex,  T[] destination, int destinationIndex, long count)
    {
        // The source index must fit in an int.
        Array.Copy(source, (int)sourceIndex, destination, destinationIndex, count);
    }

    /// <summary>
    /// The upper 16 bits of the keyword hold the group and the lower 16 bits hold the element.
    /// </summary>
    internal static ushort GetGroup(Keyword keyword) => (ushort) ((uint) keyword >> 16);

    internal static ushort GetElement(Keyword keyword) => (ushort) ((uint) keyword & ushort.MaxValue);

    /// <summary>
    /// Treats MPEG-2, MPEG-4, native (not encapsulated) syntaxes and "IMPORT" alike.
    /// </summary>
    internal static bool IsReservedName(string s) => IsMpeg2TransferSyntax(s) || IsMpeg4TransferSyntax(s) || !IsEncapsulated(s) || s == "IMPORT";

    internal static bool IsMpeg2TransferSyntax(string s) => s == WelroVo.UIDs.TransferSyntaxes.MPEG2 || s == WelroVo.UIDs.TransferSyntaxes.MPEG2_HL;
}
