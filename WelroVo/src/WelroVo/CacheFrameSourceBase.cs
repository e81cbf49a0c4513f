using System;
using WelroVo;
using WelroVo.Internal;

/// <summary>
/// Uncompressed pixel data held in memory, one array per frame.
/// </summary>
internal class CacheFrameSourceBase : PixelDataWriter
{
    internal Array[] PerFrameArrayData;

    internal override DecodedFrame ReadFrame(int Frame1, DicomDataSet parent, PixelRequest request, bool Cache)
    {
        // Frame1 is 1-based, so frame 1 reads slot 0; a value of 0 or above the stored frame
        // count throws IndexOutOfRangeException.
        var Result = new DecodedFrame(this.PerFrameArrayData[Frame1 - 1], parent);
        CacheFrame(Result, Frame1, parent.FrameCount, parent, request, Cache);
        return Result;
    }

    protected override void WriteFrameSequence(int FrameCount, DicomDataSet parent)
    {
        PerFrameArrayData = new Array[FrameCount];
    }

    protected override void WriteFrame(Array data, int frame0, DicomDataSet parent)
    {
        PerFrameArrayData[frame0] = data;
    }

    protected override void WriteAllFrames(DicomDataSet parent)
    {
        Array[] NewData = new Array[parent.FrameCount];
        // Each frame is cast to byte[]; a frame stored as any other array type reaches
        // Expand422 as null. The expanded frames replace the old array only after every frame
        // succeeds, so an exception part-way leaves the original data in place.
        for (int i = 0; i < parent.FrameCount; i++)
            NewData[i] = Expand422(PerFrameArrayData[i] as byte[], parent);
        PerFrameArrayData = NewData;
    }

    protected override void WriteSequenceFrames(Array[] da, DicomDataSet parent)
    {
        // The caller's array is kept by reference, not copied, so later changes to it show up
        // here.
        PerFrameArrayData = da;
    }

    internal override FrameReader Clone(bool deep)
    {
        // A shallow clone shares the frame arrays with this instance.
        CacheFrameSourceBase dummy = MemberwiseClone() as CacheFrameSourceBase;
        if (!deep)
            return dummy;

        if (PerFrameArrayData != null)
        {
            dummy.PerFrameArrayData = new Array[PerFrameArrayData.Length];
            for (int i = 0; i < PerFrameArrayData.Length; i++)
            {
                // Array.Clone copies one level only.
                if (PerFrameArrayData[i] != null)
                    dummy.PerFrameArrayData[i] = PerFrameArrayData[i].Clone() as Array;
            }
        }
        ResetFrameCache(dummy);
        return dummy;
    }

    internal override Array ReadAllFrames(DicomDataSet parent)
    {
        // Returns the live per-frame array rather than a copy.
        return PerFrameArrayData;
    }

    internal override long GetFrameSize(DicomDataSet Parent)
    {
        return PerFrameArrayData.Length;
    }
}
