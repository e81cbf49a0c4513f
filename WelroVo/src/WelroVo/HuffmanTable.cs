/*
 * Builds canonical Huffman decoding and encoding tables from per-length code counts and a symbol
 * list. It also derives code lengths from symbol frequencies. Create looks for an equal table in a
 * shared weak cache and builds lookup arrays only for a new one, so returned tables may be shared
 * between callers. The static constructor fills the per-bit-count constants and FastLookup once,
 * and BuildTables reads the constants when decoding the extra bits that follow a code. Decoding
 * arrays are indexed by the next 16 input bits, so one lookup gives the code length, the symbol
 * and, for non-lossless tables, the sign-extended value.
 */
using System;

namespace WelroVo
{
	internal class HuffmanTable : CacheableItem, IComparable<HuffmanTable>
	{
		/// <summary>
		/// The four tables below are indexed by a bit count s from 0 to 16. A value read in s bits
		/// that is below BaseLimits[s] gets CodeOffsets[s] added, and CodeMasks[s] keeps its low s
		/// bits.
		/// </summary>
		public static ushort[] BaseLimits;

		public static ushort[] CodeOffsets;

		public static ushort[] CodeMasks;

		public static ushort[] CodeMaxes;

		/// <summary>
		/// FastLookup[v] is the bit length of the magnitude of v read as 16-bit two's complement.
		/// For example, 5 and 65531 (-5) both give 3, entry 0 stays 0 and 32768 gives 16.
		/// </summary>
		public static byte[] FastLookup;

		private static readonly WeakItemCache<HuffmanTable> cache;

		public readonly bool IsLossless;

		public byte[] CodeCounts;

		public byte[] DecodedValues;

		public byte[] TotalBits;

		public byte[] CodeLengths;

		public byte[] LookupValues;

		internal ushort[] CodeByValue;

		internal byte[] LengthByValue;

		private ushort[] codes;

		public int MaxCodeSpan;

		public ushort[] LongCodeMap;

		public byte[] Symbols;

		static HuffmanTable()
		{
			HuffmanTable.BaseLimits = DicomMediaUtilities.CreateUInt16Array(17L);
			HuffmanTable.CodeOffsets = DicomMediaUtilities.CreateUInt16Array(17L);
			HuffmanTable.CodeMasks = DicomMediaUtilities.CreateUInt16Array(17L);
			HuffmanTable.CodeMaxes = DicomMediaUtilities.CreateUInt16Array(17L);
			HuffmanTable.cache = new WeakItemCache<HuffmanTable>(10);
			HuffmanTable.FastLookup = DicomMediaUtilities.CreateByteArray(65536L);
			int num = 1;
			int num2 = 2;
			byte num3 = 1;
			while (num3 < 16)
			{
				while (num < num2)
				{
					// Each value and its 16-bit negation are filled together, so each pass over
					// [2^(s-1), 2^s) covers both signs.
					HuffmanTable.FastLookup[65536 - num] = num3;
					HuffmanTable.FastLookup[num++] = num3;
				}
				num2 *= 2;
				num3++;
			}
			HuffmanTable.FastLookup[32768] = 16;
			for (byte i = 1; i < 16; i++)
			{
				HuffmanTable.BaseLimits[i] = (ushort)(1 << i - 1);
				// As a ushort this is 1 - 2^i, so adding it to a value below 2^(i-1) yields the
				// negative: for i = 3, bits 010 give 2 + (1 - 8) = -5.
				HuffmanTable.CodeOffsets[i] = (ushort)((-1 << i) + 1);
				HuffmanTable.CodeMaxes[i] = (ushort)((1 << i) - 1);
				HuffmanTable.CodeMasks[i] = (ushort)((1 << i) - 1);
			}
			// With a mask of 0, a 16-bit category reads as 0, and adding the offset always gives
			// 32768.
			HuffmanTable.BaseLimits[16] = 1;
			HuffmanTable.CodeOffsets[16] = 32768;
			HuffmanTable.CodeMaxes[16] = 65535;
			HuffmanTable.CodeMasks[16] = 0;
		}

		private HuffmanTable(byte[] counts, byte[] symbols, bool lossless)
		{
			this.Symbols = symbols;
			this.CodeCounts = counts;
			this.IsLossless = lossless;
		}

		public override int GetHashCode()
		{
			return 196608;
		}

		/// <summary>
		/// Serves only as an equality test: it returns 0 when the lossless flag, counts 1 to 16 and
		/// every symbol match, and 1 otherwise, so it gives no ordering.
		/// </summary>
		public int CompareTo(HuffmanTable other)
		{
			if (other.IsLossless != this.IsLossless)
			{
				return 1;
			}
			if (other.Symbols.Length != this.Symbols.Length)
			{
				return 1;
			}
			for (int num = 1; num < 17; num++)
			{
				if (other.CodeCounts[num] != this.CodeCounts[num])
				{
					return 1;
				}
			}
			for (int num1 = 0; num1 < other.Symbols.Length; num1++)
			{
				if (other.Symbols[num1] != this.Symbols[num1])
				{
					return 1;
				}
			}
			return 0;
		}

