/*
 * Supplies default behaviour for a codec that acts as both compressor and decompressor, leaving
 * only Compress and Decompress to subclasses. The bit limit and planar-configuration flag are
 * fixed at construction and exposed through overridable properties. Requests always cover the full
 * area at zoom 1 for all planes, and report the whole image as downloaded.
 */
using System.Collections.Generic;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo.Codecs
{
	/// <summary>
	/// Base of the codecs that decode a whole frame in one go (no progressive download): the
	/// request asked for is the request served, and it is complete once decoded.
	/// </summary>
	public abstract class SimpleCodec : ICompressor, IDecompressor
	{
		private readonly int maximumBits;
		private readonly bool needsPlanarConfigTransform;

		protected SimpleCodec(int maximumBits, bool needsPlanarConfigTransform)
		{
			this.maximumBits = maximumBits;
			this.needsPlanarConfigTransform = needsPlanarConfigTransform;
		}

		public virtual int MaximumBits => maximumBits;

		public virtual bool NeedsPlanarConfigTransform => needsPlanarConfigTransform;

		public abstract void Compress(CompressionArguments args);

		public abstract void Decompress(DecompressionArguments args);

		public virtual void PrepareFunction(ModificationArguments ModificationArguments)
		{
		}

		public virtual object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
		{
			object quality = null;
			// A null map or a missing transfer syntax both give null, since TryGetValue writes the
			// default on a miss.
			qmap?.TryGetValue(TransferSyntax, out quality);
			return quality;
		}

		public virtual string DecompressedPhotometricInterpretation(DicomDataSet parent)
		{
			return "";
		}

		public virtual PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
		{
			return new PixelRequest(PixelRequest.FullArea, 1f, Sync, Frame, parent.Planes);
		}

		public virtual DecompressStatus DecompressState(PixelRequest Request)
		{
			return DecompressStatus.None;
		}

		public virtual ProgressiveStatus DownloadStatus(PixelRequest Request)
		{
			return ProgressiveStatus.WholeImage;
		}

		public virtual int CalculatedFrameCount()
		{
			// int.MaxValue places no limit on the frame count.
			return int.MaxValue;
		}

		public object LockObject()
		{
			// Callers that lock on this share one lock per codec instance.
			return this;
		}
	}
}
