/*
 * Classifies DICOM transfer syntax and SOP class UIDs, maps transfer syntaxes to MIME types and
 * fragment size limits, and reads unquoted parameters from HTTP media type headers. Geometry
 * helpers sit alongside these: a rotation angle taken from a point transform, degree
 * normalisation, and a circumcircle found by intersecting perpendicular bisectors. The methods
 * keep no shared state, and each can be called on its own.
 */
using WelroVo;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;

internal static partial class DicomMediaUtilities
{
	internal static bool IsMpeg4TransferSyntax(string transferSyntax)
	{
		if (transferSyntax != WelroVo.UIDs.TransferSyntaxes.MPEG4 && transferSyntax != WelroVo.UIDs.TransferSyntaxes.MPEG4_BD)
		{
			return false;
		}
		return true;
	}

	internal static bool IsVideoTransferSyntax(string transferSyntax)
	{
		if (!DicomMediaUtilities.IsMpeg2TransferSyntax(transferSyntax) && !DicomMediaUtilities.IsMpeg4TransferSyntax(transferSyntax))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// The set checked here is Baseline, Extended and JPEG 2000 lossy only, so the lossless JPEG
	/// syntaxes return false.
	/// </summary>
	internal static bool IsJpegTransferSyntax(string transferSyntax)
	{
		if (transferSyntax != WelroVo.UIDs.TransferSyntaxes.JPEGBaseline && transferSyntax != WelroVo.UIDs.TransferSyntaxes.JPEG2000Lossy && transferSyntax != WelroVo.UIDs.TransferSyntaxes.JPEGExtended)
		{
			return false;
		}
		return true;
	}

	internal static long RoundUpToEven(long value)
	{
		// Adding one and then clearing the lowest bit rounds odd values up and leaves even values
		// unchanged: 7 becomes 8 & -2 = 8, and 8 becomes 9 & -2 = 8.
		return value + 1L & -2L;
	}

	internal static uint RoundUpToEvenUnsigned(uint value)
	{
		// The mask is every bit except the lowest, which is the same rounding as the signed
		// version.
		return value + 1u & 4294967294u;
	}

	internal static uint RoundUpToEvenFromInt(int value)
	{
		// The cast keeps the int's bits, so a negative input such as -1 is rounded as 4294967295.
		return DicomMediaUtilities.RoundUpToEvenUnsigned((uint)value);
	}

	internal static string TrimQuotes(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return value;
		}
		// Only the first character is tested, and the last character is dropped whatever it is. A
		// single quote of length one is returned unchanged.
		if (value[0] == '"' && value.Length >= 2)
		{
			value = value.Substring(1, value.Length - 2);
		}
		return value;
	}

