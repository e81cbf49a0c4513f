/*
 * Builds a new single-frame image from a region of one frame of this renderer, resized by a scale
 * factor, and provides helpers for subtraction masks, background fills and lossy-compression
 * attributes. ResizeFrame clones the data set, rewrites its frame count, size, photometric and UID
 * attributes, allocates a pixel buffer, renders the requested frame into it through a transform
 * matrix, and wraps the result in a new ImageRenderer. GetMaskRange finds the subtraction-mask
 * settings that apply to a frame, and ResizeFrame calls it after rendering to decide whether the
 * output pixels are marked as signed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;
using WelroVo.UIDs;

internal partial class ImageRenderer : IDisposable
{
    private void AddLossyCompression(string method, long compressedLength)
    {
        // Nothing is recorded unless there is a method name and a non-zero compressed length, and
        // the zero check also keeps the ratio below from dividing by zero.
        if (!string.IsNullOrEmpty(method) && compressedLength != 0L)
        {
            this.DataSet.Add(Keyword.LossyImageCompressionMethod, method);
            this.DataSet.Add(Keyword.LossyImageCompression, "01");
            // The ratio is the expanded frame length divided by the compressed length; for
            // example, 1,000,000 bytes expanded over 100,000 compressed gives 10.
            this.DataSet.Add(Keyword.LossyImageCompressionRatio, (float)this.DataSet.ExpandedFrameLength / compressedLength);
        }
    }

    public ImageRenderer ResizeFrame(Point origin, Size size, float scale, int frame)
    {
        return this.ResizeFrame(origin, size, scale, frame, ScaleMode.Unspecified);
    }

    /// <summary>
    /// Frame numbers are 1-based, the result always holds one frame, and the source renderer's data
    /// set is cloned rather than altered.
    /// </summary>
    public virtual ImageRenderer ResizeFrame(Point origin, Size size, float scale, int frame, ScaleMode scaleMode)
    {
        // Only zero is rejected here; other frame values go on to rendering.
        if (frame == 0)
        {
            throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");
        }
        // Rotated images are refused because the resize path builds its own transform, which does
        // not take the rotation into account.
        if (this.GetRotationAngle() != 0f)
        {
            throw new DicomException(568);
        }
        DicomDataSet dicomDataSet = this.DataSet.Clone(true, false) as DicomDataSet;
        dicomDataSet.RemoveMatchingAttributes(false);
        dicomDataSet.SetTransferSyntax(TransferSyntaxes.ExplicitVRLittleEndian);
        // The cached frame count is reset because the clone is about to be rewritten as a single
        // frame.
        dicomDataSet.FrameCountCache = 0;
        Size dataSetSize = dicomDataSet.Size;
        // A zero width or height means the full width or height of the data set.
        if (size.Width == 0)
        {
            size.Width = dataSetSize.Width;
        }
        if (size.Height == 0)
        {
            size.Height = dataSetSize.Height;
        }
        Matrix matrix;
        Rectangle rectangle;
        // With the zero value of ScaleMode, the scale and origin go into ComputeTransform and the
        // output rectangle is just origin and size, unscaled.
        if (scaleMode == default(ScaleMode))
        {
            matrix = this.ComputeTransform(size, false, new StretchModes?(StretchModes.NoStretch), new float?(scale), null, origin, false);
            rectangle = new Rectangle(origin, size);
        }
        else if (scaleMode == ScaleMode.doLabelScaleImage || scaleMode == ScaleMode.Unspecified)
        {
            // Here the transform is built at scale 1 with no origin, and scaling is added
            // afterwards, so the output rectangle is the source region mapped through the scaled
            // matrix; with an identity base, origin (10,10), size 100x80 and scale 2 give a
            // rectangle of (20,20) and 200x160.
            matrix = this.ComputeTransform(size, false, new StretchModes?(StretchModes.NoStretch), new float?(1f), null, Point.Empty, false);
            Rectangle sourceRect = new Rectangle(origin, size);
            matrix.Scale(scale, scale);
            rectangle = MatrixExtensions.TransformRectangle(matrix, sourceRect, true);
        }
        else
        {
            // Any other scale mode is rejected.
            throw new DicomException(521, scaleMode.ToString());
        }
        Size outputSize = rectangle.Size;
        // Shifting by minus the rectangle's corner makes that corner land on output pixel (0,0); a
        // rectangle at (20,30) gives a translation of (-20,-30).
        matrix.Translate((float)(-rectangle.X), (float)(-rectangle.Y), MatrixOrder.Append);
        dicomDataSet.SetString(Keyword.NumberOfFrames, "1");
        dicomDataSet.SetPlanarConfiguration(0);
        dicomDataSet.SetUShort(Keyword.Rows, (ushort)rectangle.Height);
        dicomDataSet.SetUShort(Keyword.Columns, (ushort)rectangle.Width);
        dicomDataSet.SetString(Keyword.PhotometricInterpretation, this.GetPhotometricInterpretation());
        // Bytes per pixel is bytes per sample times planes, so 8-bit RGB gives 1 × 3 = 3.
        int bytesPerPixel = this.GetByteCount * dicomDataSet.Planes;
        long bufferLength = outputSize.Width * outputSize.Height * bytesPerPixel;
        byte[] array = DicomMediaUtilities.CreateByteArray(bufferLength);
        // For YBR data other than RCT, both chroma bytes of each 3-byte pixel are set to 128, the
        // middle of the byte range, before rendering.
        if (this.DataSet.EffectivePhotometricInterpretation.StartsWith("YBR") && !this.DataSet.EffectivePhotometricInterpretation.EndsWith("RCT"))
        {
            int offset = 0;
            while (offset < bufferLength)
            {
                array[offset + 2] = (array[offset + 1] = 128);
                offset += 3;
            }
        }
        dicomDataSet.Add(new DicomAttribute(Keyword.PixelData, array, dicomDataSet));
        dicomDataSet.AddSourceImageSequence();
        dicomDataSet.SetString(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
        // The clone's per-frame groups are reduced to those of the requested frame.
        dicomDataSet.NormalizeFrameGroups(frame);
        Point point = new Point(0, 0);
        Rectangle outputRect = new Rectangle(point, outputSize);
        int bitsAllocated = Convert.ToInt32(this.DataSet[Keyword.BitsAllocated].Value);
        // The whole output rectangle at (0,0) is the destination, with a row stride of the
        // rectangle width times bytes per pixel.
        this.RenderPixels(array, (ushort[])null, outputRect, DrawType.UNCHANGED, matrix, outputRect, rectangle.Width * bytesPerPixel, bytesPerPixel, bitsAllocated, (IList<Color>)null, true, PixelBufferKind.Fourth, frame, true, false, false);
        // When a subtraction mask applies to the frame, the output pixels are marked as signed
        // (Pixel Representation 1).
        if (this.GetMaskRange(frame) != null)
        {
            dicomDataSet.SetUShort(Keyword.PixelRepresentation, (ushort)1);
        }
        return new ImageRenderer(dicomDataSet);
    }

    /// <summary>
    /// Fills a buffer with the background colour in the byte layout of the given draw type;
    /// unlisted draw types leave it as it is.
    /// </summary>
    private void WritePixels(byte[] buffer, DrawType drawType)
    {
        switch (drawType)
        {
            case DrawType.MONO32:
            {
                byte grey = DicomMediaUtilities.ToGrayscaleByte(this.GetBackgroundColor());
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = grey;
                }
                break;
            }
            case DrawType.MONO16:
            {
                // Each 16-bit sample takes the two bytes of the grey value in the reverse of
                // BitConverter's order.
                byte[] greyBytes = BitConverter.GetBytes(DicomMediaUtilities.ToGrayscaleUShort(this.GetBackgroundColor()));
                for (int i = 0; i < buffer.Length; i += 2)
                {
                    buffer[i] = greyBytes[1];
                    buffer[i + 1] = greyBytes[0];
                }
                break;
            }
            case DrawType.YBR:
            case DrawType.YBR_ICT:
            {
                // Only the two chroma bytes of each pixel are set to 128; the luma byte is left as
                // it was.
                for (int i = 0; i < buffer.Length; i += 3)
                {
                    buffer[i + 1] = 128;
                    buffer[i + 2] = 128;
                }
                break;
            }
            case DrawType.MONO8:
            {
                byte grey = DicomMediaUtilities.ToGrayscaleByte(this.GetBackgroundColor());
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = grey;
                }
                break;
            }
            case DrawType.RGB:
            case DrawType.BGR:
            {
                for (int i = 0; i < buffer.Length; i += 3)
                {
                    buffer[i] = this.GetBackgroundColor().R;
                    buffer[i + 1] = this.GetBackgroundColor().G;
                    buffer[i + 2] = this.GetBackgroundColor().B;
                }
                break;
            }
            default:
                break;
        }
    }

    internal DicomMaskRange GetMaskRange(int frame)
    {
        // Mask ranges are built on first use and cached; if building gives null, null is returned
        // and the build is tried again on the next call.
        if (this.GetMaskRanges() == null)
        {
            this.SetMaskRanges(this.BuildMaskRanges());
        }
        if (this.GetMaskRanges() == null)
        {
            return null;
        }
        DicomMaskRange dicomMaskRange = null;
        DicomMaskRange[] ranges = this.GetMaskRanges();
        int index = 0;
        while (index < ranges.Length)
        {
            DicomMaskRange range = ranges[index];
            // The first range with a non-default mode whose applicable frames are absent or span
            // this frame wins, and it is cloned so the changes below leave the cached range as it
            // was.
            if (range.Mode != default(MaskMode))
            {
                if (range.ApplicableFrames == null || (frame >= range.ApplicableFrames.Min() && frame <= range.ApplicableFrames.Max()))
                {
                    dicomMaskRange = (range.Clone() as DicomMaskRange);
                    break;
                }
            }
            index++;
        }
        if (dicomMaskRange == null)
        {
            return null;
        }
        if (dicomMaskRange.Mode == MaskMode.TimeDifference)
        {
            // For example, frame 10 with an offset of 3 uses mask frame 7.
            dicomMaskRange.MaskFrames[0] = frame - dicomMaskRange.TIDOffset;
        }
        else if (dicomMaskRange.Mode == MaskMode.ReverseTimeDifference)
        {
            for (int i = 0; i < dicomMaskRange.MaskFrames.Length; i++)
            {
                // For example, applicable frames [5,6] with an offset of 1 give mask frames [4,3].
                dicomMaskRange.MaskFrames[i] = dicomMaskRange.ApplicableFrames[i] - (dicomMaskRange.TIDOffset + i * 2);
            }
        }
        DicomDataSet dicomDataSet = this.DataSet.FunctionalGroupDataSet(Keyword.FramePixelShiftSequence, frame);
        if (dicomDataSet != null && dicomDataSet[Keyword.MaskSubPixelShift].ExistsWithValue)
        {
            object subtractionItemId = dicomDataSet.Value(Keyword.SubtractionItemID);
            float[] shift = dicomDataSet[Keyword.MaskSubPixelShift].Value as float[];
            if (shift.Count<float>() == 2)
            {
                // The sub-pixel shift is used only when it has two components and the item carries
                // no subtraction item ID or one that matches; an ID that is not an integer makes
                // int.Parse throw.
                if (subtractionItemId == null || int.Parse(subtractionItemId.ToString()) == dicomMaskRange.SubtractionItemId)
                {
                    dicomMaskRange.MaskShift = new PointF(shift[0], shift[1]);
                }
            }
        }
        int firstContrastFrame;
        int contrastWindow;
        if (DicomGlobal.GetRegWord("UseNonStandardContrastFrames", 0) > 0)
        {
            // In this setting the contrast window is centred on the frame. Example: 5 contrast
            // frames at frame 10 gives frames 8 to 12.
            contrastWindow = (int)Math.Round((double)dicomMaskRange.NumberOfContrastFrames / 2.0, MidpointRounding.AwayFromZero);
            firstContrastFrame = frame - contrastWindow + 1;
        }
        else
        {
            contrastWindow = dicomMaskRange.NumberOfContrastFrames;
            // By default the contrast frames start at the frame itself, so 3 contrast frames at
            // frame 10 are 10, 11 and 12.
            firstContrastFrame = frame;
        }
        // Each contrast frame number is passed through ClampToRange before it is stored.
        dicomMaskRange.ContrastFrames = Enumerable.Range(firstContrastFrame, dicomMaskRange.NumberOfContrastFrames).Select(new Func<int, int>(this.ClampToRange)).ToArray<int>();
        return dicomMaskRange;
    }
}
