/*
 * Static helpers shared across the library for GDI+ geometry, binary stream reads, loading a
 * platform-specific assembly from disk, and small numeric conversions. The stream readers lock on
 * the stream itself, so a seek and the read after it stay together while other callers that lock
 * the same stream wait. The array readers reuse pooled buffers through RentByteArray and
 * ReturnArray and build results with CreateByteArray, CreateUInt16Array and CreateUInt32Array.
 * GetAlignedPoint turns a ContentAlignment into fractional offsets through GetAlignmentFactors.
 */
using WelroVo.Enums;

internal static partial class DicomMediaUtilities
{
	private const float epsilon = 0.001f;

	public const int MillisecondsPerSecond = 1000;

	public const int DefaultStep = 1;

	private static readonly object gdiLock = new object();

	internal static readonly object CacheLock = new object();

	private static readonly System.Security.Cryptography.SHA256CryptoServiceProvider hashProvider = new System.Security.Cryptography.SHA256CryptoServiceProvider();

	private static int instanceCount = 0;

	internal static readonly object PoolLock = new object();

	internal static readonly object RandomLock = new object();

	/// <summary>
	/// Returns the one shared lock only when DicomGlobal.LockGdiOperations is set. Otherwise each
	/// call gets a fresh object, so locking on the result does not serialize GDI calls.
	/// </summary>
	internal static object GetGdiLockObject()
	{
		if (WelroVo.DicomGlobal.LockGdiOperations)
		{
			return gdiLock;
		}
		return new object();
	}

	public static System.Text.Encoding GetAsciiEncoding()
	{
		return System.Text.Encoding.ASCII;
	}

	/// <summary>
	/// For Miter and MiterClipped joins, a corner can stick out up to MiterLimit times half the pen
	/// width. For example, width 4 and limit 10 give 20. Other joins give the plain pen width.
	/// </summary>
	internal static float GetMiterLimitWidth(this System.Drawing.Pen pen)
	{
		if (pen.LineJoin == System.Drawing.Drawing2D.LineJoin.Miter || pen.LineJoin == System.Drawing.Drawing2D.LineJoin.MiterClipped)
		{
			return pen.MiterLimit * DrawingExtensions.GetPenWidth(pen) / 2f;
		}
		return DrawingExtensions.GetPenWidth(pen);
	}

	/// <summary>
	/// Scales the rectangle's size by the alignment fractions and adds it to its origin. For
	/// example, rectangle (10, 20, 100, 50) with BottomCenter gives (10+50, 20+50) = (60, 70).
	/// </summary>
	internal static System.Drawing.PointF GetAlignedPoint(this System.Drawing.RectangleF rectangle, System.Drawing.ContentAlignment alignment)
	{
		System.Drawing.SizeF sizeF = GetAlignmentFactors(alignment);
		return new System.Drawing.PointF(rectangle.X + rectangle.Width * sizeF.Width, rectangle.Y + rectangle.Height * sizeF.Height);
	}

	/// <summary>
	/// Matrix.Elements is ordered m11, m12, m21, m22, dx, dy. The check uses exact equality with no
	/// tolerance.
	/// </summary>
	internal static bool IsIdentity(this System.Drawing.Drawing2D.Matrix matrix)
	{
		float[] elements = matrix.Elements;
		return elements[0] == 1f
			&& elements[1] == 0f
			&& elements[2] == 0f
			&& elements[3] == 1f
			&& elements[4] == 0f
			&& elements[5] == 0f;
	}

