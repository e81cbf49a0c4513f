/*
 * Part of DicomImage that picks the presentation state governing a frame, works out the pixel
 * aspect ratio from it or from the image's own attributes, fetches uncompressed frame pixels and
 * renders frames to SkiaSharp bitmaps. Setting PresentationState or PresentationStates triggers
 * InternalUpdateAll. UsedPresentationState prefers the explicitly set state when it applies to the
 * frame, otherwise the first applicable entry of the collection. AspectRatio asks
 * UsedPresentationState first and falls back to the data set's PixelSpacing and then
 * PixelAspectRatio. CheckDisplayedAreaSelectionSequence validates a presentation state before any
 * of its values are read, throwing DicomException on a missing element.
 */
namespace WelroVo
{
    using SkiaSharp;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Text.RegularExpressions;
    using WelroVo.Enums;
    using WelroVo.Exceptions;
    using WelroVo.Internal;
    using IO.Serializers;
    using IO.Storage;
    using Utilities;
    using static System.FormattableString;

    internal partial class DicomImage
    {
        /// <summary>
        /// Frame -1 means the current frame. A null DataSet or Pixels throws, so the initial empty
        /// array is only a placeholder that the success path overwrites. OldFrame is set to the
        /// current frame only while it is still -1.
        /// </summary>
        internal ushort[] FrameAddressUshort1(int Frame, PixelRequest request)
        {
            ushort[] Pixels = new ushort[0];
            if (DataSet != null && DataSet.Pixels != null)
            {
                if (Frame == -1)
                    Frame = this.Frame;
                Pixels = DataSet.Pixels.UncompressedAddressUshort(Frame, this.DataSet, request, true).UShortArray;
                if (OldFrame == -1) OldFrame = this.Frame;
            }
            else
            {
                throw new DicomException(DicomError.NullReference);
            }
            return Pixels;
        }

        /// <summary>
        /// Same flow as FrameAddressUshort1, but reads the decoded frame as a uint array.
        /// </summary>
        internal uint[] FrameAddressUInt1(int Frame, PixelRequest request)
        {
            uint[] Pixels = new uint[0];
            if (DataSet != null && DataSet.Pixels != null)
            {
                if (Frame == -1)
                    Frame = this.Frame;
                Pixels = DataSet.Pixels.UncompressedAddressUint(Frame, this.DataSet, request, true).UIntArray;
                if (OldFrame == -1) OldFrame = this.Frame;
            }
            else
            {
                throw new DicomException(DicomError.NullReference);
            }
            return Pixels;
        }

        /// <summary>
        /// Convenience overload that discards the derived pixel size.
        /// </summary>
        internal float AspectRatio(bool ToScreen, bool OverRidePS, int Frame)
        {
            SizeF ImagePixelSize;
            return AspectRatio(ToScreen, OverRidePS, Frame, out ImagePixelSize);
        }

