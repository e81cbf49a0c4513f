using WelroVo.Enums;
using WelroVo.UIDs;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// Pixel storage: the frames of uncompressed multi-frame images, read from dcmtk files and built
/// in memory, give back the stored values.
/// </summary>
public class PixelTests
{
    internal const int Width = 16, Height = 12, Frames = 3;

    /// <summary>
    /// Smooth sample values, different in every frame and plane, laid out interleaved (planar 0)
    /// or plane by plane (planar 1).
    /// </summary>
    internal static byte[] Samples(int bits, int planes, int planar = 0)
    {
        int size = bits / 8, index = 0;
        var bytes = new byte[Width * Height * planes * Frames * size];
        for (int f = 0; f < Frames; f++)
            for (int outer = 0; outer < (planar == 1 ? planes : 1); outer++)
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                        for (int inner = 0; inner < (planar == 1 ? 1 : planes); inner++)
                        {
                            int p = outer + inner;
                            int value = bits == 8 ? x * 3 + y * 5 + f * 20 + p * 40 : x * 60 + y * 90 + f * 300 + 7;
                            if (bits == 8)
                                bytes[index++] = (byte)value;
                            else
                            {
                                BitConverter.GetBytes((ushort)value).CopyTo(bytes, index);
                                index += 2;
                            }
                        }
        return bytes;
    }

    internal static string Header(int bits, int planes, int planar) =>
        $@"(0008,0016) UI =SecondaryCaptureImageStorage
(0008,0018) UI [1.2.3.4.5.{bits}.{planes}.{planar}]
(0028,0002) US {planes}
(0028,0004) CS [{(planes == 3 ? "RGB" : "MONOCHROME2")}]
{(planes == 3 ? $"(0028,0006) US {planar}\n" : "")}(0028,0008) IS [{Frames}]
(0028,0010) US {Height}
(0028,0011) US {Width}
(0028,0100) US {bits}
(0028,0101) US {(bits == 8 ? 8 : 12)}
(0028,0102) US {(bits == 8 ? 7 : 11)}
(0028,0103) US 0
";

    /// <summary>The same image built in memory through AddPixelData.</summary>
    internal static DicomDataSet InMemory(int bits, int planes, int planar)
    {
        var ds = new DicomDataSet
        {
            { Keyword.SOPClassUID, (string)SOPClasses.SecondaryCapture },
            { Keyword.SOPInstanceUID, "1.2.3.4.6" },
            { Keyword.SamplesPerPixel, planes },
            { Keyword.PhotometricInterpretation, planes == 3 ? "RGB" : "MONOCHROME2" },
            { Keyword.NumberOfFrames, Frames },
            { Keyword.Rows, Height },
            { Keyword.Columns, Width },
            { Keyword.BitsAllocated, bits },
            { Keyword.BitsStored, bits == 8 ? 8 : 12 },
            { Keyword.HighBit, bits == 8 ? 7 : 11 },
            { Keyword.PixelRepresentation, 0 },
        };
        if (planes == 3)
            ds.Add(Keyword.PlanarConfiguration, planar);
        ds.AddPixelData(Samples(bits, planes, planar), TransferSyntaxes.ExplicitVRLittleEndian);
        return ds;
    }

    /// <summary>A Part 10 file dump2dcm writes from a dump and a raw pixel file.</summary>
    internal static string DcmtkFile(int bits, int planes, int planar)
    {
        string dir = Directory.CreateTempSubdirectory("pixels").FullName;
        File.WriteAllBytes(Path.Combine(dir, "pixels.raw"), Samples(bits, planes, planar));
        string vr = bits == 8 ? "OB" : "OW";
        File.WriteAllText(Path.Combine(dir, "in.dump"), Header(bits, planes, planar) + $"(7fe0,0010) {vr} ={Path.Combine(dir, "pixels.raw")}\n");
        string file = Path.Combine(dir, "in.dcm");
        DataSetTests.Run("dump2dcm", "--write-file", "--write-xfer-little", Path.Combine(dir, "in.dump"), file);
        return file;
    }

    internal static DicomDataSet Read(string file)
    {
        var ds = new DicomDataSet();
        using var stream = new MemoryStream(File.ReadAllBytes(file));
        ds.ReadInternal(stream, new ReadBehaviours());
        return ds;
    }

    internal static byte[] Frame(byte[] all, int frame) =>
        all.Skip((frame - 1) * (all.Length / Frames)).Take(all.Length / Frames).ToArray();

    [Theory]
    [InlineData(8, 1, 0)]
    [InlineData(16, 1, 0)]
    [InlineData(8, 3, 0)]
    [InlineData(8, 3, 1)]
    public void Frames_OfUncompressedMultiFrame_GiveTheStoredValues(int bits, int planes, int planar)
    {
        byte[] stored = Samples(bits, planes, planar);
        foreach (var ds in new[] { Read(DcmtkFile(bits, planes, planar)), InMemory(bits, planes, planar) })
        {
            Assert.Equal(Frames, ds.FrameCount);
            for (int frame = 1; frame <= Frames; frame++)
                Assert.Equal(Frame(stored, frame), ds.GetRawFrame(frame, false));
            // Uncompressed data has no fragment stream.
            Assert.Null(ds.GetPixelStream(1));
        }
    }