	internal static System.Reflection.Assembly ResolveAssembly(string registryKey, string assemblyName, string platformTag, bool throwIfMissing)
	{
		string directory = WelroVo.DicomGlobal.GetRegString(registryKey, WelroVo.DicomGlobal.AssemblyDirectory);
		string name = assemblyName;
		string[] decorations;
		// The decoration list depends on process bitness, so a 64-bit process only probes 64-bit
		// style names.
		if (System.IntPtr.Size == 8)
		{
			decorations = new string[8] { "", "x64", "_x64", ".x64", platformTag, platformTag + "64", platformTag + ".64", platformTag + "_x64" };
		}
		else
		{
			decorations = new string[8] { "", "x86", "_x86", ".x86", platformTag, platformTag + "32", platformTag + ".32", platformTag + "_x86" };
		}
		// Decorations are tried in order, and for each one the prefixed name is checked before the
		// suffixed one, so the first existing file wins. The empty decoration comes first, so an
		// undecorated name.dll is preferred.
		foreach (string decoration in decorations)
		{
			string prefixedPath = System.IO.Path.Combine(directory, decoration + name + ".dll");
			string suffixedPath = System.IO.Path.Combine(directory, name + decoration + ".dll");
			if (System.IO.File.Exists(prefixedPath))
			{
				global::DicomLogger.LogMessage((ILogTarget)null, LogLevel.DEBUG, "Loading assembly - " + prefixedPath);
				return System.Reflection.Assembly.LoadFrom(prefixedPath);
			}
			if (System.IO.File.Exists(suffixedPath))
			{
				global::DicomLogger.LogMessage((ILogTarget)null, LogLevel.DEBUG, "Loading assembly - " + suffixedPath);
				return System.Reflection.Assembly.LoadFrom(suffixedPath);
			}
		}
		if (throwIfMissing)
		{
			throw new WelroVo.DicomException(999, "Missing assembly - " + name);
		}
		return null;
	}

	/// <summary>
	/// Seeks and reads under a lock on the stream. A short read throws DicomException 504 instead
	/// of returning partial data.
	/// </summary>
	internal static byte[] ReadBytes(this System.IO.Stream stream, long position, uint count)
	{
		byte[] buffer = CreateByteArray(count);
		lock (stream)
		{
			stream.Position = position;
			if (stream.Read(buffer, 0, (int)count) != count)
			{
				throw new WelroVo.DicomException(504);
			}
		}
		return buffer;
	}

	/// <summary>
	/// Reads count*2 bytes through a rented buffer in chunks of at most 65536 bytes and
	/// block-copies each chunk into the result. For example, count 40000 gives 80000 bytes, read as
	/// 65536 and then 14464.
	/// </summary>
	internal static ushort[] ReadUInt16Array(this System.IO.Stream stream, long position, uint count)
	{
		ushort[] result = CreateUInt16Array(count);
		int offset = 0;
		lock (stream)
		{
			stream.Position = position;
			byte[] buffer = RentByteArray(System.Math.Max(65536u, count * 2u));
			uint remaining = count * 2u;
			while (remaining != 0)
			{
				int chunk = System.Math.Min((int)remaining, 65536);
				if (stream.Read(buffer, 0, chunk) != chunk)
				{
					throw new WelroVo.DicomException(504);
				}
				System.Buffer.BlockCopy(buffer, 0, result, offset, chunk);
				offset += chunk;
				remaining -= (uint)chunk;
			}
			ReturnArray(buffer);
		}
		return result;
	}

	/// <summary>
	/// Returns true only when the values differ by more than 0.001. For example, 1.0 and 1.0005
	/// give false.
	/// </summary>
	internal static bool NotApproximatelyEqual(float first, float second)
	{
		return System.Math.Abs(first - second) > 0.001f;
	}

	/// <summary>
	/// Works like ReadUInt16Array but reads count*4 bytes. Each chunk is still capped at 65536
	/// bytes, which the rented buffer always holds.
	/// </summary>
	internal static uint[] ReadUInt32Array(this System.IO.Stream stream, long position, uint count)
	{
		uint[] result = CreateUInt32Array(count);
		int offset = 0;
		lock (stream)
		{
			stream.Position = position;
			byte[] buffer = RentByteArray(System.Math.Max(65536u, count * 2u));
			uint remaining = count * 4u;
			while (remaining != 0)
			{
				int chunk = System.Math.Min((int)remaining, 65536);
				if (stream.Read(buffer, 0, chunk) != chunk)
				{
					throw new WelroVo.DicomException(504);
				}
				System.Buffer.BlockCopy(buffer, 0, result, offset, chunk);
				offset += chunk;
				remaining -= (uint)chunk;
			}
			ReturnArray(buffer);
		}
		return result;
	}

