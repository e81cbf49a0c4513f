using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.UIDs;

using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;

internal partial class CodeBlockDecoder
{
    public List<CodeBlock> CodeBlocks = new List<CodeBlock>();
    public List<Candidate> Entries = new List<Candidate>();

    public CodeBlockDecoder(Stream stream, Alignment geometry, DicomDataSet dataSet)
    {
        SetStream(stream);
        Geometry2 = geometry;
        this.dataSet = dataSet;
    }

    public CodeBlockDecoder(CompressionArguments args)
    {
        dataSet = args.DataSet;
        Level = dataSet.BitsStored;
        // The options must be built before InitializeComponents, which reads CompressionOptions
        // from the field rather than only from its parameter.
        CompressionOptions = CreateCompressionOptions(args, args.OutputTransferSyntax, args.Quality);
        InitializeComponents(args.DataSet, CompressionOptions);
        // Lossless output always clears the lossy flag, even when the caller's options asked for
        // lossy coding.
        if (args.OutputTransferSyntax == TransferSyntaxes.JPEG2000Lossless)
        {
            CompressionOptions.Lossy = false;
        }
        Band2 = new BandInfo(this, 0, Geometry);
        Band2.au = new ComponentListener(this);
        bitIndex = 8;
        stream = args.DestinationStream;
        AllocateBlocks();
        Bands2[0] = Band2;
    }

    /// <summary>
    /// Builds the compression options from the quality value supplied by the caller.
    /// </summary>
    internal static Jpeg2000CompressionOptions CreateCompressionOptions(DicomCodecBaseArguments args, string transferSyntax, object quality)
    {
        Jpeg2000CompressionOptions options;

        if (quality is Jpeg2000CompressionOptions)
        {
            // The supplied options are cloned so later changes, such as the lossless override in
            // the constructor, do not alter the caller's object.
            options = (quality as Jpeg2000CompressionOptions).Clone() as Jpeg2000CompressionOptions;
        }
        else
        {
            options = new Jpeg2000CompressionOptions();
            options.Transform = WaveletTransform.Reversible;
            // Lossy mode follows the output transfer syntax only when the caller did not supply a
            // full options object.
            options.Lossy = transferSyntax == TransferSyntaxes.JPEG2000Lossy;

            double ratio;
            // A quality that is null or not parsable as a number falls back to a rate of 0.1;
            // otherwise the quality is read as a compression ratio, so 20 gives a rate of 0.05.
            if (quality == null || !double.TryParse(quality.ToString(), out ratio))
            {
                options.Rate = 0.1;
            }
            else
            {
                options.Rate = 1d / ratio;
            }
        }

        return options;
    }

    internal void InitializeComponents(DicomDataSet dataSet, Jpeg2000CompressionOptions options)
    {
        Geometry = new CodingStyle();
        Geometry.r(dataSet, this, options);
        Buffer = new Quantizer("Compressed by WelroVo " + DicomGlobal.FileVersion);
        Component = new Component(CodingProfile.f);
        Component.t(dataSet, CompressionOptions);
        Band = new Jpeg2000TileWriter(CodingProfile.i);
        Band.Configure(this, dataSet, CompressionOptions);
    }

    /// <summary>
    /// Decodes the number of coding passes from the bit stream.
    /// </summary>
    public int ReadLengthCode()
    {
        // Coding-pass count uses a variable-length code: "0" gives 1, "10" gives 2, "11"+2 bits
        // gives 3..5, then 5 more bits give 6..36, then 7 more bits give 37..164.
        if (DecodeBit() == 0)
        {
            return 1;
        }

        if (DecodeBit() == 0)
        {
            return 2;
        }

        // An all-ones 2-bit value (3) is an escape to the next, longer field, so only 0..2 map
        // directly; for example bits 01 give 4.
        int value = ReadBits(2);
        if (value < 3)
        {
            return value + 3;
        }

        value = ReadBits(5);
        // The value 31 escapes to the 7-bit field; for example 5 bits of 00010 give 8 passes.
        if (value < 31)
        {
            return value + 6;
        }

        value = ReadBits(7);
        // The 7-bit field is not checked for an escape, so the largest result is 127 + 37 = 164.
        return value + 37;
    }

    internal static int IsFlagOneSet(int value, int flags)
    {
        return (flags & 1) == 0 ? 0 : 1;
    }

    internal static int IsFlagTwoSet(int value, int flags)
    {
        return (flags & 2) == 0 ? 0 : 1;
    }

