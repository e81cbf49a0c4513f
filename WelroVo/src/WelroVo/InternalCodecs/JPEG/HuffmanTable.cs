/*
 * Builds and caches JPEG Huffman tables. FromSignature takes a table's BITS counts and symbol
 * values and looks for an equal cached table through CompareTo. On a miss it runs Populate once,
 * which fills per-symbol encoding arrays and 65536-entry decode lookups indexed by the next 16
 * stream bits. The static arrays, shared by all instances, hold sign-extension constants and bit
 * counts. HuffmanTableOptimise derives BITS and symbol order from symbol frequencies, and
 * MakeLengthTable maps each symbol to its code length.
 */
using System;
#nullable disable
namespace WelroVo.InternalCodecs.JPEG
{
  internal class HuffmanTable : CacheableItem, IComparable<HuffmanTable>
  {
    private static readonly WeakItemCache<HuffmanTable> Cache = new WeakItemCache<HuffmanTable>(10);
    /// <summary>
    /// ExtendLimit, ExtendDiff and the two masks are indexed by bit size 0 to 16; index 0 stays
    /// zero.
    /// </summary>
    public static ushort[] ExtendLimit;
    public static ushort[] ExtendDiff;
    public static ushort[] DCBitMask;
    public static ushort[] ACBitMask;
    public readonly bool isAC;
    public byte[] Bits;
    public byte[] category;
    public byte[] codeanddatalength;
    public byte[] codelength;
    public byte[] datalength;
    internal ushort[] ehufco;
    internal byte[] ehufsi;
    private ushort[] HuffCode;
    public int MaxCodeAndData;
    /// <summary>
    /// Gives the magnitude bit count of a 16-bit value, reading index 65536 - v as the two's
    /// complement negative -v.
    /// </summary>
    public static byte[] numBits;
    public ushort[] result;
    public byte[] Values;

    static HuffmanTable()
    {
      HuffmanTable.ExtendLimit = Utils.NewUshort(17L);
      HuffmanTable.ExtendDiff = Utils.NewUshort(17L);
      HuffmanTable.DCBitMask = Utils.NewUshort(17L);
      HuffmanTable.ACBitMask = Utils.NewUshort(17L);
      HuffmanTable.numBits = Utils.NewByte(65536L);
      // Each pass covers values from limit/2 up to limit - 1, which all need count bits, for the
      // positive value and its negative twin.
      int value = 1;
      int limit = 2;
      byte count = 1;
      while (count < 16)
      {
        while (value < limit)
        {
          HuffmanTable.numBits[65536 - value] = count;
          HuffmanTable.numBits[value++] = count;
        }
        limit *= 2;
        ++count;
      }
      // Index 32768 is both +32768 and -32768, so it needs all 16 bits.
      HuffmanTable.numBits[32768] = (byte) 16;
      for (byte size = 1; size < 16; ++size)
      {
        // For size 3, ExtendLimit is 4 and ExtendDiff is 65529 (-7), so raw bits 010 (2) become 2
        // - 7 = -5 as a 16-bit value.
        HuffmanTable.ExtendLimit[size] = (ushort) (1 << size - 1);
        HuffmanTable.ExtendDiff[size] = (ushort) ((-1 << size) + 1);
        HuffmanTable.ACBitMask[size] = (ushort) ((1 << size) - 1);
        HuffmanTable.DCBitMask[size] = (ushort) ((1 << size) - 1);
      }
      // Size 16 has no data bits: with a DC mask of 0 the raw value is 0, which is below 1, so it
      // becomes 32768.
      HuffmanTable.ExtendLimit[16] = (ushort) 1;
      HuffmanTable.ExtendDiff[16] = (ushort) 32768;
      HuffmanTable.ACBitMask[16] = ushort.MaxValue;
      HuffmanTable.DCBitMask[16] = (ushort) 0;
    }

    private HuffmanTable(byte[] b, byte[] v, bool AC)
    {
      this.Values = v;
      this.Bits = b;
      this.isAC = AC;
    }

    public override int SizeInBytes => 65536 /*0x010000*/ * 3;

