/*
 * Base class for uncompressed pixel stores. It reports Implicit VR Little Endian, sizes pixel data
 * as native frame length times frame count padded to even, and copies chosen frames into an
 * in-memory cache source.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Internal;

internal abstract class FrameWriterBase : FrameReader
{
	internal override string TransferSyntaxUid
	{
		get
		{
			return WelroVo.UIDs.TransferSyntaxes.ImplicitVRLittleEndian;
		}
	}

	internal override FrameReader WithFrames(IEnumerable<uint> Frames, DicomDataSet newParent)
	{
		CacheFrameSourceBase p = new CacheFrameSourceBase();
		List<Array> pfl = new List<Array>();
		foreach (uint i in Frames)
			pfl.Add(ReadFrame((int)i, newParent, null, true).GetArray());
		p.PerFrameArrayData = pfl.ToArray();
		return p;
	}

	/// <summary>
	/// Each loop reads 4 input bytes and writes 6 output bytes (in0,in2,in3,in1,in2,in3), so two
	/// pixels share the middle pair. With ExpandedFrameLength 12, it runs 2 loops and reads 8
	/// bytes.
	/// </summary>
	protected static byte[] Expand422(byte[] origData, DicomDataSet parent)
	{
		int outlength = (int)parent.ExpandedFrameLength;
		int inptr = 0;
		int outptr = 0;
		byte[] newPixels = Utils.NewByte(outlength);
		uint pixels = 0;
		while (pixels < outlength / 6)
		{
			newPixels[outptr++] = origData[inptr];
			newPixels[outptr++] = origData[inptr + 2];
			newPixels[outptr++] = origData[inptr + 3];
			newPixels[outptr++] = origData[inptr + 1];
			newPixels[outptr++] = origData[inptr + 2];
			newPixels[outptr++] = origData[inptr + 3];
			inptr += 4;
			pixels++;
		}

		return newPixels;
	}

	internal override uint GetFragmentCount(DicomDataSet parent)
	{
		if (parent.BitsAllocated <= 8)
			return 1;
		else if (parent.BitsAllocated > 16)
			return 4;
		else
			return 2;
	}

	/// <summary>
	/// For example, a total of 3 bytes becomes 4. A total of 2^32 or more cannot fit the uint
	/// result and throws.
	/// </summary>
	internal override uint ComputeFrameLength(DicomDataSet parent, string TransferSyntax)
	{
		long per = parent.NativeFrameLength * parent.FrameCount;
		if (per >= 4294967296)
			throw new DicomException(706);

		return (uint)((per + 1) & (~1));
	}
}