		/// <summary>
		/// The candidate is discarded when the cache yields a match, so only a newly added table
		/// runs BuildTables. Returned instances can be shared, so their arrays must not be changed.
		/// </summary>
		internal static HuffmanTable Create(byte[] counts, byte[] symbols, bool lossless)
		{
			HuffmanTable table = new HuffmanTable(counts, symbols, lossless);
			HuffmanTable match = HuffmanTable.cache.FindMatch(table);
			if (match == null)
			{
				match = table;
				match.BuildTables();
				HuffmanTable.cache.Add(match);
			}
			return match;
		}

		internal int TotalCodeCount()
		{
			int num = 0;
			for (byte i = 1; i <= 16; i++)
			{
				num += this.CodeCounts[i];
			}
			return num;
		}

		/// <summary>
		/// Maps each symbol to its code length in a 17-entry array, so symbols must be at most 16;
		/// unused symbols keep 0.
		/// </summary>
		internal static byte[] BuildValueTable(byte[] counts, byte[] symbols)
		{
			byte[] numArray = DicomMediaUtilities.CreateByteArray(17L);
			int num = 0;
			byte num1 = 1;
			while (num1 <= 16)
			{
				for (int i = 0; i < counts[num1]; i++)
				{
					numArray[symbols[num++]] = num1;
				}
				num1++;
			}
			return numArray;
		}

		private void BuildTables()
		{
			int totalCodes = this.TotalCodeCount();
			if (totalCodes > 256 || totalCodes > this.Symbols.Length)
			{
				throw new DicomException(201);
			}
			byte[] numArray = DicomMediaUtilities.RentByteArray(257u);
			this.codes = DicomMediaUtilities.CreateUInt16Array(257L);
			this.CodeByValue = DicomMediaUtilities.CreateUInt16Array(256L);
			this.LengthByValue = DicomMediaUtilities.CreateByteArray(256L);
			this.CodeLengths = DicomMediaUtilities.CreateByteArray(65536L);
			this.DecodedValues = DicomMediaUtilities.CreateByteArray(65536L);
			this.LookupValues = DicomMediaUtilities.CreateByteArray(65536L);
			this.TotalBits = DicomMediaUtilities.CreateByteArray(65536L);
			this.LongCodeMap = DicomMediaUtilities.CreateUInt16Array(65536L);
			int num1 = 0;
			for (byte i = 1; i <= 16; i++)
			{
				for (int j = 1; j <= this.CodeCounts[i]; j++)
				{
					// Lists code lengths in code order, ending with a 0 sentinel; one 2-bit code
					// and two 3-bit codes give 2,3,3,0.
					numArray[num1] = i;
					num1++;
				}
			}
			numArray[num1] = 0;
			int num2 = num1;
			num1 = 0;
			ushort num3 = 0;
			byte num4 = numArray[0];
			// Assigns canonical codes, consecutive within a length and shifted left once per
			// length step; the example gives 00, 010, 011.
			while (true)
			{
				this.codes[num1] = num3;
				num3 = (ushort)(num3 + 1);
				num1++;
				if (numArray[num1] != num4)
				{
					if (numArray[num1] == 0)
					{
						break;
					}
					do
					{
						num3 = (ushort)(num3 << 1);
						num4 = (byte)(num4 + 1);
					}
					while (numArray[num1] != num4);
				}
			}
			for (int c = 0; c < num2; c++)
			{
				// A code wider than its length means the counts oversubscribe the code space, for
				// example code 4 at length 2.
				if ((this.codes[c] >> numArray[c]) != 0)
				{
					DicomMediaUtilities.ReturnArray<byte>(numArray);
					throw new DicomException(201);
				}
			}
			for (int k = 0; k < num2; k++)
			{
				byte num5 = this.Symbols[k];
				this.CodeByValue[num5] = this.codes[k];
				this.LengthByValue[num5] = numArray[k];
				ushort num6 = this.codes[k];
				byte num7 = numArray[k];
				if (num7 > 0)
				{
					// Left-aligns the code and fills every 16-bit window that begins with it; for
					// example, 010 covers 0x4000 through 0x5FFF.
					num6 = (ushort)(num6 << (16 - num7 & 31));
					// The symbol doubles as the count of extra bits. Symbol 16 gets none unless
					// GetRegWord returns nonzero for GELosslessBug.
					byte num8 = (byte)(num5 == 16 && DicomGlobal.GetRegWord("GELosslessBug", 0) == 0 ? byte.MinValue : num5);
					for (int l = 0; l < 1 << (16 - num7 & 31); l++)
					{
						this.CodeLengths[num6 + l] = num7;
						this.DecodedValues[num6 + l] = num5;
						this.LookupValues[num6 + l] = num8;
						this.TotalBits[num6 + l] = (byte)(num7 + num8);
					}
				}
			}
			for (int m = 0; m < this.LengthByValue.Length; m++)
			{
				if (this.LengthByValue[m] > 0)
				{
					// Largest symbol plus its code length, which is the most bits one code and its
					// extra bits take.
					this.MaxCodeSpan = Math.Max(this.MaxCodeSpan, m + this.LengthByValue[m]);
				}
			}
			if (!this.IsLossless)
			{
				// Where code and extra bits fit in 16 bits, reads the bits right after the code
				// and sign-extends them. Windows with no code have TotalBits 0 and map to 0.
				for (int n = 0; n < 65536; n++)
				{
					int num9 = this.TotalBits[n];
					if (num9 <= 16)
					{
						int num10 = this.DecodedValues[n];
						ushort num11 = (ushort)(n >> (16 - num9 & 31) & HuffmanTable.CodeMasks[num10]);
						if (num11 < HuffmanTable.BaseLimits[num10])
						{
							num11 += HuffmanTable.CodeOffsets[num10];
						}
						this.LongCodeMap[n] = num11;
					}
				}
			}
			DicomMediaUtilities.ReturnArray<byte>(numArray);
		}