    /// <summary>
    /// A file read with the file kept open leaves the pixels there and reads each frame on demand,
    /// through the offset table when there is one and fragment by fragment when it is empty.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("dcmcrle")]
    [InlineData("dcmcjpeg", "+el")]
    [InlineData("dcmcjpeg", "+el", "-ot")]
    public void Frames_OfAFileKeptOpen_AreReadOnDemand(string tool, params string[] options)
    {
        string file = DcmtkFile(16, 1, 0);
        if (tool != null)
        {
            DataSetTests.Run(tool, options.Concat(new[] { file, file + ".c" }).ToArray());
            file += ".c";
        }
        var ds = new DicomDataSet();
        using var stream = File.OpenRead(file);
        ds.ReadInternal(stream, new ReadBehaviours { CloseFilesAfterReading = false });

        byte[] stored = Samples(16, 1);
        for (int frame = Frames; frame >= 1; frame--)
            Assert.Equal(Frame(stored, frame), ds.GetRawFrame(frame, false));
    }

    /// <summary>
    /// RLE pixels received to disk (copied to a file as they are read) give each frame back from
    /// there, also with an empty offset table, and the file holds them as Pixel Data that dcmdump reads.
    /// </summary>
    [Fact]
    public void Frames_ReceivedToDisk_WithAnEmptyOffsetTable_AreRead()
    {
        string file = DcmtkFile(16, 1, 0);
        DataSetTests.Run("dcmcrle", "-ot", file, file + ".c");
        var ds = new DicomDataSet();
        ds.SaveToFile(file + ".disk");
        ds.ReadInternal(new MemoryStream(File.ReadAllBytes(file + ".c")), new ReadBehaviours());

        byte[] stored = Samples(16, 1);
        for (int frame = 1; frame <= Frames; frame++)
            Assert.Equal(Frame(stored, frame), ds.GetRawFrame(frame, false));
        ds.WriteFiltered();
        Assert.Contains("(7fe0,0010) OB (PixelSequence #=4)", DataSetTests.Run("dcmdump", file + ".disk"));
    }

    /// <summary>Reading pixels received to disk counts the bytes of a non-empty offset table once.</summary>
    [Fact]
    public void ReceivedToDisk_CountsTheOffsetTableOnce()
    {
        var counted = new[] { "-ot", "+ot" }.Select(option =>
        {
            string file = DcmtkFile(16, 1, 0);
            DataSetTests.Run("dcmcrle", option, file, file + ".c");
            var ds = new DicomDataSet();
            ds.SaveToFile(file + ".disk");
            var reader = new StreamPixelData(new MemoryStream(File.ReadAllBytes(file + ".c")), false, ProcessPhase.Unset, false, null);
            return (long)reader.GetValueLength(ds, ProcessPhase.Unset);
        }).ToArray();
        // The two files differ only in the table: one 4-byte offset a frame.
        Assert.Equal(4 * Frames, counted[1] - counted[0]);
    }

    /// <summary>
    /// A 1-bit multi-frame file with an element after Pixel Data reads, and each frame gives its
    /// own bits (least significant bit first), one byte per pixel.
    /// </summary>
    [Fact]
    public void Frames_OfA1BitFile_WithAnElementAfterThePixels_AreRead()
    {
        string dir = Directory.CreateTempSubdirectory("pixels").FullName;
        byte[] bits = Enumerable.Range(0, Width * Height * Frames / 8).Select(i => (byte)(i * 37)).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "bits.raw"), bits);
        string header = Header(8, 1, 0).Replace("US 8", "US 1").Replace("US 7", "US 0");
        File.WriteAllText(Path.Combine(dir, "in.dump"), header + $"(7fe0,0010) OW ={Path.Combine(dir, "bits.raw")}\n(7fe1,0010) LO [TEST]\n(7fe1,1001) OB 01\\02\\03\\04\n");
        string file = Path.Combine(dir, "in.dcm");
        DataSetTests.Run("dump2dcm", "--write-file", "--write-xfer-little", Path.Combine(dir, "in.dump"), file);

        var ds = Read(file);
        for (int frame = 1; frame <= Frames; frame++)
        {
            int first = (frame - 1) * Width * Height;
            var expected = Enumerable.Range(first, Width * Height).Select(b => (byte)((bits[b / 8] >> (b % 8)) & 1)).ToArray();
            Assert.Equal(expected, ds.GetRawFrame(frame, false));
        }
    }

    /// <summary>Native 4:2:2 samples of all frames of a multi-frame image are taken and expanded.</summary>
    [Fact]
    public void Frames_SetAsNative422_AreExpanded()
    {
        var ds = InMemory(8, 3, 0);
        ds.SetString(Keyword.PhotometricInterpretation, "YBR_FULL_422");
        // Y0 Y1 Cb Cr for each pair of pixels.
        var native = new byte[Width * Height * 2 * Frames];
        for (int i = 0; i < native.Length; i += 4)
            new byte[] { (byte)(i / 4), (byte)(i / 4 + 1), 100, 150 }.CopyTo(native, i);
        ds.AddPixelData(native, TransferSyntaxes.ExplicitVRLittleEndian);
        for (int frame = 1; frame <= Frames; frame++)
        {
            int pair = (frame - 1) * Width * Height / 2;
            Assert.Equal(new byte[] { (byte)pair, 100, 150, (byte)(pair + 1), 100, 150 }, ds.GetRawFrame(frame, false).Take(6));
        }
    }
}
