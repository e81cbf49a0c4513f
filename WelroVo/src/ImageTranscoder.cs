/*
 * Decides whether pixel frames must be re-encoded between the frame reader's syntax (TargetSyntax)
 * and another syntax (SourceSyntax), and records the outcome in public fields. Prepare takes
 * SourceSyntax from the stream and also forces re-encoding for data sets flagged as possibly bad
 * JPEG-LS or JPEG lossless. Retarget repeats the syntax comparison for a given syntax, without a
 * stream.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.UIDs;

internal class ImageTranscoder
{
	internal DicomStreamBase Context;

	public bool ChangeLossyUids;
	public bool ChangeLossyAttributes;
	public bool RequiresTranscode;
	public bool IsSourceLossy;
	public bool IsTargetLossy;
	public ICompressor Compressor;
	public string TargetSyntax;
	public string SourceSyntax;

	private Func<int, Stream> frameStreamProvider;

	internal Func<int, Stream> FrameStreamProvider
	{
		get
		{
			return this.frameStreamProvider;
		}
		set
		{
			this.frameStreamProvider = value;
		}
	}

	public void Prepare(FrameReader pixels, DicomStreamBase stream, DicomDataSet dataSet)
	{
		if (pixels == null)
		{
			return;
		}
		this.ChangeLossyUids = stream.WriteOptions().ChangeLossyUIDs;
		this.ChangeLossyAttributes = stream.WriteOptions().ChangeLossyAttributes;
		this.TargetSyntax = pixels.TransferSyntaxUid;
		this.SourceSyntax = stream.TransferSyntax;
		Context = stream;
		this.RequiresTranscode = !DicomMediaUtilities.AreCompatibleSyntaxes(this.TargetSyntax, this.SourceSyntax);
		// This is true only for a data set flagged as possibly bad JPEG-LS when the reader's
		// syntax is JPEG-LS lossless, so even compatible syntaxes are transcoded in that case.
		bool flag = DicomDataSet.IsPossibleBadLSJpeg(dataSet) ? (this.TargetSyntax == TransferSyntaxes.JPEGLSLossless) : false;
		this.RequiresTranscode = ((this.RequiresTranscode || flag));
		// Reading frame 1 lets the fragment codec report whether it needs a rebuild. This check
		// runs only for compatible JPEG lossless syntaxes whose decompressor is JpegLossless.
		if (!this.RequiresTranscode && this.TargetSyntax == TransferSyntaxes.JPEGLossless && (JpegLossless.CheckForBadCompression || DicomDataSet.IsPossibleBadJpeg(dataSet)) && dataSet.GetDecompressor(this.TargetSyntax, 1, true) is JpegLossless)
		{
			pixels.ReadFrame(1, dataSet, null, true);
			if ((dataSet.Pixels as FragmentCodec).NeedsRebuild)
			{
				this.RequiresTranscode = true;
			}
		}
		if (!this.RequiresTranscode)
		{
			return;
		}
		// These flags are set only when a transcode is required; otherwise they keep earlier
		// values.
		this.IsSourceLossy = Utils.IsEncapsulated(this.SourceSyntax);
		this.IsTargetLossy = Utils.IsEncapsulated(this.TargetSyntax);
		if (!this.IsSourceLossy)
		{
			return;
		}
		this.Compressor = CodecGlobal.GetCompressor(CodecOperation.Compress, stream.TransferSyntax, true);
		// For example, 16 stored bits against a maximum of 12 throws error 507.
		if (dataSet.BitsStored > this.Compressor.MaximumBits)
		{
			throw new DicomException(stream, 507, dataSet.BitsStored, this.SourceSyntax, this.Compressor.MaximumBits);
		}
		if (dataSet.BitsAllocated == 1)
		{
			throw new DicomException(710);
		}
	}

	public void Retarget(FrameReader pixels, string transferSyntax)
	{
		if (pixels == null)
		{
			return;
		}
		// ChangeLossyAttributes keeps the value from the last Prepare.
		this.ChangeLossyUids = false;
		this.TargetSyntax = pixels.TransferSyntaxUid;
		this.SourceSyntax = transferSyntax;
		Context = null;
		this.RequiresTranscode = !DicomMediaUtilities.AreCompatibleSyntaxes(this.TargetSyntax, this.SourceSyntax);
		if (!this.RequiresTranscode)
		{
			return;
		}
		this.IsSourceLossy = Utils.IsEncapsulated(this.SourceSyntax);
		this.IsTargetLossy = Utils.IsEncapsulated(this.TargetSyntax);
		// Unlike Prepare, this method runs no bit-depth or bits-allocated checks.
		if (this.IsSourceLossy)
		{
			this.Compressor = CodecGlobal.GetCompressor(CodecOperation.Compress, this.SourceSyntax, true);
		}
	}
}
