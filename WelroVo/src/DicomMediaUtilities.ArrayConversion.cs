/*
 * Small helpers for a DICOM media layer: math and rectangle utilities, tests on int codes by bit
 * pattern, conversions between primitive arrays and PixelBuffer wrappers, and checks on transfer
 * syntax UID strings. Conversions come in two styles: element-wise casts keep the element count
 * and cut each value to the target type, while Buffer.BlockCopy copies raw bytes in machine byte
 * order, so the count scales by the ratio of element sizes. Arrays are allocated through the
 * class's Create*Array helpers.
 */
using System;
using WelroVo;
using System.Drawing;
using System.Threading;
using WelroVo.Enums;
using WelroVo.UIDs;

internal static partial class DicomMediaUtilities
{
	internal static void SetThreadName(Thread thread, string name)
	{
		thread.Name = name;
	}

	/// <summary>
	/// An empty rectangle acts as identity, so the union is not stretched to reach an empty
	/// rectangle's location, such as an empty one at the origin joined with one at (10,10).
	/// </summary>
	public static RectangleF UnionRectangle(this RectangleF first, RectangleF second)
	{
		if (first.IsEmpty)
		{
			return second;
		}
		if (second.IsEmpty)
		{
			return first;
		}
		return RectangleF.Union(first, second);
	}

	public static float ToDegrees(double radians)
	{
		// The angle is negated while converted, so pi/2 radians becomes -90 before
		// NormalizeDegrees adjusts it.
		return NormalizeDegrees((float)(0.0 - radians * 180.0 / 3.1415926535897931));
	}

	public static double Cube(double value)
	{
		return value * value * value;
	}

	public static bool IsMaskedKind(int value)
	{
		// Besides these three values, any value whose bits 12 to 15 equal 0xB counts, for example
		// 0xB123; 0xC000 does not.
		if (value == 262 || value == 278 || value == 263)
		{
			return true;
		}
		return (value & 0xF000) == 0xB000;
	}

	public static bool IsUnmasked(int value)
	{
		// Zero, any value whose bits 8 to 15 are all set, such as 0xFF12, and every IsMaskedKind
		// value are not unmasked.
		if (value == 0)
		{
			return false;
		}
		if ((value & 0xFF00) == 0xFF00)
		{
			return false;
		}
		return !IsMaskedKind(value);
	}

	public static void Swap<T>(ref T first, ref T second)
	{
		T temp = first;
		first = second;
		second = temp;
	}

	public static uint MakeUInt(ushort high, ushort low)
	{
		// The high half fills bits 16 to 31, so high 0x0002 and low 0x0010 give 0x00020010; each
		// half fits in 16 bits, so the sum cannot carry.
		return ((uint)high << 16) + low;
	}

	public static uint KeywordToUInt(Keyword keyword)
	{
		return (uint)keyword;
	}

	public static int[] BytesToInts(byte[] source)
	{
		int[] result = CreateInt32Array(source.Length);
		for (int i = 0; i < source.Length; i++)
		{
			result[i] = source[i];
		}
		return result;
	}

	public static byte[] IntsToBytes(int[] source)
	{
		byte[] result = CreateByteArray(source.Length);
		for (int i = 0; i < source.Length; i++)
		{
			// Keeps only the low 8 bits unless overflow checking is on, so 300 becomes 44 and -1
			// becomes 255.
			result[i] = (byte)source[i];
		}
		return result;
	}

	public static ushort[] IntsToUShorts(int[] source)
	{
		ushort[] result = CreateUInt16Array(source.Length);
		for (int i = 0; i < source.Length; i++)
		{
			result[i] = (ushort)source[i];
		}
		return result;
	}

	public static byte[] UShortsToBytes(ushort[] source)
	{
		byte[] result = CreateByteArray(source.Length);
		for (int i = 0; i < source.Length; i++)
		{
			// Each ushort is cut to its low byte, so 0x1234 becomes 0x34; compare
			// CopyUShortsToBytes, which keeps both bytes.
			result[i] = (byte)source[i];
		}
		return result;
	}

	public static byte[] CopyUShortsToBytes(ushort[] source)
	{
		byte[] result = CreateByteArray(source.Length * 2);
		// Each ushort becomes two bytes in machine order, so the result is twice as long.
		Buffer.BlockCopy(source, 0, result, 0, source.Length * 2);
		return result;
	}

	public static uint[] UShortsToUInts(ushort[] source)
	{
		// Expects an even count: with 3 ushorts, the 6 bytes copied exceed the 4-byte result and
		// Buffer.BlockCopy throws.
		uint[] result = CreateUInt32Array(source.Length / 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length * 2);
		return result;
	}

	public static byte[] CopyIntsToBytes(int[] source)
	{
		byte[] result = CreateByteArray(source.Length * 4);
		Buffer.BlockCopy(source, 0, result, 0, source.Length * 4);
		return result;
	}