	internal static string GetMediaTypeParameter(MediaTypeHeaderValue mediaType, string name)
	{
		// Names are matched ignoring case, and the first match wins. A missing parameter gives
		// null, which TrimQuotes passes through.
		NameValueHeaderValue nameValueHeaderValue = mediaType.Parameters.FirstOrDefault<NameValueHeaderValue>((NameValueHeaderValue p) => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		string value;
		if (nameValueHeaderValue == null)
		{
			value = null;
		}
		else
		{
			value = nameValueHeaderValue.Value;
		}
		return DicomMediaUtilities.TrimQuotes(value);
	}

	internal static float NormalizeDegrees(float degrees)
	{
		// In C#, % keeps the sign of the dividend, so -90 % 360 is -90, and adding 360 gives 270.
		// The second modulo folds positive inputs back: 450 gives 90 + 360, then 90.
		return (degrees % 360f + 360f) % 360f;
	}

	internal static uint GetFragmentSizeLimit(string transferSyntax)
	{
		if (transferSyntax == WelroVo.UIDs.TransferSyntaxes.JPEGBaseline)
		{
			return 255u;
		}
		if (transferSyntax == WelroVo.UIDs.TransferSyntaxes.JPEGExtended)
		{
			return 4095u;
		}
		// Any other syntax, including null, gets no practical limit.
		return uint.MaxValue;
	}

	internal static Bitmap CreateBitmapFromStream(Stream stream)
	{
		Bitmap result;
		try
		{
			// An ArgumentException from this constructor is rewrapped as a DicomException carrying
			// that exception.
			result = new Bitmap(stream);
		}
		catch (ArgumentException exception)
		{
			throw new DicomException(726, exception);
		}
		return result;
	}

	internal static float GetRotationAngle(Func<PointF, PointF> transform)
	{
		// Transforming the origin and the unit x point shows where the x axis goes. The atan2 of
		// that direction is the rotation; for example, (1,0) mapping to (0,1) gives pi/2, which is
		// 90 degrees.
		PointF origin = transform(new PointF(0f, 0f));
		PointF unitX = transform(new PointF(1f, 0f));
		return DicomMediaUtilities.ToDegrees(Math.Atan2(unitX.Y - origin.Y, unitX.X - origin.X));
	}

	internal static bool IsPetSopClass(string sopClassUid)
	{
		if (sopClassUid != (string)WelroVo.UIDs.SOPClasses.EnhancedPETImage && sopClassUid != (string)WelroVo.UIDs.SOPClasses.PositronEmissionTomography)
		{
			return false;
		}
		return true;
	}

	internal static string GetMimeType(string transferSyntax)
	{
		string result;
		switch (transferSyntax)
		{
		case WelroVo.UIDs.TransferSyntaxes.JPEGBaseline:
		case WelroVo.UIDs.TransferSyntaxes.JPEGExtended:
		case WelroVo.UIDs.TransferSyntaxes.JPEGLossless:
		case WelroVo.UIDs.TransferSyntaxes.JPEGLosslessFirstOrder:
			result = "image/jpeg";
			break;
		case WelroVo.UIDs.TransferSyntaxes.JPEGLSLossless:
		case WelroVo.UIDs.TransferSyntaxes.JPEGLSLossy:
			result = "image/x-jls";
			break;
		case WelroVo.UIDs.TransferSyntaxes.JPEG2000Lossless:
		case WelroVo.UIDs.TransferSyntaxes.JPEG2000Lossy:
			result = "image/jp2";
			break;
		case "1.2.840.10008.1.2.4.92":
		case "1.2.840.10008.1.2.4.93":
			result = "image/jpx";
			break;
		case WelroVo.UIDs.TransferSyntaxes.MPEG2:
		case WelroVo.UIDs.TransferSyntaxes.MPEG2_HL:
			result = "video/mpeg2";
			break;
		case WelroVo.UIDs.TransferSyntaxes.MPEG4:
		case WelroVo.UIDs.TransferSyntaxes.MPEG4_BD:
		case "1.2.840.10008.1.2.4.104":
		case "1.2.840.10008.1.2.4.105":
		case "1.2.840.10008.1.2.4.106":
			result = "video/mp4";
			break;
		case WelroVo.UIDs.TransferSyntaxes.RLELossless:
			result = "image/x-dicom-rle";
			break;
		default:
			// Unrecognised or null syntaxes fall back to a generic binary type.
			result = "application/octet-stream";
			break;
		}
		return result;
	}

	internal static void GetCircumcircle(PointF point1, PointF point2, PointF point3, out PointF center, out float radius)
	{
		float mid1X = (point2.X + point1.X) / 2f;
		float mid1Y = (point2.Y + point1.Y) / 2f;
		float dx1 = point2.X - point1.X;
		// Taken as a vector, (negDy1, dx1) is the segment direction (dx, dy) rotated by 90
		// degrees. Added to the midpoint, it gives the bisector's second point.
		float negDy1 = -(point2.Y - point1.Y);
		float mid2X = (point3.X + point2.X) / 2f;
		float mid2Y = (point3.Y + point2.Y) / 2f;
		float dx2 = point3.X - point2.X;
		float negDy2 = -(point3.Y - point2.Y);
		bool intersects;
		bool segmentsIntersect;
		PointF intersection;
		PointF closest1;
		PointF closest2;
		// The two lines are the perpendicular bisectors of point1-point2 and point2-point3. Each runs through
		// a midpoint along the segment direction rotated by 90 degrees, and they meet at the
		// circumcentre.
		DicomMediaUtilities.IntersectLines(new PointF(mid1X, mid1Y), new PointF(mid1X + negDy1, mid1Y + dx1), new PointF(mid2X, mid2Y), new PointF(mid2X + negDy2, mid2Y + dx2), out intersects, out segmentsIntersect, out intersection, out closest1, out closest2);
		// When the bisectors don't intersect, the centre and radius are both zero, so callers can
		// treat a zero radius as this case.
		if (!intersects)
		{
			center = new PointF(0f, 0f);
			radius = 0f;
		}
		else
		{
			center = intersection;
			float dx = center.X - point1.X;
			float dy = center.Y - point1.Y;
			// The radius is the distance to point1. Any of the three points would give the same
			// value, since the circumcentre is equidistant from all three.
			radius = (float)Math.Sqrt(dx * dx + dy * dy);
		}
	}
}
