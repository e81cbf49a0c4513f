/*
 * Decides whether an image must be drawn in colour, builds graphic layer data sets carrying colour
 * values in DICOM encodings, and composes the matrix that maps image pixels to output space. Every
 * Matrix overload and MatrixBase funnel into CoreMatrix, which reads the presentation state for
 * the current Frame and then applies aspect correction, rotation, flips, zoom and stretch. It
 * finally translates the result so the displayed area starts at the origin. A non-null UserMatrix
 * overrides all of this, and StudyUID passes straight through to DataSet.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Returns true at the first reason found: non-mono pixels, a colour table, a visible
        /// coloured overlay among the 16 slots, or a graphic layer with a coloured value whose name
        /// matches a layer name found in the data set.
        /// </summary>
        private bool NeedsColour(bool countLabels)
        {
            if (!IsMono())
                return true;

            if (ColourTable != null)
                return true;

            for (var i = 0; i < 16; i++)
            {
                if (OverlayVisible[i] && Utils.IsColoured(OverlayColour[i]))
                    return true;
            }

            var dataSet = PresentationMsg(UsedPresentationState(Frame), PresentationStateFeatures.All);
            var graphic = new CGraphicLayer(dataSet);

            while (graphic.Next() != null)
            {
                // Walks 16 even group numbers, stepping by 2 up to but not including 24608, and
                // compares each group's element 4097 with the current layer name.
                ushort g = 24576;

                while (g < 24608)
                {
                    var e = dataSet.Element(g, 4097);
                    if (e.ExistsWithValue && e.String == graphic.Name && Utils.IsColoured(graphic.ColourValue))
                        return true;
                    g += 2;
                }
            }

            return false;
        }

        /// <summary>
        /// L is scaled so 100 maps to 65535, and a and b are scaled by 257 around an offset of
        /// 32896. For example, L = 50 gives 32767, since 32767.5 is truncated by the cast, and a =
        /// -128 gives 0.
        /// </summary>
        internal static ushort[] RGBToCIELabDICOM(int[] RGB)
        {
            var lab = DicomGlobal.ColourConverter.RGBToCIELab(RGB);
            var posResult = Utils.NewUshort(3);
            posResult[0] = (ushort)(lab[0] * 655.35);
            posResult[1] = (ushort)(lab[1] * 32896f / 128d + 32896d);
            posResult[2] = (ushort)(lab[2] * 32896f / 128d + 32896d);
            return posResult;
        }

        internal static DicomDataSet NewGraphicLayer(string name, int order, Color rgbcolour)
        {
            var result = new DicomDataSet();
            result.AddString(Keyword.GraphicLayer, name);
            result.AddString(Keyword.GraphicLayerOrder, order.ToString());

            var posA = Utils.NewUshort(3);
            // Multiplying by 257 stretches 8-bit components to 16 bits, so 255 becomes 65535 and 0
            // stays 0.
            posA[2] = (ushort)(rgbcolour.B * 257);
            posA[1] = (ushort)(rgbcolour.G * 257);
            posA[0] = (ushort)(rgbcolour.R * 257);
            result.Add(Keyword.GraphicLayerRecommendedDisplayRGBValue, "US", posA);
            result.Add(Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, Utils.RGBTOMONOUshort(rgbcolour));
            // The converter receives these 16-bit scaled values, not the 0–255 components.
            result.Add(Keyword.GraphicLayerRecommendedDisplayCIELabValue, "US", RGBToCIELabDICOM(new int[]
            {(ushort) (rgbcolour.R*257), (ushort) (rgbcolour.G*257), (ushort) (rgbcolour.B*257)}));

            return result;
        }

        internal Matrix Matrix(bool useAspect)
        {
            return CoreMatrix(SizeF.Empty, useAspect, null, null, null, Scroll);
        }

        public Matrix Matrix(SizeF OutputSize)
        {
            return CoreMatrix(OutputSize, true, null, null, null, Scroll);
        }

        internal Matrix Matrix(SizeF Size, StretchModes StretchMode)
        {
            return CoreMatrix(Size, true, StretchMode, null, null, Scroll);
        }

        internal Matrix Matrix(SizeF Size, bool useAspect, StretchModes Mode)
        {
            return CoreMatrix(Size, useAspect, Mode, null, null, Scroll);
        }

        /// <summary>
        /// Uses the image's own Size with no stretch, zoom 1 and no offset, and forces bounding so
        /// rotation is measured from the rotated extent.
        /// </summary>
        public Matrix MatrixBase(bool UseAspect)
        {
            return CoreMatrix(Size, UseAspect, StretchModes.NoStretch, 1, null, Point.Empty, true);
        }

        protected virtual Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding = false)
        {
            // A user matrix is returned as it is, and every argument is ignored.
            if (UserMatrix != null)
                return UserMatrix;

            SizeF mysize;
            DicomDataSet ps = UsedPresentationState(Frame);
            float apprat = AspectRatio(true, false, Frame, out mysize);
            var displayRect = new RectangleF(PointF.Empty, Size);

            if (!Mode.HasValue)
                Mode = PsDisplayMode(ps);

            if (!LocalZoom.HasValue)
                LocalZoom = PSZoom(ps);

            bool bounding = ForceBounding || RotationBehaviour == RotationBehaviour.BoundingBox;
            float? screenAspect = null;

            // Shrinks the output along the longer screen pixel axis, and the final scale stretches
            // it back. For example, a ratio of 2 halves the height here, and the final step scales
            // y by 2.
            if (ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty)
            {
                float ratio = ScreenPixelSize.Value.Width / ScreenPixelSize.Value.Height;
                OutputSize.Height /= Math.Max(1f, ratio);
                OutputSize.Width /= Math.Max(1f, 1f / ratio);
                screenAspect = ratio;
            }

            var result = new Matrix();
            // Each RotateState step adds 270 degrees to the free Angle.
            float angle = Angle + (int)RotateState * 270;
            FlipState flistate = FlipState;

            // When the presentation state drives spatial transforms, its rotation and horizontal
            // flip replace the local angle and flip state outright.
            if (ps != null && UsePSFeature(PresentationStateFeatures.SpatialTransform))
            {
                angle = ps.Element(Keyword.ImageRotation).ToUshort();
                flistate = ps.Element(Keyword.ImageHorizontalFlip).ToString() == "Y" ? FlipState.doFlipHorizontal : default(FlipState);
            }

            // Only the shorter axis is enlarged. An apprat of 2 scales y by 2, and 0.5 scales x by
            // 2. The display rectangle is updated so rotation centres on the corrected area.
            if (UseAspect && apprat != 1f)
            {
                result.Scale(Math.Max(1f, 1f / apprat), Math.Max(1f, apprat), MatrixOrder.Append);
                displayRect = MatrixExtensions.Transform(result, displayRect, true);
            }

            // Keeps the matrix from before rotation, so the later origin shift uses the unrotated
            // area unless bounding replaces it.
            Matrix identity = result.Clone();
            result.RotateAt(angle, Utils.CenterPoint(displayRect), MatrixOrder.Append);

            if (flistate.HasFlag(FlipState.doFlipHorizontal))
                result.Multiply(new Matrix(-1, 0, 0, 1, displayRect.Width, 0), MatrixOrder.Append);

            if (flistate.HasFlag(FlipState.doFlipVertical))
                result.Multiply(new Matrix(1, 0, 0, -1, 0, displayRect.Height), MatrixOrder.Append);

            if (OutputSize.IsEmpty)
                OutputSize = DisplaySize(result);

            // Fits the rotated image inside the output. An 800x400 image in a 400x300 output gives
            // min(0.5, 0.75) = 0.5. If either size is empty, the zoom falls back to 1.
            if (Mode.Value == StretchModes.StretchCentred || Mode.Value == StretchModes.StretchTopLeft)
            {
                SizeF fullSize = DisplaySize(result);

                if (OutputSize.IsEmpty || fullSize.IsEmpty)
                    LocalZoom = 1;
                else
                    LocalZoom = Math.Min(OutputSize.Width / fullSize.Width, OutputSize.Height / fullSize.Height);

                bounding = true;
            }

            // With bounding, the origin shift is taken from the rotated and flipped extent, so the
            // whole rotated image starts at the origin.
            if (bounding)
                identity = result.Clone();

            // For true size, the zoom is multiplied by the smaller image pixel dimension and
            // divided by the smaller screen pixel dimension.
            if (Mode.Value == StretchModes.TrueSize && ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty && mysize != SizeF.Empty)
                LocalZoom = LocalZoom * Math.Min(mysize.Height, mysize.Width) / Math.Min(ScreenPixelSize.Value.Height, ScreenPixelSize.Value.Width);

            result.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
            identity.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
            // The top-left corner of the normalized display area under the reference matrix is
            // moved to the origin by the translation that follows.
            PointF offset = Utils.NormalizeRect(DisplayAreaF(identity)).Location;
            result.Translate(-offset.X, -offset.Y, MatrixOrder.Append);
            StretchModes mod = Mode.Value;

            switch (mod)
            {
                case StretchModes.NoStretch:
                case StretchModes.TrueSize:
                    // The scroll offset is applied only when no presentation state display area
                    // controls placement.
                    if (ps == null || !UsePSFeature(PresentationStateFeatures.DisplayArea))
                        result.Translate(Offset.X, Offset.Y, MatrixOrder.Append);
                    break;

                case StretchModes.StretchTopLeft:
                    break;

                case StretchModes.StretchCentred:
                    // Centres the image by splitting the leftover output space equally on both
                    // sides.
                    SizeF screenPixels = Utils.NormalizeRect(DisplayAreaF(result)).Size;
                    result.Translate((OutputSize.Width - screenPixels.Width) / 2, (OutputSize.Height - screenPixels.Height) / 2, MatrixOrder.Append);
                    break;
            }

            if (screenAspect.HasValue)
                result.Scale(Math.Max(1f, 1f / screenAspect.Value), Math.Max(1f, screenAspect.Value), MatrixOrder.Append);

            return MatrixExtensions.Clean(result);
        }

        public string StudyUID
        {
            get
            {
                return DataSet.StudyUID;
            }
            set
            {
                DataSet.StudyUID = value;
            }
        }

    }
}