	public static ushort[] IntsToUShortsBlock(int[] source)
	{
		ushort[] result = CreateUInt16Array(source.Length * 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length * 4);
		return result;
	}

	public static ushort[] BytesToUShorts(byte[] source)
	{
		// The byte length must be even; 5 bytes give a 2-element result that cannot take 5 bytes,
		// so the copy throws.
		ushort[] result = CreateUInt16Array(source.Length / 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length);
		return result;
	}

	public static uint[] BytesToUInts(byte[] source)
	{
		// The byte length must be a multiple of 4 for the copy to fit the rounded-down result.
		uint[] result = CreateUInt32Array(source.Length / 4);
		Buffer.BlockCopy(source, 0, result, 0, source.Length);
		return result;
	}

	public static short[] BytesToShorts(byte[] source)
	{
		short[] result = CreateInt16Array(source.Length / 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length);
		return result;
	}

	public static PixelBuffer<ushort> BytesToUShortBuffer(byte[] source)
	{
		PixelBuffer<ushort> result = new PixelBuffer<ushort>(source.Length / 2);
		ushort[] c = result.Data;
		// The bytes are written into the array the new buffer exposes as Data, which must hold all
		// of them.
		Buffer.BlockCopy(source, 0, c, 0, source.Length);
		return result;
	}

	public static PixelBuffer<uint> BytesToUIntBuffer(byte[] source)
	{
		PixelBuffer<uint> result = new PixelBuffer<uint>(source.Length / 4);
		uint[] c = result.Data;
		Buffer.BlockCopy(source, 0, c, 0, source.Length);
		return result;
	}

	public static PixelBuffer<uint> UShortsToUIntBuffer(ushort[] source)
	{
		PixelBuffer<uint> result = new PixelBuffer<uint>(source.Length / 2);
		uint[] c = result.Data;
		Buffer.BlockCopy(source, 0, c, 0, source.Length * 2);
		return result;
	}

	public static PixelBuffer<byte> UShortsToByteBuffer(ushort[] source)
	{
		PixelBuffer<byte> result = new PixelBuffer<byte>(source.Length * 2);
		byte[] c = result.Data;
		Buffer.BlockCopy(source, 0, c, 0, source.Length * 2);
		return result;
	}

	public static PixelBuffer<byte> UIntsToByteBuffer(uint[] source)
	{
		PixelBuffer<byte> result = new PixelBuffer<byte>(source.Length * 4);
		byte[] c = result.Data;
		Buffer.BlockCopy(source, 0, c, 0, source.Length * 4);
		return result;
	}

	public static PixelBuffer<ushort> UIntsToUShortBuffer(uint[] source)
	{
		PixelBuffer<ushort> result = new PixelBuffer<ushort>(source.Length * 2);
		ushort[] c = result.Data;
		Buffer.BlockCopy(source, 0, c, 0, source.Length * 4);
		return result;
	}

	public static bool IsEncapsulated(string syntax)
	{
		// The three uncompressed syntaxes are excluded; any other non-empty UID, deflated ones
		// included, counts as encapsulated, while null or empty gives false.
		if (syntax == TransferSyntaxes.ImplicitVRLittleEndian)
		{
			return false;
		}
		if (syntax == TransferSyntaxes.ExplicitVRLittleEndian)
		{
			return false;
		}
		if (syntax == TransferSyntaxes.ExplicitVRBigEndian)
		{
			return false;
		}
		return !string.IsNullOrEmpty(syntax);
	}

	public static bool IsDeflatedSyntax(string syntax)
	{
		if (syntax != TransferSyntaxes.DeflatedExplicitVRLittleEndian)
		{
			return syntax == TransferSyntaxes.JPIPReferencedDeflate;
		}
		return true;
	}

	public static string ToInflatedSyntax(string syntax)
	{
		if (syntax == TransferSyntaxes.DeflatedExplicitVRLittleEndian)
		{
			return TransferSyntaxes.ExplicitVRLittleEndian;
		}
		if (syntax == TransferSyntaxes.JPIPReferencedDeflate)
		{
			return TransferSyntaxes.JPIPReferenced;
		}
		// Only the two deflated syntaxes map, so callers should test IsDeflatedSyntax first.
		throw new ArgumentException("not a deflated TS");
	}

	public static bool IsJpipSyntax(string syntax)
	{
		bool result = syntax == TransferSyntaxes.JPIPReferenced || syntax == TransferSyntaxes.JPIPReferencedDeflate;
		if (result)
		{
			// A match also triggers the JPIP handler, so this is not a pure test.
			WelroVo.InternalCodecs.JPEG2000.JpipHandler.Trigger();
		}
		return result;
	}

	public static bool IsExplicitSyntax(string syntax)
	{
		// Every string other than implicit VR little endian counts as explicit, null and empty
		// included.
		return syntax != TransferSyntaxes.ImplicitVRLittleEndian;
	}

	public static bool IsBigEndianSyntax(string syntax)
	{
		return syntax == TransferSyntaxes.ExplicitVRBigEndian;
	}
}