	/// <summary>
	/// A FileStream that can neither read nor write, as a disposed one reports, is reopened
	/// read-only by name if the file still exists. Any other stream is returned unchanged.
	/// </summary>
	internal static System.IO.Stream OpenReadOnlyStream(System.IO.Stream stream)
	{
		System.IO.FileStream fileStream = stream as System.IO.FileStream;
		if (fileStream != null
			&& !fileStream.CanRead
			&& !fileStream.CanWrite
			&& !string.IsNullOrEmpty(fileStream.Name)
			&& System.IO.File.Exists(fileStream.Name))
		{
			return new System.IO.FileStream(fileStream.Name, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
		}
		return stream;
	}

	/// <summary>
	/// Only IPv4 and IPv6 have a wildcard address here. Any other family throws DicomException 553.
	/// </summary>
	internal static System.Net.IPAddress GetAnyAddress(System.Net.Sockets.AddressFamily addressFamily)
	{
		if (addressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
		{
			return System.Net.IPAddress.Any;
		}
		if (addressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
		{
			return System.Net.IPAddress.IPv6Any;
		}
		throw new WelroVo.DicomException(553);
	}

	/// <summary>
	/// Counts how many halvings the scale stands for. Scales of 1 or more give 0. Scale 0.3 gives
	/// 1/0.3 = 3.33, truncated to 3, so 1, and scale 0.25 gives 4, so 2.
	/// </summary>
	public static int ComputeShiftCount(float scale)
	{
		if (scale >= 1f)
		{
			return 0;
		}
		return Log2Floor((int)(1f / scale));
	}

	/// <summary>
	/// Counts right shifts until the value is 1 or less, giving floor(log2). For example, 8 gives 3
	/// and 10 gives 3. Zero and negative values give 0.
	/// </summary>
	public static int Log2Floor(int value)
	{
		byte count = 0;
		while (value > 1)
		{
			count = (byte)(count + 1);
			value >>= 1;
		}
		return count;
	}

	public static int Log2Floor(long value)
	{
		byte count = 0;
		while (value > 1)
		{
			count = (byte)(count + 1);
			value >>= 1;
		}
		return count;
	}

	public static int Log2Floor(uint value)
	{
		byte count = 0;
		while (value > 1)
		{
			count = (byte)(count + 1);
			value >>= 1;
		}
		return count;
	}

	internal static float GetDiagonalLength(this System.Drawing.SizeF size)
	{
		return (float)System.Math.Sqrt(size.Width * size.Width + size.Height * size.Height);
	}

	/// <summary>
	/// ContentAlignment flags sit in columns: 0x222 is the center column and 0x444 the right, 0x70
	/// is the middle row and 0x700 the bottom. For example, MiddleRight (0x40) gives (1, 0.5).
	/// </summary>
	internal static System.Drawing.SizeF GetAlignmentFactors(System.Drawing.ContentAlignment alignment)
	{
		float width = 0f;
		if (((int)alignment & 0x222) != 0)
		{
			width = 0.5f;
		}
		if (((int)alignment & 0x444) != 0)
		{
			width = 1f;
		}
		float height = 0f;
		if (((int)alignment & 0x70) != 0)
		{
			height = 0.5f;
		}
		if (((int)alignment & 0x700) != 0)
		{
			height = 1f;
		}
		return new System.Drawing.SizeF(width, height);
	}

	/// <summary>
	/// Each clone keeps its rotation and scale, but its translation is cleared and then set to the
	/// offset. Both translations are appended, so they act only on dx and dy.
	/// </summary>
	internal static System.Drawing.Drawing2D.Matrix[] CloneWithOffset(System.Drawing.Drawing2D.Matrix[] matrices, System.Drawing.PointF offset)
	{
		System.Drawing.Drawing2D.Matrix[] result = new System.Drawing.Drawing2D.Matrix[matrices.Length];
		for (int i = 0; i < matrices.Length; i++)
		{
			result[i] = matrices[i].Clone();
			result[i].Translate(0f - result[i].OffsetX, 0f - result[i].OffsetY, System.Drawing.Drawing2D.MatrixOrder.Append);
			result[i].Translate(offset.X, offset.Y, System.Drawing.Drawing2D.MatrixOrder.Append);
		}
		return result;
	}
}