    /// <summary>
    /// Only reports equal (0) or unequal (1), never an ordering.
    /// </summary>
    public int CompareTo(HuffmanTable other)
    {
      if (other.isAC != this.isAC)
        return 1;
      if (other.Values.Length == this.Values.Length)
      {
        for (int index = 0; index < this.Values.Length; ++index)
        {
          if (other.Values[index] != this.Values[index])
            return 1;
        }
      }
      else
        return 1;
      // Bits[0] is not compared; lengths 1 to 16 are.
      for (int index = 1; index < 17; ++index)
      {
        if (other.Bits[index] != this.Bits[index])
          return 1;
      }
      return 0;
    }

    internal static HuffmanTable FromSignature(byte[] b, byte[] v, bool AC)
    {
      // The key stays unpopulated unless no cached match exists, so the large arrays are built
      // only once for each distinct definition.
      HuffmanTable key = new HuffmanTable(b, v, AC);
      HuffmanTable huffmanTable = HuffmanTable.Cache.FindMatch(key);
      if (huffmanTable == null)
      {
        key.Populate();
        HuffmanTable.Cache.Add(key);
        huffmanTable = key;
      }
      return huffmanTable;
    }

    internal int BitCount()
    {
      int total = 0;
      byte length = 1;
      while (length <= 16)
      {
        total += this.Bits[length];
        ++length;
      }
      return total;
    }

    /// <summary>
    /// Symbols must be below 17 and BITS may not ask for more symbols than v holds, or exception
    /// 201 is thrown; absent symbols keep length 0.
    /// </summary>
    internal static byte[] MakeLengthTable(byte[] b, byte[] v)
    {
      byte[] lengths = Utils.NewByte(17L);
      int position = 0;
      for (byte length = 1; length <= 16; ++length)
      {
        for (int count = 0; count < b[length]; ++count)
        {
          if (position >= v.Length || v[position] >= lengths.Length)
            throw new DicomException(201);
          lengths[v[position++]] = length;
        }
      }
      return lengths;
    }

    private void Populate()
    {
      int symbolCount = this.BitCount();
      if (symbolCount > 256 || symbolCount > this.Values.Length)
        throw new DicomException(201);
      byte[] sizes = Utils.RentByteArray(257U);
      this.HuffCode = Utils.NewUshort(257L);
      this.ehufco = Utils.NewUshort(256L);
      this.ehufsi = Utils.NewByte(256L);
      this.codelength = Utils.NewByte(65536L);
      this.category = Utils.NewByte(65536L);
      this.datalength = Utils.NewByte(65536L);
      this.codeanddatalength = Utils.NewByte(65536L);
      this.result = Utils.NewUshort(65536L);
      // Lists one code length per symbol in ascending length order, as the counts in Bits give
      // them.
      int position = 0;
      for (byte length = 1; length <= 16; ++length)
      {
        for (int count = 1; count <= this.Bits[length]; ++count)
        {
          sizes[position] = length;
          ++position;
        }
      }
      // The zero terminator ends the code-generation loop below.
      sizes[position] = (byte) 0;
      int total = position;
      position = 0;
      ushort code = 0;
      byte size = sizes[0];
      // Codes of one length count up, and a longer length shifts the code left. Example: one
      // length-2 code and two length-3 codes give 00, then (1<<1)=010, then 011.
      while (true)
      {
        this.HuffCode[position] = code;
        ++code;
        ++position;
        if (sizes[position] != size)
        {
          if (sizes[position] == 0)
            break;
          do
          {
            code <<= 1;
            ++size;
          }
          while (sizes[position] != size);
        }
      }
      for (int index = 0; index < total; ++index)
      {
        byte symbol = this.Values[index];
        this.ehufco[symbol] = this.HuffCode[index];
        this.ehufsi[symbol] = sizes[index];
        ushort symbolCode = this.HuffCode[index];
        byte codeLength = sizes[index];
        if (codeLength > 0)
        {
          // Left-aligns the code in 16 bits and fills every window that starts with it. A 3-bit
          // code fills 8192 entries.
          symbolCode <<= 16 - codeLength;
          // Symbol 16 carries no data bits unless the GELosslessBug setting is nonzero; every
          // other symbol's value is used as its data length.
          byte dataLength = symbol == 16 && DicomGlobal.GetRegWord("GELosslessBug", 0) == 0 ? (byte) 0 : symbol;
          for (int offset = 0; offset < 1 << 16 - codeLength; ++offset)
          {
            this.codelength[symbolCode + offset] = codeLength;
            this.category[symbolCode + offset] = symbol;
            this.datalength[symbolCode + offset] = dataLength;
            this.codeanddatalength[symbolCode + offset] = (byte) (codeLength + dataLength);
          }
        }
      }
      // Largest symbol value plus code length over all coded symbols.
      for (int symbol = 0; symbol < this.ehufsi.Length; ++symbol)
      {
        if (this.ehufsi[symbol] > 0)
          this.MaxCodeAndData = Math.Max(this.MaxCodeAndData, symbol + this.ehufsi[symbol]);
      }
      if (!this.isAC)
      {
        // For DC tables, precomputes the signed difference for each window whose code and data fit
        // in 16 bits. Example: code 00 and category 3 with data 010 give length 5; pattern >> 11 &
        // 7 is 2, which extends to -5.
        for (int pattern = 0; pattern < 65536 /*0x010000*/; ++pattern)
        {
          int length = this.codeanddatalength[pattern];
          if (length <= 16)
          {
            int cat = this.category[pattern];
            ushort decoded = (ushort) (pattern >> 16 - length & HuffmanTable.DCBitMask[cat]);
            if (decoded < HuffmanTable.ExtendLimit[cat])
              decoded += HuffmanTable.ExtendDiff[cat];
            this.result[pattern] = decoded;
          }
        }
      }
      Utils.ReturnArray<byte>(sizes);
    }

