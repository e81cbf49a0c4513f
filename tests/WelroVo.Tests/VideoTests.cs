using System.Diagnostics;
using WelroVo.Codecs;
using WelroVo.UIDs;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// Video: MPEG-2 import keeps the stream, export gives it back, and frames decode through
/// the stand-in adapter in stubs/video-adapter (Debian ffmpeg).
/// </summary>
public class VideoTests
{
    [Fact]
    public void Mpeg2Import_ExportsTheSameBytesAndItsFramesDecode()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".m2v"), raw = file + ".rgb";
        Jpeg2000Tests.Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=64x48:rate=10 -frames:v 5 -c:v mpeg2video -f mpeg2video {file}");
        Jpeg2000Tests.Run("ffmpeg", $"-v error -i {file} -f rawvideo -pix_fmt rgb24 {raw}");
        byte[] video = File.ReadAllBytes(file), frames = File.ReadAllBytes(raw);

        var ds = new DicomDataSet();
        Assert.True(CodecGlobal.GetImporter("MPEG", false).Import(new ImportArguments(ds, new MemoryStream(video), "MPEG")));
        Assert.Equal(TransferSyntaxes.MPEG2, ds.OriginalTS);
        Assert.Equal(5, ds.FrameCount);

        Assert.Equal(video, ds.Export("MPG", (object)null));
        Assert.Equal(frames[..(64 * 48 * 3)], Jpeg2000Tests.Frame(ds));
    }

    /// <summary>A 3-frame image exported to MP4 and animated GIF reads back as 3 frames of its size.</summary>
    [Fact]
    public void MultiFrameImage_ExportsToMp4AndAnimatedGif()
    {
        var ds = PixelTests.InMemory(8, 1, 0);
        foreach (var format in new[] { "MP4", "v-gif" })
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + format);
            File.WriteAllBytes(file, ds.Export(format, (object)null));
            var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -count_frames -show_entries stream=nb_read_frames,width,height -of csv=p=0 {file}") { RedirectStandardOutput = true })!;
            Assert.Equal($"{PixelTests.Width},{PixelTests.Height},{PixelTests.Frames}", probe.StandardOutput.ReadToEnd().Trim());
        }
    }
}
