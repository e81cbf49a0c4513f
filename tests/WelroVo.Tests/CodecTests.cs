using WelroVo.Enums;
using WelroVo.UIDs;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// Codecs: writing in each transfer syntax (behind the Write check) and reading back, against
/// dcmtk's compressors and decompressors; in-place decompression; picture and document import and
/// export.
/// </summary>
public class CodecTests
{
    static byte[] Write(DicomDataSet ds, string syntax, object quality = null)
    {
        using var stream = new MemoryStream();
        ds.WriteToStreamInternal(stream, true, syntax, quality, null, null);
        return stream.ToArray();
    }

    static DicomDataSet Read(byte[] file)
    {
        var ds = new DicomDataSet();
        ds.ReadInternal(new MemoryStream(file), new ReadBehaviours());
        return ds;
    }

    /// <summary>The largest difference between two frames of samples of the given width.</summary>
    static int MaxError(byte[] expected, byte[] actual, int bits)
    {
        Assert.Equal(expected.Length, actual.Length);
        int max = 0;
        for (int i = 0; i < expected.Length; i += bits / 8)
        {
            int a = bits == 8 ? expected[i] : BitConverter.ToUInt16(expected, i);
            int b = bits == 8 ? actual[i] : BitConverter.ToUInt16(actual, i);
            max = Math.Max(max, Math.Abs(a - b));
        }
        return max;
    }

    static void AssertFrames(byte[] stored, DicomDataSet ds, int bits, int tolerance)
    {
        for (int frame = 1; frame <= PixelTests.Frames; frame++)
            Assert.InRange(MaxError(PixelTests.Frame(stored, frame), ds.GetRawFrame(frame, false), bits), 0, tolerance);
    }

