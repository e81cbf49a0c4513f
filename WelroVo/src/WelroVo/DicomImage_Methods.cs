using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        #region SubImage etc

        /// <summary>
        /// Create a sub-image based on a cropping and magnification of this image. Cropping is applied after magnification.  For instance if an Offset and Size are specified that are
        /// equal to the original image, then you'll get the entire image returned if no magnification is specified; however if you've say specified a 2x magnification then you'd 
        /// get the top-left quarter of the image.  To specify other magnifications you'd have to choose a different offset and size to suit.
        /// </summary>
        /// <param name="Offset">Top-left corner of the region of the current image you want to copy.</param>
        /// <param name="Size">Size of the region you want to copy. A zero width or height means the full image width or height.</param>
        /// <param name="Magnification">Magnification that will be applied to your selection.</param>
        /// <returns>A new DicomImage extracted as per the selection rectangle, magnification and size control input</returns>
        /// <param name="Frame">The frame</param>
        /// <param name="Scaling">How to scale the current image.  Normally this will be unspecified</param>
        public virtual DicomImage SubImage(Point Offset, Size Size, float Magnification, Int32 Frame, Enums.ScaleMode Scaling)
        {
            Int32 rp;
            Int64 size;
            Byte[] cache;
            Rectangle destR, selection;
            Matrix m;
            DicomDataSet d;
            Size size2, outputSize;
            Int32 bits;
            // Frames are numbered from 1; zero is rejected rather than read as the first frame.
            if (Frame == 0)
                throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");

            if (Angle != 0.0F)
                throw new DicomException(568);

            //clone the dataset so we can convert to RGB format, flipping and resizing as required
            d = DataSet.Clone(CloneChildImages: true, CloneEncapsulatedPixelData: false) as DicomDataSet;
            d.RemoveOverlayData(updateMinGroupLength: false);
            d.SetTS(UIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            // The frame count is reset so it is derived again from the single frame written below.
            d.m_frameCount = 0;
            size2 = d.Size;

            // Zero width or height means the full image size in that direction.
            if (Size.Width == 0)
                Size.Width = size2.Width;

            if (Size.Height == 0)
                Size.Height = size2.Height;

            // In cell mode the magnification and offset go into the matrix itself, so destR is
            // just the requested region; in image mode the selection is taken unmagnified and
            // scaled afterwards.
            if (Scaling == Enums.ScaleMode.doLabelScaleCell)
            {
                //create matrix
                m = CoreMatrix(Size, false, Enums.StretchModes.NoStretch, Magnification, null, Offset, false);

                destR = new Rectangle(Offset, Size);
            }
            else if (Scaling == Enums.ScaleMode.doLabelScaleImage || Scaling == Enums.ScaleMode.Unspecified)
            {
                //create matrix with flip
                m = CoreMatrix(Size, false, Enums.StretchModes.NoStretch, 1.0F, null, Point.Empty, false);

                //extract as if no magnification
                selection = new Rectangle(Offset, Size);

                //now magnify singly
                m.Scale(Magnification, Magnification);
                // The destination rectangle is the selection after flip and magnification, e.g. a
                // 100x50 selection at 2x gives a 200x100 output.
                destR = m.Transform(selection, true);
            }
            else
            {
                throw new DicomException(521, Scaling.ToString());
            }

            outputSize = destR.Size;
            // The translation is appended after the scale so the top-left of the transformed
            // region lands at the buffer origin (0,0); applied before scaling it would be scaled
            // too.
            m.Translate(-destR.X, -destR.Y, MatrixOrder.Append);

            d.AddString(Enums.Keyword.NumberOfFrames, "1");
            // Planar configuration 0 (interleaved) matches the layout Render writes into the
            // cache.
            d.SetPlanarConfiguration(0); //always set this attribute as we may have converted to RGB

            d.AddUSElement(Enums.Keyword.Rows, (UInt16)destR.Height);
            d.AddUSElement(Enums.Keyword.Columns, (UInt16)destR.Width);
            d.AddString(Enums.Keyword.PhotometricInterpretation, UncompressedPI);

            // Bytes per output pixel: Bytes times the plane count, e.g. 1 byte x 3 planes = 3, so
            // a 100x50 region needs 100*50*3 = 15000 bytes and each row is destR.Width * rp bytes.
            rp = Bytes * d.Planes;
            size = outputSize.Width * outputSize.Height * rp;
            cache = Utils.NewByte(size);

            // For YBR data other than RCT the chroma bytes of every 3-byte pixel are set to 128 so
            // any area Render leaves untouched comes out neutral rather than tinted; this assumes
            // three interleaved planes.
            if (DataSet.EffectivePhotometricInterpretation.StartsWith("YBR")
                && !DataSet.EffectivePhotometricInterpretation.EndsWith("RCT"))
            {
                Int32 idx = 0;
                while (idx < size)
                {
                    cache[idx + 1] = cache[idx + 2] = 128; //no use setting 0 as min value may not be 0
                    idx += 3;
                }
            }

            d.Add(new DicomAttribute(Enums.Keyword.PixelData, cache, d));
            d.DerivedSingleFrame();
            // The new image gets its own SOP Instance UID so it is never confused with the source.
            d.AddString(Enums.Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            d.UpdateFunctionalGroups(Frame);

            selection = new Rectangle(new Point(0, 0), outputSize);

            // Bits Allocated is read from the source dataset because Render works on the source
            // pixel layout.
            bits = Convert.ToInt32(DataSet[Enums.Keyword.BitsAllocated].Value);
            Render(cache, null, selection, DrawType.UNCHANGED, m, selection, destR.Width * rp, rp, bits, null, true, RenderUsage.DICOM, Frame, true, false, false);

            // When a subtraction mask applies to this frame the rendered result may be negative,
            // so Pixel Representation is marked signed.
            if (MaskDetails(Frame) != null)
                d.AddUSElement(Enums.Keyword.PixelRepresentation, 1);

            return new DicomImage(d);
        }

        /// <summary>
        /// Sets the background colour on a range of pixels.
        /// </summary>
        private void SetBackgroundColourForCapture(Byte[] dest, DrawType drawType)
        {
            Int32 count = 0;
            Int64 j;
            Byte map, c;

            switch (drawType)
            {
                case DrawType.MONO32:
                    map = Utils.RGBTOMONOByte(CaptureBackColour);
                    j = 0;
                    while (j < dest.Length)
                    {
                        dest[j] = map;
                        j++;
                    }
                    break;

                case DrawType.MONO16:
                    var value = Utils.RGBTOMONOUshort(CaptureBackColour);
                    var bytes = BitConverter.GetBytes(value);
                    j = 0;
                    while (j < dest.Length)
                    {
                        // 16-bit values are written high byte first; on a little-endian host
                        // GetBytes puts the low byte at index 0, so indexes 1 then 0 give
                        // big-endian order.
                        dest[j] = bytes[1];
                        dest[j + 1] = bytes[0];
                        j += 2;
                    }
                    break;

                case DrawType.YBR:
                case DrawType.YBR_ICT:
                        j = 0;
                    while (j < dest.Length)
                    {
                        // Only the two chroma bytes are set to the neutral 128; luminance is left
                        // as already in the buffer.
                        dest[j + 1] = dest[j + 2] = 128;
                        j += 3;
                    }
                    break;

                case DrawType.MONO8:
                    c = Utils.RGBTOMONOByte(CaptureBackColour);
                    while (count < dest.Length)
                    {
                        dest[count] = c;
                        count++;
                    }
                    break;

                case DrawType.RGB:
                case DrawType.BGR:
                    j = 0;
                    while (j < dest.Length)
                    {
                        dest[j] = CaptureBackColour.R;
                        dest[j + 1] = CaptureBackColour.G;
                        dest[j + 2] = CaptureBackColour.B;
                        j += 3;
                    }
                    break;
                // These formats get no background fill and keep the buffer as it is.
                case DrawType.PALETTE8:
                case DrawType.PALETTE16:
                case DrawType.UNCHANGED:
                    //do nothing
                    break;
            }
        }
        #endregion

        #region Mask Helpers

        internal DicomMaskRange MaskDetails(int Frame)
        {
            // Mask ranges are worked out lazily on first use and then reused by later calls.
            if (GetMaskRanges() == null)
                SetMaskRanges(MasksFromImageOrPS());

            if (GetMaskRanges() == null)
                return null;

            DicomMaskRange[] maskRanges = GetMaskRanges();
            int i = 0;
            while (i < maskRanges.Length)
            {
                DicomMaskRange mR = maskRanges[i];
                // A range with no ApplicableFrames applies to every frame; otherwise the frame
                // must lie between their minimum and maximum, inclusive.
                if (mR.Mode != WelroVo.Enums.MaskMode.None
                    && (mR.ApplicableFrames == null
                        || (Frame >= Enumerable.Min(mR.ApplicableFrames) && Frame <= Enumerable.Max(mR.ApplicableFrames))))
                {
                    // The range is cloned so the per-frame mask, shift and contrast frames set
                    // below do not change the stored range.
                    var maskRange = mR.Clone() as DicomMaskRange;

                    if (maskRange.Mode == WelroVo.Enums.MaskMode.TimeDifference)
                    {
                        // Time-difference masks follow the frame, e.g. frame 10 with offset 3 uses
                        // mask frame 7.
                        maskRange.MaskFrames[0] = Frame - maskRange.TIDOffset;
                    }
                    else if (maskRange.Mode == WelroVo.Enums.MaskMode.ReverseTimeDifference)
                    {
                        int t = 0;
                        while (t < maskRange.MaskFrames.Length)
                        {
                            maskRange.MaskFrames[t] = maskRange.ApplicableFrames[t] - (maskRange.TIDOffset + t * 2);
                            t++;
                        }
                    }

                    DicomDataSet smallDataSet = DataSet.FunctionalGroupDataSet(Enums.Keyword.FramePixelShiftSequence, Frame);
                    if (smallDataSet != null && smallDataSet[Enums.Keyword.MaskSubPixelShift].ExistsWithValue)
                    {
                        var id = smallDataSet.Value(Enums.Keyword.SubtractionItemID);
                        var maskShift = smallDataSet[Enums.Keyword.MaskSubPixelShift].Value as float[];
                        if (maskShift.Count() == 2)
                        {
                            // A shift with no Subtraction Item ID applies to any range; otherwise
                            // the ID must match this range.
                            if (id == null || int.Parse(id.ToString()) == maskRange.SubtractionItemId)
                            {
                                maskRange.MaskShift = new System.Drawing.PointF(maskShift[0], maskShift[1]);
                            }
                        }
                    }

                    int num;
                    int startNum;
                    if (DicomGlobal.GetRegWord("UseNonStandardContrastFrames", 0) > 0)
                    {
                        //V3.5.0 modification to work for even numbers of images too
                        num = (int)Math.Round(maskRange.NumberOfContrastFrames / 2.0, MidpointRounding.AwayFromZero);
                        startNum = Frame - num + 1;
                    }
                    else
                    {
                        num = maskRange.NumberOfContrastFrames;
                        startNum = Frame;
                    }

                    // Each contrast frame number is clamped to 1..FrameCount, so near the ends
                    // repeated frame numbers can appear, e.g. frame 1 with 3 frames centred gives
                    // 1,1,2.
                    maskRange.ContrastFrames = Enumerable.Range(startNum, maskRange.NumberOfContrastFrames).Select(x => Math.Max(Math.Min(x, this.FrameCount), 1)).ToArray();

                    return maskRange;
                }
                i += 1;
            }
            //more than likely pixel mask requests
            return null;
        }
        #endregion
    }
}
