using WelroVo.Internal;

namespace WelroVo
{
	/// <summary>
	/// Passes frame requests through to the source image unless the derivation has been modified.
	/// </summary>
	internal class CPixelDataUncompressedDerived : CPixelDataUncompressed, CPixelData.IPixelDataDerived
	{

		internal CPixelData.DerivationInfo info = new CPixelData.DerivationInfo();


		internal CPixelDataUncompressedDerived()
		{
		}

		internal CPixelDataUncompressedDerived(CPixelData src, DicomDataSet parent, string SourceTS)
		{
			info.source = src;
			info.sourceparent = parent;
			m_SourceTransferSyntax = SourceTS;
		}

		internal override CVRType VR
		{
			get
			{
				return DicomAttribute.PixelDataVR(info.sourceparent, SourceTransferSyntax);
			}
		}

		public CPixelData.DerivationInfo Derivation
		{
			get
			{
				return info;
			}
		}

		internal override CPixelData Clone(bool deep)
		{
			// Derived pixel data refuses cloning.
			throw new DicomException(109);
		}



		internal override uint Transfer(IO.CAssociationBase a, Direction d, DicomDataSet parent, uint len)
		{
			return WriteUncompressed(a, d, parent);
		}

		/// <summary>
		/// Sample width follows the source image's bit depth, so at most 2 bytes.
		/// </summary>
		internal override uint ItemLen(DicomDataSet parent)
		{
			if (info.sourceparent.BitsAllocated <= 8)
				return 1;
			else
				return 2;
		}



		internal override void ClearCacheFrame(int i, DicomDataSet parent)
		{
			info.source.ClearCacheFrame(i, parent);
		}

		internal override uint Length(DicomDataSet parent, string TransferSyntax)
		{
			long per;
			// When the bit depth is not a multiple of 8, samples are packed in bits; the +15 then
			// &~1 gives whole bytes rounded up to even, e.g. 12 bits total gives 2 bytes.
			if ((parent.BitsAllocated & 7) != 0)
				per = ((parent.BasicExpandedFrameLengthInBits * parent.FrameCount + 15) / 8) & (~1);
			else
				per = parent.NativeFrameLength * parent.FrameCount;

			if (per >= 4294967296L)
				throw new DicomException(null, 706);

			return (uint)((per + 1) & (~1));
		}

		internal override string UncompressedPI(DicomDataSet parent)
		{
			return info.UncompressedPI(parent);
		}

		internal override PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, PixelRequest request, bool Cache)
		{
			// Modified derivations build new pixels instead of reading the source.
			if (info.Modified == true)
				return MakeModifiedUncompressed(frame, parent, request, info);

			return info.source.UncompressedAddressNative(frame, info.sourceparent, request, Cache);
		}

		internal override long ActualFrameCount(DicomDataSet Parent)
		{
			// Frame count comes from the parent's own pixel data.
			return Parent.Pixels.ActualFrameCount(null);
		}
	}
}
