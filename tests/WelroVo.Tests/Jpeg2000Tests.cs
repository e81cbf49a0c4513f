/*
 * Tests of JPEG 2000 coding in the library, checked both ways. Synthetic images built as data sets
 * are written, read back and decoded. OpenJPEG's command-line tools make codestreams from Netpbm
 * files of the same samples and decode what the library exports. Image supplies both the data set
 * and the expected samples, and Frame returns frame 1 in the same element type, so results compare
 * with Assert.Equal.
 */
using System.Diagnostics;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.UIDs;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// JPEG 2000: lossless and lossy both ways, codestreams of OpenJPEG (Debian
/// libopenjp2-tools) decoded, JP2/J2K import and export.
/// </summary>
public class Jpeg2000Tests
{
    /// <summary>A ramp with some noise, 8 bits in bytes, more in ushorts.</summary>
    internal static DicomDataSet Image(int width, int height, int samples, int bits, out Array pixels, string uid = "1.2.826.0.1.3680043.2.1143.4.1")
    {
        // The fixed seed makes the noise repeatable, so the OpenJPEG tests can call Image just for
        // its samples.
        var random = new Random(7);
        int n = width * height * samples, max = (1 << bits) - 1;
        // i / samples is the pixel index, so all samples of a pixel share the ramp but get their
        // own noise. For 8 bits at 61 by 37: column 10 gives 10 * (255 / 61) = 40, row 3 gives 3 *
        // (255 / 37 / 3) = 6, plus noise 0 to 16; the mask wraps any sum above max.
        var values = Enumerable.Range(0, n).Select(i => ((i / samples % width) * (max / width) + (i / samples / width) * (max / height / 3) + random.Next(max / 16 + 1)) & max).ToArray();
        // The array type follows BitsAllocated below: byte for 8 bits, ushort for 9 to 16.
        pixels = bits <= 8 ? values.Select(v => (byte)v).ToArray() : values.Select(v => (ushort)v).ToArray();
        return new DicomDataSet
        {
            { Keyword.SOPClassUID, "1.2.840.10008.5.1.4.1.1.7" },
            { Keyword.SOPInstanceUID, uid },
            { Keyword.SamplesPerPixel, samples },
            { Keyword.PhotometricInterpretation, samples == 1 ? "MONOCHROME2" : "RGB" },
            { Keyword.PlanarConfiguration, 0 },
            { Keyword.Rows, height },
            { Keyword.Columns, width },
            { Keyword.BitsAllocated, bits <= 8 ? 8 : 16 },
            { Keyword.BitsStored, bits },
            { Keyword.HighBit, bits - 1 },
            { Keyword.PixelRepresentation, 0 },
            { Keyword.PixelData, pixels },
        };
    }

    /// <summary>Frame 1 decoded, in bytes or ushorts as stored.</summary>
    internal static Array Frame(DicomDataSet ds)
    {
        byte[] bytes = ds.Pixels.ConvertFrame(1, ds, null, true).GetBytes();
        if (ds.BitsAllocated <= 8)
            return bytes;
        // The decoded bytes are reinterpreted in machine byte order as ushorts, so they compare
        // element by element with Image's ushort samples.
        var words = new ushort[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, words, 0, bytes.Length);
        return words;
    }

    /// <summary>Written in a transfer syntax (behind Write's licence check) and read back.</summary>
    internal static DicomDataSet WriteAndRead(DicomDataSet ds, string transferSyntax, object quality)
    {
        var stream = new MemoryStream();
        ds.WriteToStreamInternal(stream, true, transferSyntax, quality, null, null);
        // Rewinds the stream; the write left it at the end, so reading would find nothing.
        stream.Position = 0;
        var back = new DicomDataSet();
        back.ReadInternal(stream, null);
        return back;
    }

