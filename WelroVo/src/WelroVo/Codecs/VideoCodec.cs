/*
 * Decompression-only codec that reads frames from an IFrameSource and takes its frame count from
 * that source. Compress always throws, and the output is always reported as RGB.
 */
using System;
using WelroVo.Internal;

namespace WelroVo.Codecs
{
	public class VideoCodec : SimpleCodec
	{
	    private readonly IFrameSource _source;
		public VideoCodec(IFrameSource source) : base(8, false)
		{
		    _source = source;
		}

	    public override void Compress(CompressionArguments args)
	    {
	        throw new NotSupportedException();
	    }

	    public override void Decompress(DecompressionArguments args)
	    {
	        // Passes Frame minus one, so frame 1 is read at source index 0; the destination array
	        // and frame count pass through unchanged.
	        _source.ReadFrame(args.Frame - 1, args.DestinationArray, args.FrameCount);
	    }

	    public override string DecompressedPhotometricInterpretation(DicomDataSet parent)
	    {
	        return "RGB";
	    }

	    public override int CalculatedFrameCount()
	    {
	        return _source.CalculatedNumberOfFrames();
	    }
	}
}
