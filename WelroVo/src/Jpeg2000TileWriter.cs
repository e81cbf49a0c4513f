using WelroVo;
using WelroVo.Codecs;

/// <summary>
/// Reads and writes the quantization values of a Jpeg 2000 code stream
/// </summary>
internal class Jpeg2000TileWriter
{
    /// <summary>
    /// Gets the component index
    /// </summary>
    public ushort PassCount;
    /// <summary>
    /// Gets the decoder in use
    /// </summary>
    private CodeBlockDecoder decoder;
    /// <summary>
    /// Gets the segment length
    /// </summary>
    private ushort codeblockWidth;
    /// <summary>
    /// Gets the coding profile
    /// </summary>
    private readonly CodingProfile profile;
    /// <summary>
    /// Gets the step values
    /// </summary>
    private ushort[] codeblocks;
    /// <summary>
    /// Gets the flags
    /// </summary>
    private byte flags;

    /// <summary>
    /// Initializes a new instance of the <see cref="Jpeg2000TileWriter"/> class
    /// </summary>
    /// <param name="profile">The coding profile</param>
    public Jpeg2000TileWriter(CodingProfile profile)
    {
        this.profile = profile;
    }

    /// <summary>
    /// Gets the number of guard bits
    /// </summary>
    public int PacketMode
    {
        get
        {
            // The top three bits of the flags byte hold the guard-bit count and the low five bits
            // the style, so a shift by 5 leaves only the count.
            return flags >> 5;
        }
    }

    /// <summary>
    /// Reads the values from the buffer
    /// </summary>
    /// <param name="buffer">The buffer</param>
    public void Encode(CodeBlockDecoder buffer)
    {
        RunEncoder(buffer, CodeBlockDecoder.ColorMethod.Read);
    }

    /// <summary>
    /// Writes the marker and the values to the buffer
    /// </summary>
    /// <param name="buffer">The buffer</param>
    public void EncodeTile(CodeBlockDecoder buffer)
    {
        buffer.WriteMarker(profile);
        RunEncoder(buffer, CodeBlockDecoder.ColorMethod.Enumerated);
    }

    /// <summary>
    /// Reads or writes the values
    /// </summary>
    /// <param name="buffer">The buffer</param>
    /// <param name="method">The direction</param>
    public void RunEncoder(CodeBlockDecoder buffer, CodeBlockDecoder.ColorMethod method)
    {
        decoder = buffer;
        decoder.ReadOrWriteUInt16(ref codeblockWidth, method);
        // The length field counts itself (2 bytes) and the flags byte (1 byte), so only the rest
        // remains for step values; e.g. a field of 10 leaves 7.
        int length = codeblockWidth - 3;
        if (profile == CodingProfile.Qcc)
        {
            // The component index takes two bytes once there are 257 or more components and one
            // byte otherwise, so the remaining length shrinks by the same amount.
            if (decoder.ComponentCount() >= 257)
            {
                decoder.ReadOrWriteUInt16(ref PassCount, method);
                length -= 2;
            }
            else
            {
                decoder.ReadOrWriteUInt16AsByte(ref PassCount, method);
                length--;
            }
        }
        decoder.ReadOrWriteByte(ref flags, method);
        // A field shorter than its fixed part would otherwise give a negative array size.
        if (length < 0)
            length = 0;
        int style = flags & 31;
        if (style == 0)
        {
            // Arrays are only allocated when reading; when writing, the values set by Configure
            // are written as they stand.
            if (method == CodeBlockDecoder.ColorMethod.Read)
                codeblocks = DicomMediaUtilities.CreateUInt16Array(length);
            for (int i = 0; i < length; i++)
            {
                decoder.ReadOrWriteUInt16AsByte(ref codeblocks[i], method);
            }
        }
        else if (style == 1 || style == 2)
        {
            // Style 1 stores one 16-bit value for all bands, while style 2 stores one per band,
            // two bytes each.
            int count = style == 1 ? 1 : length / 2;
            if (method == CodeBlockDecoder.ColorMethod.Read)
                codeblocks = DicomMediaUtilities.CreateUInt16Array(count);
            for (int i = 0; i < count; i++)
            {
                decoder.ReadOrWriteUInt16(ref codeblocks[i], method);
            }
        }
    }

