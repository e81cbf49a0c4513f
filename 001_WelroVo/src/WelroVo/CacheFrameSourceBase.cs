namespace WelroVo
{
    using System;

    internal class CPixelDataUncompressedMemory : WelroVo.Internal.CPixelDataUncompressedMemoryBase, IMemoryData
    {
        internal Array[] PerFrameArrayData;

        internal override PixelContent UncompressedAddressNative(int Frame1, DicomDataSet parent, WelroVo.Internal.PixelRequest request, bool Cache)
        {
            // Frame1 is 1-based, so frame 1 reads slot 0; a value of 0 or above the stored frame
            // count throws IndexOutOfRangeException.
            var Result = new PixelContent(this.PerFrameArrayData[Frame1 - 1], parent);
            CacheResult(Result, Frame1, parent.FrameCount, parent, request, Cache);
            return Result;
        }

        protected override void AllocateStorage(int FrameCount, DicomDataSet parent)
        {
            PerFrameArrayData = new Array[FrameCount];
            return;
        }

        protected override void SetStorage(Array data, int frame0, DicomDataSet parent)
        {
            PerFrameArrayData[frame0] = data;
            return;
        }

        protected override void Handle422Data(DicomDataSet parent)
        {
            Array[] NewData = new Array[parent.FrameCount];
            int i = 0;
            while (true)
            {
                if (i < parent.FrameCount)
                {
                    // Each frame is cast to byte[]; a frame stored as any other array type reaches
                    // Expand422 as null.
                    NewData[i] = CPixelDataUncompressed.Expand422(PerFrameArrayData[i] as byte[], parent);
                    i++;
                    continue;
                }

                // The expanded frames replace the old array only after every frame succeeds, so an
                // exception part-way leaves the original data in place.
                PerFrameArrayData = NewData;
                return;
            }
        }

        protected override void SetDataFromArrayOfArrays(Array[] da, DicomDataSet parent)
        {
            // The caller's array is kept by reference, not copied, so later changes to it show up
            // here.
            PerFrameArrayData = da;
            return;
        }

        internal override CPixelData Clone(bool deep)
        {
            // A shallow clone shares the frame arrays with this instance.
            CPixelDataUncompressedMemory dummy = MemberwiseClone() as CPixelDataUncompressedMemory;
            if (!deep)
                return dummy;

            if (PerFrameArrayData != null)
            {
                dummy.PerFrameArrayData = new Array[PerFrameArrayData.Length];
                for (int i = 0; i < PerFrameArrayData.Length; i++)
                {
                    if (PerFrameArrayData[i] != null)
                    {
                        // Array.Clone copies one level only, so frames holding reference-type
                        // elements still share those elements.
                        dummy.PerFrameArrayData[i] = PerFrameArrayData[i].Clone() as Array;
                    }
                }
            }
            ClearCacheForClone(dummy);
            return dummy;
        }

        internal override System.Array FullPixelData(DicomDataSet parent)
        {
            // Returns the live per-frame array rather than a copy.
            return PerFrameArrayData;
        }

        internal override long ActualFrameCount(DicomDataSet Parent)
        {
            return PerFrameArrayData.Length;
        }
    }
}
