using WelroVo;
using WelroVo.Internal;

/// <summary>
/// Uncompressed view of another pixel store (e.g. compressed data being written in a native
/// syntax): frames come from the source reader, rescaled or redrawn when the context asks for it.
/// </summary>
internal class DecompressedFrameReader : FrameWriterBase, FrameReader.IFrameContextProvider
{
	internal FrameReader.FrameContext context = new FrameReader.FrameContext();

	internal DecompressedFrameReader(FrameReader src, DicomDataSet parent, string SourceTS)
	{
		context.Reader = src;
		context.DataSet = parent;
	}

	internal override CVRType ValueRepresentation
	{
		get
		{
			return context.DataSet.BitsAllocated <= 8 ? CVRType.OB : CVRType.OW;
		}
	}

	public FrameReader.FrameContext GetContext()
	{
		return context;
	}

	internal override FrameReader Clone(bool deep)
	{
		throw new DicomException(109);
	}

	internal override uint WriteFrame(DicomStreamBase a, ProcessPhase d, DicomDataSet parent, uint len)
	{
		return TransferFrames(a, d, parent);
	}

	internal override uint GetFragmentCount(DicomDataSet parent)
	{
		if (context.DataSet.BitsAllocated <= 8)
			return 1;
		else
			return 2;
	}

	internal override void ReleaseFrame(int i, DicomDataSet parent)
	{
		context.Reader.ReleaseFrame(i, parent);
	}

	internal override uint ComputeFrameLength(DicomDataSet parent, string TransferSyntax)
	{
		long per;
		// Bit-packed data (e.g. 1 bit allocated) is counted in bits and rounded up to even bytes.
		if ((parent.BitsAllocated & 7) != 0)
			per = ((parent.BasicExpandedFrameLengthInBits * parent.FrameCount + 15) / 8) & (~1);
		else
			per = parent.NativeFrameLength * parent.FrameCount;

		if (per >= 4294967296L)
			throw new DicomException(706);

		return (uint)((per + 1) & (~1));
	}

	internal override string GetPhotometricInterpretation(DicomDataSet parent)
	{
		return context.GetInterpretation(parent);
	}

	internal override DecodedFrame ReadFrame(int frame, DicomDataSet parent, PixelRequest request, bool Cache)
	{
		return ReadPixelFrame(frame, parent, request, context);
	}

	internal override long GetFrameSize(DicomDataSet Parent)
	{
		return context.Reader.GetFrameSize(context.DataSet);
	}
}