		/// <summary>
		/// Merges the two rarest symbols until one tree remains, then limits lengths to 16 bits. It
		/// overwrites frequencies, which needs 257 entries.
		/// </summary>
		internal static void BuildCodeLengths(int[] frequencies, out byte[] counts, out byte[] values)
		{
			counts = DicomMediaUtilities.CreateByteArray(33L);
			values = DicomMediaUtilities.CreateByteArray(257L);
			short[] numArray = DicomMediaUtilities.CreateInt16Array(257L);
			short[] numArray1 = DicomMediaUtilities.CreateInt16Array(257L);
			for (short i = 0; i < 257; i++)
			{
				numArray1[i] = -1;
			}
			// A reserved symbol takes one code, which is removed later so no real code is all
			// ones.
			frequencies[256] = 1;
			while (true)
			{
				short num = -1;
				long num2 = 1000000000L;
				for (short j = 0; j <= 256; j++)
				{
					// Using <= lets later indices win ties among equal frequencies.
					if (frequencies[j] != 0 && frequencies[j] <= num2)
					{
						num2 = frequencies[j];
						num = j;
					}
				}
				short num3 = -1;
				long num4 = 1000000000L;
				for (short k = 0; k <= 256; k++)
				{
					if (frequencies[k] != 0 && frequencies[k] <= num4 && k != num)
					{
						num4 = frequencies[k];
						num3 = k;
					}
				}
				if (num3 < 0)
				{
					break;
				}
				// numArray holds code lengths and numArray1 chains the symbols merged into one
				// tree. Every member of both chains grows one bit, then num3's chain is linked
				// after num's.
				frequencies[num] += frequencies[num3];
				frequencies[num3] = 0;
				numArray[num]++;
				while (numArray1[num] >= 0)
				{
					num = numArray1[num];
					numArray[num]++;
				}
				numArray1[num] = num3;
				numArray[num3]++;
				while (numArray1[num3] >= 0)
				{
					num3 = numArray1[num3];
					numArray[num3]++;
				}
			}
			for (int num5 = 0; num5 <= 256; num5++)
			{
				if (numArray[num5] != 0)
				{
					if (numArray[num5] > 32)
					{
						throw new DicomException(201);
					}
					counts[numArray[num5]]++;
				}
			}
			for (int num6 = 32; num6 > 16; num6--)
			{
				while (counts[num6] > 0)
				{
					// Removes two codes from a too-long length. One moves up a level, and together
					// with a code taken from the longest shorter length num7 they form two codes
					// at num7 + 1, keeping the code space full.
					int num7 = num6 - 2;
					while (counts[num7] == 0)
					{
						num7--;
					}
					counts[num6] -= 2;
					counts[num6 - 1]++;
					counts[num7 + 1] += 2;
					counts[num7]--;
				}
			}
			int num8 = 16;
			while (counts[num8] == 0)
			{
				num8--;
			}
			// Drops the reserved symbol's code from the longest remaining length.
			counts[num8]--;
			int num9 = 0;
			// Orders symbols by their pre-limit length and then by value, leaving out index 256.
			for (int num10 = 1; num10 <= 32; num10++)
			{
				for (int num11 = 0; num11 <= 255; num11++)
				{
					if (numArray[num11] == num10)
					{
						values[num9] = (byte)num11;
						num9++;
					}
				}
			}
		}
	}
}
