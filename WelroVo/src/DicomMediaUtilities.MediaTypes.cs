using WelroVo;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;

internal static partial class DicomMediaUtilities
{
	internal static bool IsMpeg4TransferSyntax(string A_0)
	{
		if (A_0 != (string)WelroVo.UIDs.TransferSyntaxes.MPEG4 && A_0 != (string)WelroVo.UIDs.TransferSyntaxes.MPEG4_BD)
		{
			return false;
		}
		return true;
	}

	internal static bool IsVideoTransferSyntax(string A_0)
	{
		if (!DicomMediaUtilities.IsMpeg2TransferSyntax(A_0) && !DicomMediaUtilities.IsMpeg4TransferSyntax(A_0))
		{
			return false;
		}
		return true;
	}

	internal static bool IsJpegTransferSyntax(string A_0)
	{
		if (A_0 != (string)WelroVo.UIDs.TransferSyntaxes.JPEGBaseline && A_0 != (string)WelroVo.UIDs.TransferSyntaxes.JPEG2000Lossy && A_0 != (string)WelroVo.UIDs.TransferSyntaxes.JPEGExtended)
		{
			return false;
		}
		return true;
	}

	internal static long RoundUpToEven(long A_0)
	{
		// Adding one and clearing the low bit rounds odd values up and leaves even ones alone: 7
		// gives 8, 8 stays 8, and -3 gives -2. An odd long.MaxValue overflows here.
		return A_0 + 1L & (long)-2;
	}

	internal static uint RoundUpToEvenUnsigned(uint A_0)
	{
		// The same rounding for uint: 5 gives 6. uint.MaxValue overflows.
		return A_0 + 1u & 4294967294u;
	}

	internal static uint RoundUpToEvenFromInt(int A_0)
	{
		// A negative int is reinterpreted as a large uint before rounding, so -1 becomes
		// uint.MaxValue.
		return DicomMediaUtilities.RoundUpToEvenUnsigned((uint)A_0);
	}

	internal static string TrimQuotes(string A_0)
	{
		if (string.IsNullOrEmpty(A_0))
		{
			return A_0;
		}
		// When the first character is a quote, both the first and last characters are dropped. A
		// single quote character on its own is returned unchanged.
		if (A_0[0] == '"' && A_0.Length >= 2)
		{
			A_0 = A_0.Substring(1, A_0.Length - 2);
		}
		return A_0;
	}

	internal static string GetMediaTypeParameter(MediaTypeHeaderValue A_0, string A_1)
	{
		NameValueHeaderValue nameValueHeaderValue = A_0.Parameters.FirstOrDefault<NameValueHeaderValue>((NameValueHeaderValue p) => string.Equals(p.Name, A_1, StringComparison.OrdinalIgnoreCase));
		string value;
		if (nameValueHeaderValue == null)
		{
			value = (string)null;
		}
		else
		{
			value = nameValueHeaderValue.Value;
		}
		return DicomMediaUtilities.TrimQuotes(value);
	}

	internal static float NormalizeDegrees(float A_0)
	{
		// C# % keeps the sign of the dividend, so 360 is added before the second modulo. This maps
		// any angle into [0, 360): -90 gives 270 and 450 gives 90.
		return (A_0 % 360f + 360f) % 360f;
	}

	internal static uint GetFragmentSizeLimit(string A_0)
	{
		if (A_0 == "1.2.840.10008.1.2.4.50")
		{
			return 255u;
		}
		if (A_0 == "1.2.840.10008.1.2.4.51")
		{
			return 4095u;
		}
		// Any other identifier gets no effective limit.
		return uint.MaxValue;
	}

	internal static Bitmap CreateBitmapFromStream(Stream A_0)
	{
		Bitmap result;
		try
		{
			result = new Bitmap(A_0);
		}
		catch (ArgumentException exception)
		{
			// Only ArgumentException is wrapped. Other exceptions pass through as they are.
			throw new DicomException(726, exception);
		}
		return result;
	}

