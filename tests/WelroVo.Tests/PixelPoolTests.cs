using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// The pool of frame buffers is shared by every thread: a larger buffer that another caller gave
/// back must not lengthen the next frame read.
/// </summary>
public class PixelPoolTests
{
    [Fact]
    public void RawFrame_AfterALargerBufferWasPooled_HasTheFrameLength()
    {
        // As when Jpeg2000Tests' 61x37 RGB frame is released on another thread.
        new PixelBuffer<byte>(6771).Dispose();
        using var file = new MemoryStream();
        PixelTests.InMemory(16, 1, 0).WriteToStreamInternal(file, true, UIDs.TransferSyntaxes.RLELossless, null, null, null);
        var ds = new DicomDataSet();
        ds.ReadInternal(new MemoryStream(file.ToArray()), new ReadBehaviours());
        Assert.Equal(PixelTests.Frame(PixelTests.Samples(16, 1), 1), ds.GetRawFrame(1, false));
    }
}