    /// <summary>
    /// Sets up the values for the given options
    /// </summary>
    /// <param name="buffer">The buffer</param>
    /// <param name="dataSet">The data set</param>
    /// <param name="options">The compression options</param>
    public void Configure(CodeBlockDecoder buffer, DicomDataSet dataSet, Jpeg2000CompressionOptions options)
    {
        int guardBits = 2;
        int style = 0;
        // Two guard bits and style 0 give a flags byte of 64.
        flags = (byte)((guardBits << 5) + style);
        // One low-pass band plus three detail bands per level; e.g. 5 levels give 16 values and a
        // length field of 19.
        codeblocks = DicomMediaUtilities.CreateUInt16Array(options.ActualLevels * 3 + 1);
        codeblockWidth = (ushort)(4 + options.ActualLevels * 3);
        for (int i = 0; i < codeblocks.Length; i++)
        {
            // The third band of each level gets one more exponent bit than the other two.
            int[] gains = new int[] { 1, 1, 2 };
            int exponent;
            if (i == 0)
                exponent = buffer.Level;
            else
                exponent = buffer.Level + gains[(i - 1) % 3];
            // In style 0 the exponent sits above three unused low bits.
            codeblocks[i] = (ushort)(exponent << 3);
        }
    }

    /// <summary>
    /// Returns the code length
    /// </summary>
    /// <param name="band">The band</param>
    /// <param name="level">The level</param>
    /// <param name="component">The component</param>
    /// <param name="orientation">The orientation</param>
    /// <returns>The code length</returns>
    public int GetCodeLength(BandInfo band, int level, int component, int orientation)
    {
        return this.PacketMode + GetSubbandLength(band, level, component, orientation) - 1;
    }

    /// <summary>
    /// Returns the exponent of the sub-band
    /// </summary>
    /// <param name="band">The band</param>
    /// <param name="level">The level</param>
    /// <param name="component">The component</param>
    /// <param name="orientation">The orientation</param>
    /// <returns>The exponent</returns>
    public int GetSubbandLength(BandInfo band, int level, int component, int orientation)
    {
        // Level 0 holds only the low-pass band, so later levels are shifted back by 3 to keep one
        // index per band.
        int bandIndex = level * 3 + orientation;
        int offset = level == 0 ? 0 : 3;
        byte index = (byte)(bandIndex - offset);
        switch (flags & 31)
        {
            case 0:
                // Style 0 values are exponents only; indexes past the stored values yield 0.
                return index < codeblocks.Length ? codeblocks[index] >> 3 : 0;
            case 1:
                // Style 1 derives every band's exponent from the single stored value, which holds
                // the exponent in its top five bits above an 11-bit mantissa.
                return (codeblocks[0] >> 11)
                    - CodeBlockDecoder.GetBlockCount(band, component)
                    + CodeBlockDecoder.DecrementOrZero(index);
            case 2:
                return index < codeblocks.Length ? codeblocks[index] >> 11 : 0;
        }
        return 0;
    }

    /// <summary>
    /// Returns the mantissa of the sub-band
    /// </summary>
    /// <param name="band">The band</param>
    /// <param name="level">The level</param>
    /// <param name="component">The component</param>
    /// <param name="orientation">The orientation</param>
    /// <returns>The mantissa</returns>
    public int GetSubbandOffset(BandInfo band, int level, int component, int orientation)
    {
        int bandIndex = level * 3 + orientation;
        int offset = level == 0 ? 0 : 3;
        byte index = (byte)(bandIndex - offset);
        switch (flags & 31)
        {
            case 0:
                return 0;
            case 1:
                // The low 11 bits hold the mantissa.
                return codeblocks[0] & 2047;
            case 2:
                return index < codeblocks.Length ? codeblocks[index] & 2047 : 0;
        }
        return 0;
    }
}