	internal static float GetRotationAngle(Func<PointF, PointF> A_0)
	{
		PointF pointF = A_0(new PointF(0f, 0f));
		PointF pointF2 = A_0(new PointF(1f, 0f));
		// This is the direction that the mapping gives the unit x vector, measured from the mapped
		// origin. Atan2 returns a value in (-180, 180], so the result is not normalised.
		return DicomMediaUtilities.ToDegrees(Math.Atan2((double)(pointF2.Y - pointF.Y), (double)(pointF2.X - pointF.X)));
	}

	internal static bool IsPetSopClass(string A_0)
	{
		if (A_0 != (string)WelroVo.UIDs.SOPClasses.EnhancedPETImage && A_0 != (string)WelroVo.UIDs.SOPClasses.PositronEmissionTomography)
		{
			return false;
		}
		return true;
	}

	internal static string GetMimeType(string A_0)
	{
		string result;
		switch (A_0)
		{
		case "1.2.840.10008.1.2.4.50":
		case "1.2.840.10008.1.2.4.51":
		case "1.2.840.10008.1.2.4.57":
		case "1.2.840.10008.1.2.4.70":
			result = "image/jpeg";
			break;
		case "1.2.840.10008.1.2.4.80":
		case "1.2.840.10008.1.2.4.81":
			result = "image/x-jls";
			break;
		case "1.2.840.10008.1.2.4.90":
		case "1.2.840.10008.1.2.4.91":
			result = "image/jp2";
			break;
		case "1.2.840.10008.1.2.4.92":
		case "1.2.840.10008.1.2.4.93":
			result = "image/jpx";
			break;
		case "1.2.840.10008.1.2.4.100":
		case "1.2.840.10008.1.2.4.101":
			result = "video/mpeg2";
			break;
		case "1.2.840.10008.1.2.4.102":
		case "1.2.840.10008.1.2.4.103":
		case "1.2.840.10008.1.2.4.104":
		case "1.2.840.10008.1.2.4.105":
		case "1.2.840.10008.1.2.4.106":
			result = "video/mp4";
			break;
		case "1.2.840.10008.1.2.5":
			result = "image/x-dicom-rle";
			break;
		// Identifiers that are not listed fall back to a generic binary type.
		default:
			result = "application/octet-stream";
			break;
		}
		return result;
	}

	internal static void GetCircumcircle(PointF A_0, PointF A_1, PointF A_2, out PointF A_3, out float A_4)
	{
		float num = (A_1.X + A_0.X) / 2f;
		float num2 = (A_1.Y + A_0.Y) / 2f;
		float num3 = A_1.X - A_0.X;
		float num4 = -(A_1.Y - A_0.Y);
		float num5 = (A_2.X + A_1.X) / 2f;
		float num6 = (A_2.Y + A_1.Y) / 2f;
		float num7 = A_2.X - A_1.X;
		float num8 = -(A_2.Y - A_1.Y);
		bool flag;
		bool flag2;
		PointF pointF;
		PointF pointF2;
		PointF pointF3;
		// The two lines are the perpendicular bisectors of A_0-A_1 and A_1-A_2. Each runs through
		// a midpoint along the segment direction rotated by 90 degrees, and they meet at the
		// circumcentre.
		DicomMediaUtilities.IntersectLines(new PointF(num, num2), new PointF(num + num4, num2 + num3), new PointF(num5, num6), new PointF(num5 + num8, num6 + num7), out flag, out flag2, out pointF, out pointF2, out pointF3);
		// When the bisectors do not intersect, as with collinear points, the centre is the origin
		// and the radius is 0.
		if (!flag)
		{
			A_3 = new PointF(0f, 0f);
			A_4 = 0f;
		}
		else
		{
			A_3 = pointF;
			float num9 = A_3.X - A_0.X;
			float num10 = A_3.Y - A_0.Y;
			A_4 = (float)Math.Sqrt((double)(num9 * num9 + num10 * num10));
		}
	}
}