    public void AllocateComponentBlocks()
    {
        Coefficients = new int[ComponentCount][][][,];
        for (int j = 0; j < ComponentCount; j++)
        {
            Coefficients[j] = new int[1][][,];
        }
    }

    private void AllocateFloatBlocks()
    {
        Coefficients2 = new float[ComponentCount][][][,];
        for (int j = 0; j < ComponentCount; j++)
        {
            Coefficients2[j] = new float[1][][,];
        }
    }

    internal void EnsureBlockArrays<T>(int component, int level, int levelCount, T[][][][,] blocks)
    {
        // Blocks for one component may be allocated from several parallel jobs, so resizing and
        // filling are done under a lock on the shared array.
        lock (blocks)
        {
            // The level array is grown to hold indexes 0..levelCount; existing entries keep their
            // contents through Array.Resize.
            if (blocks[component].Length - 1 < levelCount)
            {
                Array.Resize(ref blocks[component], levelCount + 1);
            }

            if (blocks[component][level] == null)
            {
                // Level 0 holds a single band, every higher level holds four.
                int bandCount = level == 0 ? 1 : 4;
                blocks[component][level] = new T[bandCount][,];
                for (int band = 0; band < bandCount; band++)
                {
                    // The band size is the component size reduced by 2^level, computed by
                    // BandInfo.i.
                    int width = BandInfo.i(Geometry.x(component), 1 << level);
                    int height = BandInfo.i(Geometry.y(component), 1 << level);
                    blocks[component][level][band] = new T[width, height];
                }
            }
        }
    }

    private void ProcessTilesParallel()
    {
        Parallel.ForEach<CodeBlock, FullBlockJob>(CodeBlocks, CreateBlockJob, JobHandlers.Instance.ProcessBlock, JobHandlers.Instance.NotifyJob);
    }

    /// <summary>
    /// Scales the requested area by the width and height of the image, giving a
    /// Rectangle in the pixel range of the component image.
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    private Rectangle GetScaledArea(PixelRequest request)
    {
        RectangleF Area = request.Area;

        float left_component = Area.Left * (float)Geometry.h;
        float top_component = Area.Top * (float)Geometry.m;
        float right_component = Area.Right * (float)Geometry.h;
        float bottom_component = Area.Bottom * (float)Geometry.m;

        // Truncate drops fractional parts toward zero, so a partial pixel at an edge is not
        // included.
        return Rectangle.Truncate(RectangleF.FromLTRB(left_component, top_component, right_component, bottom_component));
    }

    /// <summary>
    /// Processes all code blocks in parallel for the requested area and zoom.
    /// </summary>
    private void RenderTilesParallel(PixelRequest request)
    {
        BlockSplitter splitter = new BlockSplitter();
        splitter.Owner = this;
        splitter.Offset = GetMinimumLevel(request.Zoom);
        splitter.Bounds = GetScaledArea(request);

        Parallel.ForEach<CodeBlock, IFrameHandler>(CodeBlocks, splitter.BuildJob, splitter.ProcessJob, JobHandlers.Instance.NotifyStep);
    }

    internal int GetMinimumLevel(float zoom)
    {
        // Starts at int.MaxValue so the first block count always lowers it; with no bands and no
        // components only the zoom shift limits the result.
        int level = int.MaxValue;

        foreach (BandInfo band in Bands2)
        {
            for (ushort component = 0; component < ComponentCount; component++)
            {
                level = Math.Min(level, GetBlockCount(band, component));
            }
        }

        int shift = DicomMediaUtilities.ComputeShiftCount(zoom);
        // The level used is never above the lowest block count over all bands and components.
        return Math.Min(level, shift);
    }


    #region "Public methods"

    /// <summary>
    /// Get the uncompressed size of the image.
    /// Size = height * width * number of components * ((bit depth of the first component + 7) / 8)
    /// </summary>
    /// <returns>The size indicates the bytes needed to store the image.</returns>
    public long ImageByteLength
    {
        get
        {
            // Bytes per sample round up, so a 12-bit first component takes 2 bytes; all components
            // are assumed to share that depth.
            long maximumSize = Geometry.h * Geometry.m * Geometry.a * ((Geometry.z(0) + 7) / 8);
            return maximumSize;
        }
    }

    public ushort ComponentCount
    {
        get
        {
            return Geometry.a;
        }
    }


    public static int GetBlockCount(BandInfo band, int component)
    {
        return band.acc[component].g;
    }