    static string TempFile(byte[] content)
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("codecs").FullName, "f.dcm");
        File.WriteAllBytes(file, content);
        return file;
    }

    /// <summary>
    /// Each syntax written by the library reads back to the same pixels (lossy ones within a
    /// stated error), and the dcmtk decompressor for that syntax gives the same pixels too.
    /// </summary>
    [Theory]
    [InlineData(TransferSyntaxes.RLELossless, 16, 1, 0, "dcmdrle")]
    [InlineData(TransferSyntaxes.RLELossless, 8, 1, 0, "dcmdrle")] // small frame: coded larger than the samples
    [InlineData(TransferSyntaxes.RLELossless, 8, 3, 0, "dcmdrle")] // planar
    [InlineData(TransferSyntaxes.RLELossless, 16, 3, 0, "dcmdrle")] // planar
    [InlineData(TransferSyntaxes.DeflatedExplicitVRLittleEndian, 16, 1, 0, null)]
    [InlineData(TransferSyntaxes.JPEGLossless, 16, 1, 0, "dcmdjpeg")]
    [InlineData(TransferSyntaxes.JPEGLosslessFirstOrder, 8, 3, 0, "dcmdjpeg")]
    [InlineData(TransferSyntaxes.JPEGLSLossless, 8, 3, 0, null)] // planar
    [InlineData(TransferSyntaxes.JPEGLSLossless, 16, 1, 0, "dcmdjpls")]
    [InlineData(TransferSyntaxes.JPEGLSLossy, 8, 3, 2, "dcmdjpls")]
    [InlineData(TransferSyntaxes.JPEGBaseline, 8, 1, 12, "dcmdjpeg")]
    [InlineData(TransferSyntaxes.JPEGBaseline, 8, 3, 40, "dcmdjpeg")]
    [InlineData(TransferSyntaxes.JPEGExtended, 16, 1, 24, "dcmdjpeg")]
    public void Write_InSyntax_ReadsBack_AndDcmtkDecodesIt(string syntax, int bits, int planes, int tolerance, string dcmtkTool)
    {
        // RGB is given planar where marked (the JPEG coders code it interleaved and give it back
        // planar), else interleaved.
        int planar = planes == 3 && (syntax == TransferSyntaxes.RLELossless || dcmtkTool == null) ? 1 : 0;
        byte[] stored = PixelTests.Samples(bits, planes, planar);
        object quality = syntax == TransferSyntaxes.JPEGLSLossy ? 2 : null;
        byte[] file = Write(PixelTests.InMemory(bits, planes, planar), syntax, quality);

        string compressed = TempFile(file), decoded = compressed + ".raw.dcm";
        Assert.Equal(syntax, DataSetTests.DcmDumpValues(compressed)["0002,0010"]);
        var back = Read(file);
        AssertFrames(stored, back, bits, tolerance);

        if (dcmtkTool == null)
            return;
        DataSetTests.Run(dcmtkTool, compressed, decoded);
        var native = Read(File.ReadAllBytes(decoded));
        Assert.Equal(TransferSyntaxes.ExplicitVRLittleEndian, native.OriginalTS);
        // dcmtk keeps the planar configuration the library wrote, so both are compared as read.
        for (int frame = 1; frame <= PixelTests.Frames; frame++)
            Assert.InRange(MaxError(back.GetRawFrame(frame, false), native.GetRawFrame(frame, false), bits), 0, syntax == TransferSyntaxes.JPEGBaseline || syntax == TransferSyntaxes.JPEGExtended ? 2 : 0);
    }

    /// <summary>8-bit JPEG lossless with predictor 5 (Quality 5) reads back to the stored pixels.</summary>
    [Fact]
    public void JpegLossless_Predictor5_8Bit_ReadsBack()
    {
        var stored = new byte[PixelTests.Samples(8, 1).Length];
        new Random(5).NextBytes(stored);
        var ds = PixelTests.InMemory(8, 1, 0);
        ds.AddPixelData(stored, TransferSyntaxes.ExplicitVRLittleEndian);
        var back = Read(Write(ds, TransferSyntaxes.JPEGLossless, 5));
        AssertFrames(stored, back, 8, 0);
    }

    /// <summary>Files dcmtk compresses decode in the library to the stored pixels.</summary>
    [Theory]
    [InlineData("dcmcrle", "", TransferSyntaxes.RLELossless, 16, 1, 0)]
    [InlineData("dcmcjpeg", "+el", TransferSyntaxes.JPEGLossless, 16, 1, 0)]
    [InlineData("dcmcjpeg", "+e1", TransferSyntaxes.JPEGLosslessFirstOrder, 8, 3, 0)]
    [InlineData("dcmcjpeg", "+eb", TransferSyntaxes.JPEGBaseline, 8, 3, 40)]
    [InlineData("dcmcjpeg", "+ee", TransferSyntaxes.JPEGExtended, 16, 1, 24)]
    [InlineData("dcmcjpls", "+el", TransferSyntaxes.JPEGLSLossless, 16, 1, 0)]
    [InlineData("dcmcjpls", "+en", TransferSyntaxes.JPEGLSLossy, 8, 1, 2)]
    public void DcmtkCompressed_DecodesInTheLibrary(string tool, string option, string syntax, int bits, int planes, int tolerance)
    {
        string source = PixelTests.DcmtkFile(bits, planes, 0), compressed = source + ".c.dcm";
        if (option == "")
            DataSetTests.Run(tool, source, compressed);
        else
            DataSetTests.Run(tool, option, source, compressed);

        // 8-bit DCT JPEG is decoded by System.Drawing by default, or by the library's own decoder.
        foreach (var decoder in new[] { CodecUsage.Windows, CodecUsage.WelroVo })
        {
            WelroVo.Codecs.JpegLossy.DecompressionType = decoder;
            var ds = Read(File.ReadAllBytes(compressed));
            Assert.Equal(syntax, ds.OriginalTS);
            Assert.NotNull(ds.GetPixelStream(1));
            AssertFrames(PixelTests.Samples(bits, planes), ds, bits, tolerance);
        }
        WelroVo.Codecs.JpegLossy.DecompressionType = CodecUsage.Windows;
    }

    [Fact]
    public void ChangeToDecompressed_And_DecompressAll_GiveNativePixels()
    {
        byte[] stored = PixelTests.Samples(16, 1);
        var ds = Read(Write(PixelTests.InMemory(16, 1, 0), TransferSyntaxes.RLELossless));
        ds.DecompressAll();
        AssertFrames(stored, ds, 16, 0);

        // The static helper decodes one compressed frame into a caller's array.
        Assert.Contains(TransferSyntaxes.RLELossless, WelroVo.Codecs.CodecGlobal.AvailableTransferSyntaxes(true, true));
        var pixels = new ushort[PixelTests.Width * PixelTests.Height];
        WelroVo.Codecs.CodecGlobal.Decompress(ds.GetPixelStream(2), pixels, new System.Drawing.Size(PixelTests.Width, PixelTests.Height), 16, 1, TransferSyntaxes.RLELossless);
        Assert.Equal(PixelTests.Frame(stored, 2), pixels.SelectMany(BitConverter.GetBytes));

        ds.ChangeToDecompressed();
        Assert.False(Utils.IsEncapsulated(ds.OriginalTS));
        Assert.Null(ds.GetPixelStream(1));
        AssertFrames(stored, ds, 16, 0);
    }

    /// <summary>Pixel data set as a stream per frame, native or compressed, is read from those streams.</summary>
    [Fact]
    public void SetPixelData_ReadsFramesFromTheGivenStreams()
    {
        byte[] stored = PixelTests.Samples(16, 1);
        var native = PixelTests.InMemory(16, 1, 0);
        native.SetPixelData(TransferSyntaxes.ExplicitVRLittleEndian, frame => new MemoryStream(PixelTests.Frame(stored, frame)));
        AssertFrames(stored, native, 16, 0);

        var rle = Read(Write(PixelTests.InMemory(16, 1, 0), TransferSyntaxes.RLELossless));
        var compressed = PixelTests.InMemory(16, 1, 0);
        compressed.SetPixelData(TransferSyntaxes.RLELossless, frame => rle.GetPixelStream(frame));
        Assert.Equal(TransferSyntaxes.RLELossless, compressed.OriginalTS);
        AssertFrames(stored, compressed, 16, 0);
    }

    /// <summary>A 32-bit bottom-up TGA of the first frame of the RGB samples.</summary>
    static byte[] Tga(byte[] rgb)
    {
        var tga = new List<byte> { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, PixelTests.Width, 0, PixelTests.Height, 0, 32, 0 };
        for (int y = PixelTests.Height - 1; y >= 0; y--)
            for (int x = 0; x < PixelTests.Width; x++)
            {
                int i = (y * PixelTests.Width + x) * 3;
                tga.AddRange(new[] { rgb[i + 2], rgb[i + 1], rgb[i], (byte)255 });
            }
        return tga.ToArray();
    }

    /// <summary>A run-length coded, top-left origin 32-bit TGA imports to the same RGB pixels.</summary>
    [Fact]
    public void Tga_RleTopLeft_Imports()
    {
        byte[] rgb = PixelTests.Frame(PixelTests.Samples(8, 3), 1);
        var tga = new List<byte> { 0, 0, 10, 0, 0, 0, 0, 0, 0, 0, 0, 0, PixelTests.Width, 0, PixelTests.Height, 0, 32, 0x20 };
        for (int i = 0; i < rgb.Length; i += 3)
        {
            // Each row: a repeat packet of one pixel, then one raw packet of the rest.
            int x = i / 3 % PixelTests.Width;
            if (x < 2)
                tga.Add(x == 0 ? (byte)0x80 : (byte)(PixelTests.Width - 2));
            tga.AddRange(new[] { rgb[i + 2], rgb[i + 1], rgb[i], (byte)255 });
        }
        var ds = new DicomDataSet();
        ds.ImportInternal(new MemoryStream(tga.ToArray()), "TGA");
        Assert.Equal(rgb, ds.GetRawFrame(1, false));
    }

    [Fact]
    public void Import_PicturesAndDocuments_AndExportBack()
    {
        // The public Import checks the Read licence first.
        Assert.Equal(599, Assert.Throws<DicomException>(() => new DicomDataSet().Import(new MemoryStream(new byte[4]), "PDF")).Code);

        // JPEG: the JPEG dcmtk writes for the first frame is kept as it is and decodes.
        byte[] rgb = PixelTests.Frame(PixelTests.Samples(8, 3), 1);
        string source = PixelTests.DcmtkFile(8, 3, 0), compressed = source + ".c.dcm";
        DataSetTests.Run("dcmcjpeg", "+eb", source, compressed);
        var jpeg = new MemoryStream();
        Read(File.ReadAllBytes(compressed)).GetPixelStream(1).CopyTo(jpeg);
        var fromJpeg = new DicomDataSet();
        fromJpeg.ImportInternal(new MemoryStream(jpeg.ToArray()), "JPG");
        Assert.Equal(TransferSyntaxes.JPEGBaseline, fromJpeg.OriginalTS);
        Assert.Equal(PixelTests.Width, fromJpeg[Keyword.Columns].GetFirstUInt16());
        Assert.InRange(MaxError(rgb, fromJpeg.GetRawFrame(1, false), 8), 0, 8);

        // TGA (32-bit, bottom-up) gives the RGB pixels.
        var fromTga = new DicomDataSet();
        fromTga.ImportInternal(new MemoryStream(Tga(rgb)), "TGA");
        Assert.Equal(rgb, fromTga.GetRawFrame(1, false));

        // PGC: a PGX header, then big-endian 12-bit samples.
        byte[] mono = PixelTests.Frame(PixelTests.Samples(16, 1), 1);
        var pgx = new List<byte>(System.Text.Encoding.ASCII.GetBytes($"PG ML + 12 {PixelTests.Width} {PixelTests.Height}\n"));
        for (int i = 0; i < mono.Length; i += 2)
            pgx.AddRange(new[] { mono[i + 1], mono[i] });
        var fromPgc = new DicomDataSet();
        fromPgc.ImportInternal(new MemoryStream(pgx.ToArray()), "PGC");
        Assert.Equal(12, fromPgc.BitsStored);
        Assert.Equal(mono, fromPgc.GetRawFrame(1, false));

        // Pictures export as pictures: the JPEG export of the imported TGA reads back as a JPEG.
        var exported = new MemoryStream();
        fromTga.Export(exported, "JPG", 95);
        var again = new DicomDataSet();
        again.ImportInternal(new MemoryStream(exported.ToArray()), "JPG");
        Assert.Equal(PixelTests.Height, again[Keyword.Rows].GetFirstUInt16());

        // Documents are wrapped unchanged with their SOP class and exported back byte for byte.
        foreach (var (format, sopClass) in new[] { ("PDF", SOPClasses.EncapsulatedPDF), ("CDA", SOPClasses.EncapsulatedCDA), ("STL", SOPClasses.EncapsulatedSTL) })
        {
            byte[] document = System.Text.Encoding.ASCII.GetBytes(format + " document body");
            var ds = new DicomDataSet();
            ds.ImportInternal(new MemoryStream(document), format);
            Assert.Equal((string)sopClass, ds[Keyword.SOPClassUID].String);
            var back = new MemoryStream();
            ds.Export(back, format, null);
            Assert.Equal(document, back.ToArray().Take(document.Length));
        }
    }
    /// <summary>The offsets of the RLE segments a frame does not use are 0 (PS3.5 G.5), even when the pooled buffer held old data.</summary>
    [Fact]
    public void Rle_UnusedSegmentOffsets_AreZero()
    {
        var pool = System.Buffers.ArrayPool<byte>.Shared;
        var used = Enumerable.Range(0, 64).Select(_ => pool.Rent(64 + 4 * PixelTests.Width * PixelTests.Height)).ToList();
        used.ForEach(junk => { Array.Fill(junk, (byte)0xFF); pool.Return(junk); });
        byte[] file = Write(PixelTests.InMemory(16, 1, 0), TransferSyntaxes.RLELossless);

        byte[] header = { 2, 0, 0, 0, 64, 0, 0, 0 };
        int start = file.AsSpan().IndexOf(header);
        Assert.True(start > 0);
        Assert.All(file.AsSpan(start + 12, 52).ToArray(), b => Assert.Equal(0, b));
    }

    /// <summary>16-bit samples coded as a single RLE segment, their bytes in stored order, decode to those samples.</summary>
    [Fact]
    public void Rle_16BitInOneSegment_Decodes()
    {
        byte[] frame = PixelTests.Frame(PixelTests.Samples(16, 1), 1);
        var rle = new List<byte>(BitConverter.GetBytes(1));
        rle.AddRange(BitConverter.GetBytes(64));
        rle.AddRange(new byte[56]);
        foreach (var literal in frame.Chunk(128))
        {
            rle.Add((byte)(literal.Length - 1));
            rle.AddRange(literal);
        }
        var pixels = new ushort[PixelTests.Width * PixelTests.Height];
        WelroVo.Codecs.CodecGlobal.Decompress(new MemoryStream(rle.ToArray()), pixels, new System.Drawing.Size(PixelTests.Width, PixelTests.Height), 16, 1, TransferSyntaxes.RLELossless);
        Assert.Equal(frame, pixels.SelectMany(BitConverter.GetBytes));
    }
}
