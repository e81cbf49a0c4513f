/*
 * Serves frames from a frame source instead of from encoded fragments, reporting RGB and offering
 * no fragment stream.
 */
using WelroVo;
using WelroVo.Internal;

class FrameSourceReader : FragmentCodec
{
    private readonly WelroVo.Internal.IFrameSource _frameSource;
    internal FrameSourceReader(WelroVo.Internal.IFrameSource frameSource) : base(DicomUid.FromString("IMPORT"))
    {
        _frameSource = frameSource;
    }

    internal override DecodedFrame ReadFrame(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request, bool cache)
    {
        var buffer = CreateFrameBuffer(dataSet, request);
        // Frame numbers are one-based here, but the source is given a zero-based index plus the
        // data set's frame count.
        _frameSource.ReadFrame(frame - 1, buffer.Data, dataSet.FrameCount);
        return new DecodedFrame(buffer, dataSet, request);
    }

    internal override string GetPhotometricInterpretation(WelroVo.DicomDataSet dataSet)
    {
        return "RGB";
    }

    internal override int GetFragmentIndex(int frame)
    {
        return frame - 1;
    }

    internal override FrameReader Clone(bool deep)
    {
        // Both shallow and deep clones get a new reader over a clone of the source.
        return new FrameSourceReader(_frameSource.Clone());
    }

    internal override System.IO.Stream GetFragmentStream(int frame, WelroVo.DicomDataSet dataSet)
    {
        return null;
    }
}
