/*
 * Holds the uncompressed pixels of every frame in one contiguous array whose element type (byte,
 * ushort or uint) follows the bytes per sample. AllocateStorage sizes that array, and then either
 * Transfer reads the whole block from the association, or SetStorage and SetDataFromArrayOfArrays
 * fill it one frame at a time. UncompressedAddressNative copies a single frame out of it into a
 * Reusable buffer, and ActualFrameCount derives the frame count from its byte length.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static System.Math;
using WelroVo.IO;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo {
	internal class CPixelDataUncompressedMemorySingleArray: CPixelDataUncompressedMemoryBase {
		protected Array SingleArrayData;
	    
	    internal override PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, PixelRequest request, bool Cache) {
	        uint len = parent.ExpandedFrameLength;
		    ReusableGeneric reusable = new ReusableGeneric();
		    if (SingleArrayData is byte[]) {
			    reusable.databyte = new Reusable<byte>(len);
		    } else if (SingleArrayData.GetValue(0) is ushort) {
			    // The frame length is in bytes, so it is halved to get a count of 16-bit elements.
			    len /= 2;
			    reusable.datashort = new Reusable<ushort>(len);
		    } else if (SingleArrayData.GetValue(0) is short) {
			    len /= 2;
			    reusable.datashort = new Reusable<ushort>(len);
		    } else if (SingleArrayData is ushort[]) {
			    len /= 2;
			    reusable.datashort = new Reusable<ushort>(len);
		    } else if (SingleArrayData is uint[]) {
			    len /= 4;
			    reusable.datauint = new Reusable<uint>(len);
		    } else
			    return null;
		    // Frames are 1-based, so for ushort data with 1024-byte frames, len is 512 and frame 3
		    // starts at element 1024.
		    Array.Copy(SingleArrayData, (frame - 1) * len, reusable.Data, 0, len);
		    return new PixelContent(reusable, parent);
	    }

	    internal override uint Transfer(CAssociationBase a, Direction d, DicomDataSet parent, uint len) {
			int zero = 0;
		    if (d == Direction.READ) {
			    AllocateStorage(parent.FrameCount, parent);
			    // The total byte count is rounded up to even, so 3 frames of 33 bytes read 100
			    // bytes, not 99.
			    uint l = (uint)(((parent.NativeFrameLength * (long)(parent.FrameCount)) + 1) & ~1);
			    return a.Exchange(d, SingleArrayData, ref zero, l, DataType.DATA, SwapLen());
		    }
		    return base.Transfer(a, d, parent, len);
	    }


	    internal override Array FullPixelData(DicomDataSet parent) {
		    return SingleArrayData;
	    }

	    internal override void CacheResult(PixelContent result, int frame, int frames, DicomDataSet parent, PixelRequest request) {}

	    protected override void AllocateStorage(int FrameCount, DicomDataSet parent) {
            // The bit depth is rounded up to whole bytes, so 12 bits gives 2 and 8 gives 1; a
            // result of 3 matches no case and leaves the array unchanged.
            int bytespersample = (parent.BitsAllocated+7)/8;
		    uint arraylength = (uint)(FrameCount * parent.PixelsPerFrame * parent.Planes);
		    switch (bytespersample) {
			    case 1:
				    // The byte array length is padded to even, matching the even read length in
				    // Transfer.
				    SingleArrayData = DicomGlobal.PixelCache<byte>((arraylength + 1) & ~1);
				    break;
			    case 2:
				    SingleArrayData = DicomGlobal.PixelCache<ushort>(arraylength);
				    break;
			    case 4: 
				    SingleArrayData = DicomGlobal.PixelCache<uint>(arraylength);
				    break;
		    }
	    }

	    protected override void SetStorage(Array data, int frame0, DicomDataSet parent) {
			if (SingleArrayData == null)
				AllocateStorage(parent.FrameCount, parent);
			// Offsets here are in bytes and frame0 is 0-based, unlike the 1-based frame in
			// UncompressedAddressNative.
			Buffer.BlockCopy(data, 0, SingleArrayData, (int)(frame0 * (long)parent.NativeFrameLength), (int)parent.NativeFrameLength);
	    }

	    protected override void Handle422Data(DicomDataSet parent) {}

	    protected override void SetDataFromArrayOfArrays(Array[] da, DicomDataSet parent) {
			for (int k = 0; k < da.Length; k++)
				SetStorage(da[k], k, parent);
	    }

	    internal override CPixelData Clone(bool deep) {
		    // A shallow clone shares the pixel array with this object; a deep clone copies it and
		    // clears the copy's caches.
		    CPixelDataUncompressedMemorySingleArray c = MemberwiseClone() as CPixelDataUncompressedMemorySingleArray;
		    if(!deep)
			    return c;
		    c.SingleArrayData = SingleArrayData.Clone() as Array;
		    CPixelData.ClearCacheForClone(c);
		    return c;
	    }

	    internal override void SetDataFromArray<T>(T[] d, DicomDataSet parent) {
		    uint l = parent.ExpandedFrameLength;
		    int frames = parent.FrameCount;

		    int x = Marshal.SizeOf(typeof(T));
		    uint s = (uint) (frames * (long)l / x);
		    // The array is adopted without copying when it holds at least all frames; with 2
		    // frames of 1000 bytes and ushort elements, it needs 1000 elements.
		    if (d.Length >= s) {
			    this.SingleArrayData = d;
			    return;
		    }
		    base.SetDataFromArray(d, parent);
	    }

	    internal override long ActualFrameCount(DicomDataSet Parent) {
		    long? l = null;
		    // Integer division drops a partial trailing frame, and a null array gives 0.
		    return (SingleArrayData != null ? (System.Buffer.ByteLength(SingleArrayData) / Parent.ExpandedFrameLength) : l).GetValueOrDefault();
	    }
	}
}