    /// <summary>
    /// Standard JPEG procedure for building code lengths from frequencies; freq needs at least 257
    /// entries and is overwritten.
    /// </summary>
    internal static void HuffmanTableOptimise(int[] freq, out byte[] bits, out byte[] Values)
    {
      bits = Utils.NewByte(33L);
      Values = Utils.NewByte(257L);
      short[] codeSize = Utils.NewShort(257L);
      short[] others = Utils.NewShort(257L);
      for (short symbol = 0; symbol < 257; ++symbol)
        others[symbol] = (short) -1;
      // Reserved symbol 256 gets a code so that no real symbol receives the all-ones code; that
      // code is removed later.
      freq[256] = 1;
      while (true)
      {
        short first = -1;
        long lowest = 1000000000L;
        for (short symbol = 0; symbol <= 256; ++symbol)
        {
          // Using <= means ties pick the highest symbol index.
          if (freq[symbol] != 0 && freq[symbol] <= lowest)
          {
            lowest = freq[symbol];
            first = symbol;
          }
        }
        short second = -1;
        lowest = 1000000000L;
        for (short symbol = 0; symbol <= 256; ++symbol)
        {
          if (freq[symbol] != 0 && freq[symbol] <= lowest && symbol != first)
          {
            lowest = freq[symbol];
            second = symbol;
          }
        }
        if (second < 0)
          break;
        // Merges the second tree into the first. Each member of both chains, linked through
        // others, gains one bit of code length.
        freq[first] += freq[second];
        freq[second] = 0;
        ++codeSize[first];
        while (others[first] >= 0)
        {
          first = others[first];
          ++codeSize[first];
        }
        others[first] = second;
        ++codeSize[second];
        while (others[second] >= 0)
        {
          second = others[second];
          ++codeSize[second];
        }
      }
      for (short symbol = 0; symbol <= 256; ++symbol)
      {
        if (codeSize[symbol] != 0)
        {
          if (codeSize[symbol] > 32)
            throw new DicomException(201);
          ++bits[codeSize[symbol]];
        }
      }
      // Caps code lengths at 16. Each step moves two codes off the longest length: one stays at
      // length - 1, and a shorter code becomes the prefix for two longer ones. The code count
      // stays the same.
      for (short length = 32; length > 16; --length)
      {
        while (bits[length] > 0)
        {
          int shorter = length - 2;
          while (bits[shorter] == 0)
            --shorter;
          bits[length] -= (byte) 2;
          ++bits[length - 1];
          bits[shorter + 1] += (byte) 2;
          --bits[shorter];
        }
      }
      // Drops the reserved symbol's code from the longest length still in use.
      short last = 16;
      while (bits[last] == 0)
        --last;
      --bits[last];
      int count = 0;
      // Values lists real symbols by code length, then by value; symbol 256 is left out.
      for (int length = 1; length <= 32; ++length)
      {
        for (int symbol = 0; symbol <= 255; ++symbol)
        {
          if (codeSize[symbol] == length)
            Values[count++] = (byte) symbol;
        }
      }
    }
  }
}
