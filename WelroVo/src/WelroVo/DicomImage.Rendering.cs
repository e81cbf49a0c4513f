/*
 * Renders one frame of the image into a caller's byte or ushort buffer through a lookup table,
 * then draws shutter and overlay bitmaps on top. Render clips the map area to the transformed
 * image and the coverage, obtains a pixel request, and can replace the source with a 16-bit
 * mask-subtracted buffer. It then either hands the whole job to Smooth or maps each destination
 * row through row and column lookups in parallel. GetLookup supplies the table, reusing
 * CachedLookup or a shared cache when CacheableLUT allows it.
 */
using System;
using WelroVo.Enums;
using System.Collections.Generic;
using SkiaSharp;
using System.IO;
using System.Linq;
using System.Drawing;
using WelroVo.Internal;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Decides whether the lookup can be taken from the shared cache. The usage picks which of
        /// the modality (f1), VOI (uV) and presentation (inup) stages apply: DICOM turns all three
        /// off, PREMASK keeps only modality. The result is true only when no final colour list,
        /// palette colour, presentation-state transform, usable stage LUT, gamma other than 1
        /// without a state, or explicit LUT is present.
        /// </summary>
        internal bool CacheableLUT(DrawType t, int mininput, int maxinput, int OutputBits, IList<Color>
            final, RenderUsage use, bool fromMask, DicomDataSet PS)
        {
            // Defaults to all stages on, which covers any usage the switch does not list.
            bool f1 = true, uV = true, inup = true;
            bool flag_modality, flag_voi, flag_presentation;
            int ModalityLUT, VoiLUT, PresentationLUT;

            switch (use)
            {
                case RenderUsage.SCREEN:
                    f1 = uV = inup = true;
                    break;
                case RenderUsage.PRINT:
                    f1 = uV = inup = true;
                    break;
                case RenderUsage.BITS:
                    f1 = uV = inup = true;
                    break;
                case RenderUsage.DICOM:
                    f1 = uV = inup = false;
                    break;
                case RenderUsage.PREMASK:
                    f1 = true;
                    uV = inup = false;
                    break;
            }

            // Input built from a mask never gets the modality stage.
            if (fromMask)
                f1 = false;

            ModalityLUT = this.ModalityLUT;
            VoiLUT = this.VoiLUT;
            PresentationLUT = this.PresentationLUT;

            // Any caller-supplied final colour list rules out caching.
            if (final != null)
                return false;

            // A stage counts only when the usage enables it and the image reports a positive LUT
            // value for it.
            flag_modality = f1 && ModalityLUT > 0;
            flag_voi = uV && VoiLUT > 0;
            flag_presentation = inup && PresentationLUT > 0;

            if (UncompressedPI == "PALETTE COLOR")
                return false;

            // For mono images with a presentation state, UsePSFeature reporting any of the three
            // transforms rules out caching.
            bool usePresentationState = IsMono() && PS != null;
            if (usePresentationState && UsePSFeature(PresentationStateFeatures.ModalityTransform
                | PresentationStateFeatures.VoiTransform | PresentationStateFeatures.PresentationTransform))
                return false;

            DicomDataSet presentation_modality = PresentationMsg(PS, PresentationStateFeatures.ModalityTransform);
            CLut modality_lut = new CLut();
            // The modality flag survives only if a presentation message exists and FromLUT
            // succeeds on its modality LUT sequence.
            flag_modality = flag_modality && presentation_modality != null
                && modality_lut.FromLUT(presentation_modality, Keyword.ModalityLUTSequence, VoiLUT);
            if (f1 && flag_modality)
                return false;

            DicomDataSet presentation_voi = PresentationMsg(PS, PresentationStateFeatures.VoiTransform);
            CLut voi_lut = new CLut();
            flag_voi = flag_voi && presentation_voi != null
                && voi_lut.FromLUT(presentation_voi, Keyword.VOILUTSequence, VoiLUT);
            if (uV && flag_voi)
                return false;

            // Gamma is only considered when no presentation state is applied to a mono image.
            if (!usePresentationState && Gamma != 1f)
                return false;

            DicomDataSet presentation_presentation = PresentationMsg(PS, PresentationStateFeatures.PresentationTransform);
            CLut presentation_lut = new CLut();
            flag_presentation = flag_presentation
                && presentation_lut.FromLUT(presentation_presentation, Keyword.PresentationLUTSequence, PresentationLUT);
            if (inup && flag_presentation)
                return false;

            // LUTs set directly on the image also rule out caching.
            if (ExplicitModalityLUT != null)
                return false;
            if (ExplicitVOILUT != null)
                return false;

            return ExplicitPresentationLUT == null;
        }

        /// <summary>
        /// Returns dcDest, freshly allocated if both buffers were null, or an empty array when the
        /// image has no rows, columns or bytes. A frame of -1 means the current Frame.
        /// </summary>
        internal byte[] Render(byte[] dcDest, ushort[] shDest, Rectangle MapArea, DrawType OutputType
            , Matrix m1, Rectangle Coverage, int MapRowStep, int MapColStep, int OutputBits
            , IList<Color> finallookup, bool useSmoothing, RenderUsage use, int frame
            , bool useMasking, bool UseCache, bool Synchronous)
        {
            if (frame == -1) {
                frame = Frame;
            }

            // m1_temp is the working transform; masking translates it or replaces it with a unity
            // matrix plus an offset.
            Matrix m1_temp = m1.Clone(true);
            Rectangle ImageArea = DisplayArea(m1_temp);
            // For example, MapArea (0,0,512,512) and ImageArea (100,50,300,400) give DrawArea
            // (100,50,300,400) before Coverage trims it further.
            Rectangle DrawArea = Rectangle.Intersect(MapArea , ImageArea);
            Coverage = Rectangle.Intersect(Coverage, MatrixExtensions.Transform(m1, new Rectangle(Point.Empty , Size), true));
            DrawArea.Intersect(Coverage);
            // Interpolation is the opposite of smoothing and adds a half-pixel shift to the source
            // mapping later.
            bool useInterpolation = !useSmoothing;
            if (this.Size.Height == 0 || Size.Width == 0 || DataSet.Bytes == 0) {
                return Array.Empty<byte>();
            }

            // With no destination given, one byte buffer of MapRowStep times MapArea.Height is
            // made, e.g. 1536 x 512 = 786432 bytes.
            if (dcDest == null && shDest == null) {
                dcDest = Utils.NewByte(MapRowStep * MapArea.Height);
            }
            
            PixelRequest Request = DataSet.BestResolution1(m1, frame, Synchronous ? RequestType.SYNC : RequestType.ASYNC);
            if (Request == null) {
                return dcDest;
            }

            // Mono outputs request a single component.
            if (OutputType == DrawType.MONO8 || OutputType == DrawType.MONO16 || OutputType == DrawType.MONO32) {
                Request.Components = 1;
            }

            // window correct each pixel
            float wLevel;
            float wWidth;
            // If window level and width cannot be found, the destination is returned as it is.
            if (!GetWLandWW(out wLevel, out wWidth, Synchronous)) {
                return dcDest;
            }

            if (finallookup == null) {
                finallookup = GetColourTable();
            }

            if (DicomGlobal.RenderException) {
                // Each key splits into group and element, e.g. 0x00280010 into 0x0028 and 0x0010;
                // these are Rows, Columns, Bits Stored and Pixel Data.
                foreach (uint key in new uint[] {(0x00280010),  (0x00280011), 0x00280101, 0x7FE00010 }) {
                    ushort group = (ushort)(key >> 16);
                    ushort element = (ushort)(key & 0xffff);
                    if (DataSet[group, element].Exists == false)
                        throw new DicomException(ErrorCode.MissingElement, group, element);
                }
            }

            int InputBytes = DataSet.Bytes;
            DicomDataSet presentation_state = UsedPresentationState(frame);
            int sw = Request.ScaledSize(DataSet).Width;
            int sh = Request.ScaledSize(DataSet).Height;
            int bytes = DataSet.Bytes * DataSet.Planes;
            DrawType inputType = DataSet.PIType();

            int y1 = DrawArea.Top;
            int y2 = DrawArea.Bottom;
            int x1 = DrawArea.Left;
            int x2 = DrawArea.Right;
            int yn = y2 - y1;
            int xn = x2 - x1;
            int offset1;
            byte[] dcSrc = null;
            ushort[] dcSrc2S = null;
            uint[] dcSrc4S = null;
            bool overriden = false;
            int mapOffset;
            int mapWidth;
            // With planar data, the next component lies a whole plane (sw*sh) away and a row is sw
            // samples. Interleaved data keeps components adjacent, so a row is sw*bytes and a
            // pixel step is bytes, e.g. 512*3 = 1536 and 3.
            if (DataSet.PlanarConfig > 0) {
                mapOffset = sw;
                mapWidth = 1;
                offset1 = sw * sh;
            }
            else {
                mapOffset = sw * bytes;
                mapWidth = bytes;
                offset1 = 1;
            }

            // Converts the steps from bytes to samples, e.g. Bytes 2, Planes 3, sw 512: mapOffset
            // 3072 becomes 1536 and mapWidth 6 becomes 3.
            if (OutputType != DrawType.UNCHANGED && DataSet.PlanarConfig == 0) {
                mapOffset /= DataSet.Bytes;
                mapWidth /= DataSet.Bytes;
            }
            Size scaledSize = Request.ScaledSize(DataSet);

            DicomMaskRange maskRange = MaskDetails(frame);
            if (maskRange != null & useMasking) {
                ushort[] mask1S;
                ushort[] mask2S;
                Rectangle area;
                // Both buffers cover only the draw area and are rendered as 12-bit MONO16:
                // contrast frames into mask2S, and then, after the mask shift, mask frames into
                // mask1S.
                mask1S = Utils.NewUshort(xn * yn);
                mask2S = Utils.NewUshort(xn * yn);
                area = new Rectangle(0, 0, xn, yn);
                // The translation moves the draw area's top-left corner to 0,0 of the buffers.
                m1_temp.Translate(-x1, -y1, MatrixOrder.Append);
                RenderAverage(RenderUsage.PREMASK, area, DrawType.MONO16, mask2S, 12, maskRange.ContrastFrames, false, m1_temp, Synchronous);
                m1_temp.Translate(maskRange.MaskShift.X, maskRange.MaskShift.Y, MatrixOrder.Prepend);
                RenderAverage(RenderUsage.PREMASK, area, DrawType.MONO16, mask1S, 12, maskRange.MaskFrames, false, m1_temp, Synchronous);
                dcSrc2S = Utils.NewUshort(xn * yn);
                // With a fraction below 1 only part of the mask is removed, e.g. contrast 1000,
                // mask 600 and fraction 0.5 give 1000 - 300 = 700.
                if (maskRange.MaskFraction == 1.0) {
                    for (int loop = 0; loop < xn * yn; loop++) {
                        dcSrc2S[loop] = (ushort)(mask2S[loop] - mask1S[loop]);
                    }
                }
                else {
                    for (int loop = 0; loop < mask2S.Length; loop++) {
                        dcSrc2S[loop] = (ushort)(mask2S[loop] - (short)(mask1S[loop] * maskRange.MaskFraction));
                    }
                }
                // From here on, the subtracted buffer is the source: 16-bit mono, one sample per
                // pixel, xn samples per row. A unity matrix offset by x1,y1 maps destination
                // points straight onto it.
                inputType = DrawType.MONO16;
                InputBytes = 2;  //only for greymaps!


                m1_temp = new Matrix();  //unity
                useSmoothing = false;
                m1_temp.Translate(x1, y1);
                mapOffset = xn;
                mapWidth = 1;
                offset1 = 1;
                overriden = true;
                scaledSize = new Size(xn, yn);
            }

            Matrix inverted = MatrixExtensions.InvertCopy(m1_temp);
            // If Smooth reports success it has filled the destination, and the plain render is
            // skipped.
            if (useSmoothing && Smooth(dcDest, shDest, m1_temp, DrawArea, use, MapArea, inputType, OutputType
                    , MapRowStep, MapColStep, OutputBits, frame, finallookup, useSmoothing, useMasking, Request)) {
                return dcDest;
            }

            if (OutputType == DrawType.UNCHANGED) {
                inputType = DrawType.UNCHANGED;
            }
            int offset2 = offset1 * 2;
            if (xn == 0 || yn == 0) {
                return dcDest;
            }
            CLookup lookup = GetLookup(OutputType, OutputBits, finallookup, use, InputBytes, presentation_state, overriden);
            // A colour lookup turns mono input into the matching palette type.
            if (!lookup.IsMono && inputType == DrawType.MONO8) {
                inputType = DrawType.PALETTE8;
            }
            if (!lookup.IsMono && inputType == DrawType.MONO16) {
                inputType = DrawType.PALETTE16;
            }

            // pl1 maps destination points to source samples, scaled by the request's zoom.
            Matrix pl1 = inverted.Clone();
            pl1.Scale(Request.Zoom, Request.Zoom, MatrixOrder.Append);

            if (useInterpolation) {
                pl1.Translate(0.5f, 0.5f, MatrixOrder.Prepend);
            }
            CreateRowColLookups(out var rowlookup, out var collookup, out Point[] rowStep, out Point[] colStep
                , x1, y1, mapWidth, mapOffset, xn, yn, pl1, false, scaledSize);
            // The draw area is grown by one pixel each side before being mapped back to image
            // space, which sets the area the request asks for.
            Rectangle tempRectangle = DrawArea;
            tempRectangle.Inflate(1, 1);
            Rectangle requestArea = MatrixExtensions.Transform(inverted, tempRectangle, true);
            Request.Area = Utils.RectangleDivide(requestArea, Size);

            // Offset of the draw area's first pixel in the destination, e.g. y1 50, x1 100,
            // MapRowStep 1536, MapColStep 3 and MapArea at 0,0 give 76800 + 300 = 77100.
            int adjustedOffset = (y1 - MapArea.Y) * MapRowStep + (x1 - MapArea.X) * MapColStep;
            // The "NoMainRender" override skips both the pixel loop and the overlays.
            if (DataSet.Overrides.ContainsKey("NoMainRender")) {
                return dcDest;
            }

            // Picks the source array by input type; the 16-bit case keeps a mask-subtracted buffer
            // if one was built.
            switch (inputType) {
                case DrawType.RGB:
                case DrawType.BGR:
                case DrawType.PALETTE8:
                case DrawType.YBR:
                case DrawType.MONO8:
                case DrawType.UNCHANGED:
                case DrawType.YBR_ICT:
                case DrawType.YBR_RCT:
                    dcSrc = FrameAddressByte1(frame, Request);
                    break;
                case DrawType.RGB16:
                case DrawType.PALETTE16:
                case DrawType.MONO16:
                    if (dcSrc2S == null) {
                        dcSrc2S = FrameAddressUshort1(frame, Request);
                    }
                    break;
                case DrawType.MONO32:
                    if (dcSrc4S == null) {
                        dcSrc4S = FrameAddressUInt1(frame, Request);
                    }
                    break;

            }

            // Render loop
            Parallel.For(0, yn, row =>
            {
                // Each row writes at its own offset, adjustedOffset + MapRowStep * row, so rows
                // can be drawn in parallel.
                DrawAreaRow(rowlookup, collookup, dcDest, shDest, adjustedOffset + MapRowStep * row
                    , MapRowStep, MapColStep, OutputType, dcSrc, dcSrc2S, dcSrc4S, bytes, row, frame, xn
                    , inputType, offset1, offset2, lookup);
            });

            // Overlays
            bool[] currentOverlays = new bool[16];
            DicomDataSet ds = PresentationMsg(presentation_state, PresentationStateFeatures.Overlays);
            var shuttershape = ds.Element(Keyword.ShutterShape);
            // Scales 8-bit overlay values to the output depth: 8 bits give 1, and 16 bits give
            // 256.
            int mask = Math.Max(1, 1 << OutputBits - 8);

            if (ShowShutter && shuttershape.ExistsWithValue && shuttershape.String.IndexOf("BITMAP") > -1) {
                var shutterGroup = ds.Element(Keyword.ShutterOverlayGroup).ToUshort();
                // Keeps the high byte of the 16-bit presentation value, e.g. 0xFFFF gives 255.
                var shutterData = (byte)( ds.Element(Keyword.ShutterPresentationValue).ToUshort() >> 8);
                AddOverlay2(OutputType, dcDest, adjustedOffset, rowStep, colStep, xn, yn, MapRowStep, MapColStep
                    , shutterGroup, ds, DataSet, shutterData * mask, Color.FromArgb(255, shutterData, shutterData, shutterData), bytes, frame);
                // Marks the group as drawn, e.g. group 0x6002 sets index 1, so the fallback loop
                // below skips it.
                currentOverlays[(shutterGroup - 0x6000) / 2 % 16] = true;
            }

            // For each graphic layer, draws every overlay group from 0x6000 to 0x601E whose
            // (gggg,1001) activation layer matches the layer name, in that layer's mono and colour
            // values.
            var cg = new CGraphicLayer(ds);
            while (cg.Next() != null) {
                for (ushort loop = (0x6000); loop < (0x6020); loop += 2) {
                    var cg1 = ds.Element(loop, 0x1001);
                    if (cg1.ExistsWithValue && cg1.String == cg.Name) {
                        AddOverlay2(OutputType, dcDest, adjustedOffset, rowStep, colStep, xn, yn, MapRowStep, MapColStep, loop, ds
                            , DataSet, (byte)(cg.MonoValue >> 8) * mask, cg.ColourValue, bytes, frame);
                        currentOverlays[(loop - 0x6000) / 2 % 16] = true;
                    }
                }
            }

            // Without a presentation state, any visible overlay not yet drawn is added in its own
            // colour.
            if (presentation_state == null) {
                ushort loop;
                for (loop = 0; loop < 16; loop++) {
                    if ((currentOverlays[loop] == false) && (OverlayVisible[loop])) {
                        AddOverlay2(OutputType, dcDest, adjustedOffset, rowStep, colStep, xn, yn, MapRowStep, MapColStep, (ushort)(0x6000 + loop * 2), ds, DataSet
                            , (Utils.RGBTOMONOByte(OverlayColour[loop])) * mask, OverlayColour[loop], bytes, frame);
                    }
                }
            }
            return dcDest;
        }

        /// <summary>
        /// Builds a screen lookup with no final colour list or presentation state. Depths above 8
        /// bits use MONO16 and return Mono16, and any other depth returns Mono8.
        /// </summary>
        protected Array ScreenLUT(int Bits)
        {
            DrawType dPIType;
            if (Bits > 8)
            {
                dPIType = DrawType.MONO16;
            }
            else
            {
                dPIType = DrawType.MONO8;
            }
            CLookup lookup = GetLookup(dPIType, Bits, null, RenderUsage.SCREEN, DataSet.Bytes, null, false);
            if (dPIType != DrawType.MONO8)
            {
                return lookup.Mono16;
            }
            return lookup.Mono8;
        }

        /// <summary>
        /// Builds a CLookup from this image's settings and returns CachedLookup when it compares
        /// equal. Otherwise CachedLookup is cleared, and for non-UNCHANGED output the shared cache
        /// is tried when CacheableLUT allows it before a new table is created over inputs 0 to
        /// 2^(8*inputbytes)-1. For example, 2 input bytes span 0 to 65535. UNCHANGED output gets an
        /// empty CLookup.
        /// </summary>
        private CLookup GetLookup(DrawType OutputType, int OutputBits, IList<Color> finallookup
            , RenderUsage use, int inputbytes, DicomDataSet ps, bool maskinuse)
        {
            CLookup m = new CLookup();
            m.SetCacheData(this, OutputType, OutputBits, use, maskinuse, ps);
            CLookup n = null;
            if (CachedLookup != null && CachedLookup.CompareTo(m) == 0)
            {
                n = CachedLookup;
            }
            else
            {
                CachedLookup = null;
                if (OutputType != DrawType.UNCHANGED)
                {
                    bool cacheable = CacheableLUT(OutputType, 0, (1 << inputbytes * 8) - 1, OutputBits, finallookup, use, maskinuse, ps);
                    if (cacheable)
                    {
                        n = CLookup.CheckCache(m);
                    }
                    if (n == null)
                    {
                        n = m;
                        n.Create(this, OutputType, 0, (1 << inputbytes * 8) - 1, OutputBits, finallookup, use, maskinuse, ps, cacheable);
                    }
                }
                else
                {
                    n = new CLookup();
                }
            }
            return n;
        }
    }
}