        /// <summary>
        /// Returns x/y, where x and y are components 1 and 2 of the chosen attribute. Unlike the
        /// pixel fetchers, any Frame of 0 or below maps to the current frame. Example:
        /// PresentationPixelSpacing of 0.5 and 0.25 gives 2 and an ImagePixelSize of width 0.25,
        /// height 0.5.
        /// </summary>
        internal float AspectRatio(bool ToScreen, bool OverRidePS, int Frame, out SizeF ImagePixelSize)
        {
            float xRatio = 0, yRatio = 0, result;
            DicomDataSet ps_DataSet, ps;
            DicomAttribute attr_DisplayedAreaSQ, attr_PresentationPixelSpacing, attr_PresentationPixelAspectRatio;
            float n1, n2;
            string units;

            ImagePixelSize = SizeF.Empty;

            if (Frame <= 0)
                Frame = this.Frame;

            ps_DataSet = UsedPresentationState(Frame);

            if (ps_DataSet != null && ps_DataSet != DicomDataSet.Empty)
            {
                // Validation runs before any lookup, so a malformed presentation state throws
                // instead of quietly yielding ratio 1.
                CheckDisplayedAreaSelectionSequence(ps_DataSet);
                attr_DisplayedAreaSQ = ps_DataSet.Element(Keyword.DisplayedAreaSelectionSequence);
                // When no sequence item matches, the result is 1 and ImagePixelSize stays Empty.
                ps = MatchingItem(attr_DisplayedAreaSQ, !ToScreen);

                if (ps == null)
                {
                    return 1;
                }

                attr_PresentationPixelSpacing = ps.Element(Keyword.PresentationPixelSpacing);
                if (attr_PresentationPixelSpacing.ExistsWithValue)
                {
                    xRatio = Utils.FloatParse(attr_PresentationPixelSpacing.Component(1));
                    yRatio = Utils.FloatParse(attr_PresentationPixelSpacing.Component(2));
                    // Non-positive spacing values fall through to PresentationPixelAspectRatio
                    // instead of being used.
                    if ((xRatio > 0) && (yRatio > 0))
                    {
                        ImagePixelSize = new SizeF(yRatio, xRatio);
                        return xRatio / yRatio;
                    }
                }

                attr_PresentationPixelAspectRatio = ps.Element(Keyword.PresentationPixelAspectRatio);
                if (!attr_PresentationPixelAspectRatio.ExistsWithValue)
                {
                    return 1;
                }

                xRatio = Utils.FloatParse(attr_PresentationPixelAspectRatio.Component(1));
                yRatio = Utils.FloatParse(attr_PresentationPixelAspectRatio.Component(2));

                // Ratios beyond 10:1 either way are treated as square; for example components 1
                // and 20 give 0.05, which is rejected, so 1 is returned and ImagePixelSize stays
                // Empty.
                if ((yRatio <= 0) || (xRatio <= 0) || (xRatio / yRatio > 10) || (yRatio / xRatio > 10))
                {
                    xRatio = 1;
                    yRatio = 1;
                    return xRatio / yRatio;
                }
                ImagePixelSize = new SizeF(yRatio, xRatio);
                return xRatio / yRatio;
            }

            // Reached only when no applicable presentation state exists; any exception in this
            // fallback is swallowed and yields 1.
            try
            {
                DicomAttribute attr_PixelAspectRatio;

                // Used only when the reported units contain "mm"; n1 0.5 and n2 0.25 give 0.5.
                if (DataSet.PixelSpacing(out n1, out n2, out units, RectangleF.Empty, Frame) && units.Contains("mm"))
                {
                    ImagePixelSize = new SizeF(n2, n1);
                    result = n2 / n1;
                }
                else
                {
                    attr_PixelAspectRatio = DataSet.Element(Keyword.PixelAspectRatio);
                    if (attr_PixelAspectRatio.ExistsWithValue)
                    {
                        xRatio = Utils.FloatParse(attr_PixelAspectRatio.Component(1));
                        yRatio = Utils.FloatParse(attr_PixelAspectRatio.Component(2));

                        // A zero component would divide by zero or give zero, so it is treated as
                        // square.
                        if ((xRatio == 0) || (yRatio == 0))
                            result = 1;
                        else
                            result = xRatio / yRatio;
                    }
                    else
                    {
                        result = 1;
                    }
                }
            }
            catch
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Only the first sequence item is checked. TRUE SIZE additionally needs
        /// PresentationPixelSpacing and MAGNIFY needs PresentationPixelMagnificationRatio; other
        /// modes need neither.
        /// </summary>
        private static void CheckDisplayedAreaSelectionSequence(DicomDataSet ds)
        {
            CheckAndThrowException(ds, Keyword.DisplayedAreaSelectionSequence);

            var sequence = ds[Keyword.DisplayedAreaSelectionSequence].Value as DicomDataSetCollection;
            var item = sequence.FirstOrDefault();

            CheckAndThrowException(item, Keyword.DisplayedAreaTopLeftHandCorner);
            CheckAndThrowException(item, Keyword.DisplayedAreaBottomRightHandCorner);
            CheckAndThrowException(item, Keyword.PresentationSizeMode);

            switch (item[Keyword.PresentationSizeMode].Value.ToString())
            {
                case "TRUE SIZE":
                    CheckAndThrowException(item, Keyword.PresentationPixelSpacing);
                    break;

                case "MAGNIFY":
                    CheckAndThrowException(item, Keyword.PresentationPixelMagnificationRatio);
                    break;
            }

            // Whatever the mode, either pixel spacing or an aspect ratio must be present with a
            // value.
            if (!item[Keyword.PresentationPixelSpacing].ExistsWithValue)
                CheckAndThrowException(item, Keyword.PresentationPixelAspectRatio);
        }

        /// <summary>
        /// Reports the group and element numbers of the keyword that is absent or empty.
        /// </summary>
        private static void CheckAndThrowException(DicomDataSet ds, Keyword keywordToCheck)
        {
            if (!ds[keywordToCheck].ExistsWithValue)
                throw new DicomException(DicomError.MissingRequiredElementInPresentationState, Utils.Group(keywordToCheck), Utils.Element(keywordToCheck));
        }

        /// <summary>
        /// The setter refreshes via InternalUpdateAll even when the same state is assigned again.
        /// </summary>
        public DicomDataSet PresentationState
        {
            get { return m_presentationState; }
            set
            {
                m_presentationState = value;
                InternalUpdateAll();
            }
        }

        /// <summary>
        /// Unlike PresentationState, a refresh happens only when a different collection reference
        /// is assigned.
        /// </summary>
        public DicomDataSetCollection PresentationStates
        {
            get { return m_PresentationStates; }
            set
            {
                if (m_PresentationStates != value)
                {
                    m_PresentationStates = value;
                    InternalUpdateAll();
                }
            }
        }

        /// <summary>
        /// Keeps collection order, which is what makes index 0 the preferred match in
        /// UsedPresentationState.
        /// </summary>
        internal DicomDataSetCollection ApplicablePresentationStateCollection(int Frame)
        {
            DicomDataSetCollection psc = new DicomDataSetCollection();
            foreach (DicomDataSet ps in PresentationStates)
            {
                if (ps.IsPresentationStateFor(this, Frame))
                {
                    psc.Add(ps);
                }
            }
            return psc;
        }

        internal DicomDataSetCollection ApplicablePresentationStateCollection()
        {
            return ApplicablePresentationStateCollection(Frame);
        }

        /// <summary>
        /// Returns DicomDataSet.Empty rather than null when nothing applies; AspectRatio checks for
        /// both.
        /// </summary>
        internal DicomDataSet UsedPresentationState(int Frame)
        {
            DicomDataSetCollection psc = default;
            if (m_presentationState != null && m_presentationState.IsPresentationStateFor(this, Frame))
            {
                return m_presentationState;
            }
            psc = ApplicablePresentationStateCollection(Frame);
            if (psc.Count == 0)
            {
                return DicomDataSet.Empty;
            }
            return psc[0];
        }

        /// <summary>
        /// WantedFrame is 1-based, so 0 is rejected. An empty ImageSize means the image's own Size.
        /// The display area derived from Matrix must have positive area.
        /// </summary>
        internal SKBitmap SKBitmap(SKSizeI ImageSize, SKFilterQuality Quality, Matrix Matrix, int WantedFrame, float WindowWidth = float.MinValue, float WindowCenter = float.MinValue, bool UseVOIIfPresent = true)
        {
            Rectangle Area = default;
            DicomDataSetCollection VOIs = default;
            if (WantedFrame == 0)
            {
                throw new DicomException(DicomError.Invalid, "'Frame' parameter is 1-index not 0, first frame number should be 1");
            }
            if (DataSet.Pixels == null)
            {
                throw new DicomException(DicomError.NoPixelDataToRender);
            }
            if (ImageSize == SKSizeI.Empty)
            {
                ImageSize = new SKSizeI(Size.Width, Size.Height);
            }
            Area = DisplayArea(Matrix);
            if (Area.Height * Area.Width <= 0)
            {
                throw new DicomException(DicomError.Invalid, "Invalid Area, check the Matrix parameter");
            }
            // An empty collection stands in for a missing sequence, so the Count check below needs
            // no null test.
            VOIs = DataSet[Keyword.VOILUTSequence].ExistsWithValue
                ? DataSet[Keyword.VOILUTSequence].Value as DicomDataSetCollection
                : new DicomDataSetCollection();

            // float.MinValue is the "not supplied" marker; the override applies only when both
            // values are given.
            if (WindowWidth != float.MinValue && WindowCenter != float.MinValue)
            {
                // The explicit window wins when VOI use is disabled or no VOI LUT exists. Removing
                // VOILUTSequence changes the data set itself, so later renders also lose it.
                if (!UseVOIIfPresent || VOIs.Count == 0)
                {
                    DataSet.Remove(Keyword.VOILUTSequence);
                    Width = WindowWidth;
                    Level = WindowCenter;
                }
            }

            // The unscaled render is disposed once resized; only the resized copy is returned.
            using (var source = BasicSKBitmap(true, Matrix, Area, WantedFrame))
            {
                return source.Resize(ImageSize, Quality);
            }
        }

        /// <summary>
        /// Renders the current frame with no window override and VOI use allowed.
        /// </summary>
        public Bitmap Bitmap(Size Size, PixelFormat Format, Matrix Matrix)
        {
            return Bitmap(Size, Format, Matrix, Frame, float.MinValue, float.MinValue, true);
        }
    }
}