    internal static void Run(string tool, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardError = true })!;
        // Standard error is read to the end before waiting, so a tool that fills the pipe cannot
        // block.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, tool + ": " + error);
    }

    /// <summary>Writes the pixels as a PGM/PPM file, the input opj_compress reads.</summary>
    internal static string Netpbm(Array pixels, int width, int height, int samples, int bits)
    {
        // A fresh GUID name keeps the files of concurrently run tests apart.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + (samples == 1 ? ".pgm" : ".ppm"));
        // The maxval is (1 << bits) - 1, for example 4095 for 12 bits; above 255, Netpbm stores
        // two bytes per sample, most significant first, which the next line writes.
        var header = System.Text.Encoding.ASCII.GetBytes($"P{(samples == 1 ? 5 : 6)}\n{width} {height}\n{(1 << bits) - 1}\n");
        var body = pixels is byte[] b ? b : ((ushort[])pixels).SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();
        File.WriteAllBytes(file, header.Concat(body).ToArray());
        return file;
    }

    static DicomDataSet Import(string file, string format)
    {
        var ds = new DicomDataSet();
        // The importer is taken straight from CodecGlobal rather than through DicomDataSet.Import.
        Assert.True(CodecGlobal.GetImporter(format, false).Import(new ImportArguments(ds, new MemoryStream(File.ReadAllBytes(file)), format)));
        return ds;
    }

    [Theory]
    [InlineData(8, 1)]
    [InlineData(12, 1)]
    [InlineData(16, 1)]
    [InlineData(8, 3)]
    public void Lossless_RoundTripGivesTheExactPixels(int bits, int samples)
    {
        // Odd sizes make sure edges that do not fill a whole block still round-trip.
        var ds = Image(61, 37, samples, bits, out Array pixels);
        var back = WriteAndRead(ds, TransferSyntaxes.JPEG2000Lossless, null);
        Assert.Equal(TransferSyntaxes.JPEG2000Lossless, back.OriginalTS);
        Assert.Equal(pixels, Frame(back));
    }

    [Fact]
    public void Lossy_AtFiveToOneStaysWithinSixGreyLevelsRms()
    {
        // Small enough that the coarsest bands are single-sample code blocks.
        var ds = Image(40, 30, 1, 8, out Array pixels);
        var back = WriteAndRead(ds, TransferSyntaxes.JPEG2000Lossy, 5);
        // Quality 5 asks for 5:1; the test requires the frame to be smaller than a third of the
        // raw samples.
        Assert.True(back.GetPixelStream(1).Length < pixels.Length / 3);
        var decoded = (byte[])Frame(back);
        double rms = Math.Sqrt(decoded.Select((v, i) => Math.Pow(v - ((byte[])pixels)[i], 2)).Average());
        // The lower bound of 0.1 makes sure the coding really lost something.
        Assert.InRange(rms, 0.1, 6);
    }

    [Theory]
    [InlineData(3, 8, "-p RPCL -r 40,10,1 -b 32,32", 0)]
    [InlineData(1, 12, "-M 63 -n 4", 0)]
    [InlineData(3, 8, "-I -r 8", 1)]
    [InlineData(1, 8, "-t 21,19 -n 3 -c [16,8],[16,8],[16,8]", 0)] // tiles at odd origins, non-square precincts
    [InlineData(3, 8, "-t 21,19 -n 3 -I -r 8", 1)]
    public void OpenJpegCodestream_DecodesToItsSourcePixels(int samples, int bits, string options, int tolerance)
    {
        Image(53, 41, samples, bits, out Array pixels);
        string source = Netpbm(pixels, 53, 41, samples, bits), j2k = source + ".j2k", ppm = source + ".out.ppm";
        Run("opj_compress", $"-i {source} -o {j2k} {options}");
        if (tolerance > 0) // lossy: within a grey level of what OpenJPEG decodes
        {
            Run("opj_decompress", $"-i {j2k} -o {ppm}");
            // The last pixels.Length bytes skip the PPM header; the lossy cases are all 8-bit, so
            // bytes and samples match one for one.
            pixels = File.ReadAllBytes(ppm)[^pixels.Length..];
        }
        var decoded = Frame(Import(j2k, "J2K"));
        for (int i = 0; i < pixels.Length; i++)
            Assert.InRange(Convert.ToInt32(decoded.GetValue(i)) - Convert.ToInt32(pixels.GetValue(i)), -tolerance, tolerance);
    }

    [Fact]
    public void Jp2Import_ExportsBackAsACodestreamOpenJpegDecodes()
    {
        Image(40, 30, 1, 8, out Array pixels);
        string source = Netpbm(pixels, 40, 30, 1, 8), jp2 = source + ".jp2", j2k = source + ".j2k", pgm = source + ".out.pgm";
        Run("opj_compress", $"-i {source} -o {jp2} -n 3");
        var ds = Import(jp2, "JP2");
        Assert.Equal(new System.Drawing.Size(40, 30), ds.Size);
        Assert.Equal(pixels, Frame(ds));

        // The imported image is exported as a bare codestream for opj_decompress to read.
        File.WriteAllBytes(j2k, ds.Export("J2K", (object)null));
        Run("opj_decompress", $"-i {j2k} -o {pgm}");
        // The last bytes of the PGM, after its header, must be the source samples exactly.
        Assert.Equal((byte[])pixels, File.ReadAllBytes(pgm)[^pixels.Length..]);
    }
}