    public long StreamPosition
    {
        get
        {
            // The position is cast to uint, so positions at or beyond 4 GiB wrap.
            return (uint)stream.Position;
        }
    }

    public void SetStreamPosition(long position)
    {
        stream.Position = position;
    }

    internal void RewindOneByte()
    {
        stream.Position--;
    }
    #endregion


    #region "Methods for reading and writing"



    public void ReadOrWriteByte(ref byte v, ColorMethod bit_mode)
    {
        // The default ColorMethod value selects reading; any other value selects writing, letting
        // one routine serve both directions.
        if (bit_mode == default(ColorMethod))
        {
            v = ReadByte();
        }
        else
        {
            WriteByte(v);
        }
    }

    public byte ReadByte()
    {
        // At end of stream ReadByte returns -1, which this cast turns into 255.
        return (byte)stream.ReadByte();
    }

    public void WriteByte(byte value)
    {
        stream.WriteByte(value);
    }

    public byte[] ReadBytes(int size)
    {
        byte[] buffer = DicomMediaUtilities.CreateByteArray((long)size);
        // Restart is called before each block read so the bit reader is reset before whole bytes
        // are taken.
        Restart(true);
        stream.Read(buffer, 0, size);
        return buffer;
    }

    public void ReadBytesInto(byte[] buffer, int buffersize)
    {
        Restart(true);
        stream.Read(buffer, 0, buffersize);
    }

    public void WriteBytes(byte[] value, int size)
    {
        stream.Write(value, 0, size);
    }

    public void ReadOrWriteBytes(ref byte[] v, int size, ColorMethod bit_mode)
    {
        if (bit_mode == default(ColorMethod))
        {
            v = ReadBytes(size);
        }
        else
        {
            WriteBytes(v, size);
        }

    }

    public void ReadOrWriteUInt16(ref ushort v, ColorMethod bit_mode)
    {
        if (bit_mode == default(ColorMethod))
        {
            v = ReadUInt16();
        }
        else
        {
            WriteUInt16(v);
        }
    }

    public void ReadOrWriteUInt16AsByte(ref ushort v, ColorMethod bit_mode)
    {
        if (bit_mode == default(ColorMethod))
        {
            v = ReadByte();
        }
        else
        {
            WriteByte((byte)v);
        }

    }

    /// <summary>
    /// Read two bytes from input stream and assemble a unsigned integer
    /// </summary>
    /// <returns></returns>
    public ushort ReadUInt16()
    {
        // Big-endian: the first byte is the high byte, so bytes 0x12 0x34 give 0x1234.
        return (ushort)(stream.ReadByte() * 256 + stream.ReadByte());

    }


    /// <summary>
    /// Write a unsigned short value.
    /// Two bytes are writting to the output stream in sequence beginning with the most significant byte.
    /// </summary>
    /// <param name="value"> Input value to write to output</param>
    public void WriteUInt16(ushort value)
    {
        WriteUInt16To(stream, value);
    }

    /// <summary>
    /// Write two bytes from an unsigned short value into the stream.
    /// Writes the most significant byte first.
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="value"></param>
    public void WriteUInt16To(Stream stream, ushort value)
    {


        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)(value & 0xff));

    }

    public uint ReadUInt32()
    {
        // Big-endian over four bytes; the first byte is shifted by 24 bits, so 00 00 01 02 gives
        // 258.
        return (uint)(stream.ReadByte() * 65536 * 256 + stream.ReadByte() * 65536 + stream.ReadByte() * 256 + stream.ReadByte());
    }

    public void ReadOrWriteUInt32(ref uint s, ColorMethod bit_mode)
    {
        if (bit_mode == default(ColorMethod))
        {
            s = ReadUInt32();
        }
        else
        {
            WriteUInt32(s);
        }
    }


    /// <summary>
    /// Writes an unsigned integer value.
    /// Four bytes are writed to the stream beginning with the most significant byte.
    /// </summary>
    /// <param name="value"></param>
    public void WriteUInt32(uint value)
    {
        WriteUInt32To(stream, value);
    }

    /// <summary>
    /// Writes to the stream (beginning with the most significant byte) four bytes created from the unsigned integer value.
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="value"></param>
    public void WriteUInt32To(Stream stream, uint value)
    {


        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)(value & 0xff));
    }

    public void WriteAscii(Stream stream, String s)
    {
        // Only the first four bytes of the string are written, matching four-character box and
        // marker names; the string must have at least four characters.
        stream.Write(System.Text.Encoding.ASCII.GetBytes(s), 0, 4);
    }
    #endregion
}
