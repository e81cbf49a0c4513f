/*
 * Renders the visible part of one frame into an 8-, 16- or 32-bit output buffer through a lookup
 * table, then draws shutter and overlay bitmaps on top. RenderPixels works out the area to redraw
 * and how to step through the source pixels, and can subtract a mask frame from a contrast frame
 * first. It then gets a table from GetPaletteLut and renders every row in parallel through
 * DrawRequest.RenderFrame. GetPaletteLut reuses the cached `buffer` when its source description
 * matches. Otherwise it asks ShouldRenderLayer whether a shared table from PaletteLut.Acquire will
 * do, or builds a full one. BuildLookupArray returns that table's green channel as bytes or words.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal partial class ImageRenderer : IDisposable
{
    #region RENDERING

    /// <summary>
    /// Whether the pixels can be rendered through a simple lookup without any modality, VOI or presentation LUT.
    /// </summary>
    internal bool ShouldRenderLayer(DrawType drawType, int minValue, int maxValue, int bitsToShift, IList<Color> palette, PixelBufferKind bufferKind, bool masked, DicomDataSet presentationState)
    {
        // All three stages start enabled, and bufferKind switches some off; a kind not listed in
        // the switch keeps all three.
        bool useModality = true, useVoi = true, usePresentation = true;

        switch (bufferKind)
        {
            case PixelBufferKind.First:
            case PixelBufferKind.Second:
            case PixelBufferKind.Third:
                useModality = true;
                useVoi = true;
                usePresentation = true;
                break;
            case PixelBufferKind.Fourth:
                useModality = false;
                useVoi = false;
                usePresentation = false;
                break;
            case PixelBufferKind.Fifth:
                useModality = true;
                useVoi = false;
                usePresentation = false;
                break;
        }

        // Masked input is already mask-subtracted data, so the modality stage is dropped for it.
        if (masked)
            useModality = false;

        int windowIndex = GetWindowIndex();
        int lutIndex = GetLutIndex();
        int frameIndex = GetFrameIndex();

        // Any explicit palette rules out a simple lookup, before any LUT sequence is loaded.
        if (palette != null)
            return false;

        // Each sequence flag holds only when its stage is enabled and the index read above is
        // greater than zero.
        bool hasModalityLUTSequence = useModality && windowIndex > 0;
        bool hasVOILUTSequence = useVoi && lutIndex > 0;
        bool hasPresentationLUTSequence = usePresentation && frameIndex > 0;

        if (GetPhotometricInterpretation() == "PALETTE COLOR")
            return false;

        // A presentation state that carries any of the modality, VOI or presentation transforms
        // needs a built table.
        bool hasPresentationState = Evaluate() && presentationState != null;
        if (hasPresentationState && HasFeature(PresentationStateFeatures.ModalityTransform | PresentationStateFeatures.VoiTransform | PresentationStateFeatures.PresentationTransform))
            return false;

        // Modality LUT
        DicomDataSet modalityState = ApplyPresentationState(presentationState, PresentationStateFeatures.ModalityTransform);
        WindowLevelMapper modalityMapper = new WindowLevelMapper();
        // The && chain stops early, so TryLoadFromDataSet runs only when the stage and index allow
        // it and a state dataset exists.
        hasModalityLUTSequence = hasModalityLUTSequence && modalityState != null && modalityMapper.TryLoadFromDataSet(modalityState, Keyword.ModalityLUTSequence, lutIndex);
        if (useModality && hasModalityLUTSequence)
            return false;

        // VOI LUT
        DicomDataSet voiState = ApplyPresentationState(presentationState, PresentationStateFeatures.VoiTransform);
        WindowLevelMapper voiMapper = new WindowLevelMapper();
        hasVOILUTSequence = hasVOILUTSequence && voiState != null && voiMapper.TryLoadFromDataSet(voiState, Keyword.VOILUTSequence, lutIndex);
        if (useVoi && hasVOILUTSequence)
            return false;

        // Without a presentation state, any scale other than 1 needs a built table.
        if (!hasPresentationState && GetScale() != 1f)
            return false;

        // Presentation LUT
        DicomDataSet presentationLutState = ApplyPresentationState(presentationState, PresentationStateFeatures.PresentationTransform);
        WindowLevelMapper presentationMapper = new WindowLevelMapper();
        hasPresentationLUTSequence = hasPresentationLUTSequence && presentationMapper.TryLoadFromDataSet(presentationLutState, Keyword.PresentationLUTSequence, frameIndex);
        if (usePresentation && hasPresentationLUTSequence)
            return false;

        // The result is true only when all three lookup tables are null as well.
        if (PrimaryLookupTable != null)
            return false;
        if (SecondaryLookupTable != null)
            return false;
        return TertiaryLookupTable == null;
    }

    /// <summary>
    /// Renders the visible part of a frame into the output buffer
    /// </summary>
    internal byte[] RenderPixels(byte[] outBytes, ushort[] outUshorts, Rectangle subPlaneOffset, DrawType drawType, Matrix transform, Rectangle visibleMaskArea, int outStride, int pixelStep, int bitsToShift, IList<Color> palette, bool usesCache, PixelBufferKind bufferKind, int currentFrame, bool applyMasks, bool rotateMask, bool realTime)
    {
        // The request carries the output buffers and per-row parameters that every RenderFrame
        // call below shares.
        DrawRequest request = new DrawRequest();
        request.Owner = this;
        request.ByteBuffer = outBytes;
        request.ShortBuffer = outUshorts;
        request.Kind = drawType;
        request.Width = outStride;
        request.Height = pixelStep;
        // A currentFrame of -1 means the renderer's own CurrentFrame.
        request.Stride = currentFrame;
        if (request.Stride == -1)
            request.Stride = CurrentFrame;

        Matrix pixelTransform = MatrixExtensions.Copy(transform, true);
        Rectangle pixelBounds = GetBounds(pixelTransform);
        // The area to redraw is subPlaneOffset ∩ transformed image bounds ∩ visible area; for
        // example (0,0,100,100) ∩ (50,50,200,200) gives (50,50,50,50).
        Rectangle dirtyMaskArea = Rectangle.Intersect(subPlaneOffset, pixelBounds);
        visibleMaskArea = Rectangle.Intersect(visibleMaskArea, MatrixExtensions.TransformRectangle(transform, new Rectangle(Point.Empty, GetImageSize()), true));
        dirtyMaskArea.Intersect(visibleMaskArea);

        // An empty image, or zero bytes per sample, returns an empty array rather than the
        // caller's buffer.
        if (GetImageSize().Height == 0 || GetImageSize().Width == 0 || DataSet.Bytes == 0)
            return Array.Empty<byte>();

        // When the caller passes neither buffer, a byte buffer of Width × subPlaneOffset.Height is
        // allocated.
        if (request.ByteBuffer == null && request.ShortBuffer == null)
            request.ByteBuffer = DicomMediaUtilities.CreateByteArray((long)(request.Width * subPlaneOffset.Height));

        // realTime asks for pixels synchronously; with no pixel request the buffer comes back
        // unchanged.
        PixelRequest pixelRequest = DataSet.CreatePixelRequest(transform, request.Stride, realTime ? RequestType.Synchronous : RequestType.Background);
        if (pixelRequest == null)
            return request.ByteBuffer;

        if (request.Kind == DrawType.MONO8 || request.Kind == DrawType.MONO16 || request.Kind == DrawType.MONO32)
            pixelRequest.Components = 1;

        float windowWidth, windowCentre;
        // With no window available the buffer comes back unrendered.
        if (!TryGetWindow(out windowWidth, out windowCentre, realTime))
            return request.ByteBuffer;

        if (palette == null)
            palette = GetPalette();

        // For debugging purposes
        if (DicomGlobal.RenderException)
            foreach (uint tag in new uint[] { (uint)Keyword.Rows, (uint)Keyword.Columns, (uint)Keyword.BitsStored, (uint)Keyword.PixelData })
            {
                // The upper 16 bits of each tag are its group and the lower 16 its element.
                ushort group = (ushort)(tag >> 16);
                ushort element = (ushort)(tag & 0xFFFF);
                if (!DataSet[(int)group, (int)element].Exists)
                    throw new DicomException(2, (long)group, (long)element);
            }

        // Get values
        int bytesPerPixelPerSample = DataSet.Bytes;
        DicomDataSet maskImageParams = SelectPresentationState(request.Stride);
        int columns = pixelRequest.GetOutputSize(DataSet).Width;
        int rows = pixelRequest.GetOutputSize(DataSet).Height;
        // OffsetX is the bytes per interleaved pixel, e.g. 1 byte × 3 planes = 3.
        request.OffsetX = DataSet.Bytes * DataSet.Planes;
        request.OverlayKind = DataSet.GetDrawType();
        int top = dirtyMaskArea.Top;
        int bottom = dirtyMaskArea.Bottom;
        int left = dirtyMaskArea.Left;
        int right = dirtyMaskArea.Right;
        int height = bottom - top;
        request.Flags = right - left;
        request.OverlayShorts = null;
        request.OverlayInts = null;
        bool masked = false;

        int rowStep, sampleStep;
        // With planar data, the samples of one plane sit next to each other, and FrameCount holds
        // the plane size. With interleaved data, a row is columns × OffsetX bytes and a sample is
        // OffsetX bytes.
        if (DataSet.PlanarConfig > 0)
        {
            rowStep = columns;
            sampleStep = 1;
            request.FrameCount = columns * rows;
        }
        else
        {
            rowStep = columns * request.OffsetX;
            sampleStep = request.OffsetX;
            request.FrameCount = 1;
        }

        // Typed draw kinds index elements, not bytes, so interleaved steps are divided by the
        // sample size; 16-bit RGB gives a sampleStep of 6 / 2 = 3.
        if (request.Kind != DrawType.UNCHANGED && DataSet.PlanarConfig == 0)
        {
            rowStep /= DataSet.Bytes;
            sampleStep /= DataSet.Bytes;
        }

        Size sourceSize = pixelRequest.GetOutputSize(DataSet);
        DicomMaskRange maskRange = GetMaskRange(request.Stride);

        // Mask subtraction renders the contrast and mask frames as 12-bit MONO16 into buffers the
        // size of the redraw area.
        if (maskRange != null && applyMasks)
        {
            #region MaskRanges

            ushort[] maskUshorts = DicomMediaUtilities.CreateUInt16Array((long)(request.Flags * height));
            ushort[] contrastUshorts = DicomMediaUtilities.CreateUInt16Array((long)(request.Flags * height));
            Rectangle visibleMaskAreaLocalRelative = new Rectangle(0, 0, request.Flags, height);

            // The translation moves the redraw area to (0,0). The mask shift is prepended so that
            // it acts in source coordinates before the rest of the transform.
            pixelTransform.Translate(-left, -top, MatrixOrder.Append);
            RenderMaskFrame(PixelBufferKind.Fifth, visibleMaskAreaLocalRelative, DrawType.MONO16, contrastUshorts, 12, maskRange.ContrastFrames, false, pixelTransform, realTime);
            pixelTransform.Translate(maskRange.MaskShift.X, maskRange.MaskShift.Y, MatrixOrder.Prepend);
            RenderMaskFrame(PixelBufferKind.Fifth, visibleMaskAreaLocalRelative, DrawType.MONO16, maskUshorts, 12, maskRange.MaskFrames, false, pixelTransform, realTime);

            request.OverlayShorts = DicomMediaUtilities.CreateUInt16Array((long)(request.Flags * height));

            // A fraction of 1 subtracts the mask directly. Otherwise the mask is scaled and
            // truncated first, e.g. a mask of 1000 at 0.5 subtracts 500.
            if (maskRange.MaskFraction == 1f)
            {
                for (int cnt = 0; cnt < request.Flags * height; cnt++)
                {
                    request.OverlayShorts[cnt] = (ushort)(contrastUshorts[cnt] - maskUshorts[cnt]);
                }
            }
            else
            {
                for (int cnt = 0; cnt < contrastUshorts.Length; cnt++)
                {
                    request.OverlayShorts[cnt] = (ushort)(contrastUshorts[cnt] - ((short)(maskUshorts[cnt] * maskRange.MaskFraction)));
                }
            }

            // From here on the source is the local difference buffer: 2 bytes per sample,
            // contiguous rows, a plain translation back to left/top, no cache, and a masked table.
            request.OverlayKind = DrawType.MONO16;
            bytesPerPixelPerSample = 2;
            pixelTransform = new Matrix();
            usesCache = false;
            pixelTransform.Translate(left, top);
            rowStep = request.Flags;
            sampleStep = 1;
            request.FrameCount = 1;
            masked = true;
            sourceSize = new Size(request.Flags, height);

            #endregion
        }

        Matrix inverseTransform = MatrixExtensions.Inverse(pixelTransform);

        // A cache hit has already filled the output, so rendering stops here.
        if (usesCache && RenderFromCache(request.ByteBuffer, request.ShortBuffer, pixelTransform, dirtyMaskArea, bufferKind, subPlaneOffset, request.OverlayKind, request.Kind, request.Width, request.Height, bitsToShift, request.Stride, palette, usesCache, applyMasks, pixelRequest))
            return request.ByteBuffer;

        // Handle unknown draw type
        if (request.Kind == DrawType.UNCHANGED)
            request.OverlayKind = DrawType.UNCHANGED;

        request.Depth = request.FrameCount * 2;

        // A redraw area clipped to zero width or height leaves the buffer as it is.
        if (request.Flags == 0 || height == 0)
            return request.ByteBuffer;

        request.Palette = GetPaletteLut(request.Kind, bitsToShift, palette, bufferKind, bytesPerPixelPerSample, maskImageParams, masked);

        // When the table is not in palette mode, MONO8 and MONO16 sources go through the PALETTE8
        // and PALETTE16 paths.
        if (!request.Palette.GetIsPaletteMode() && request.OverlayKind == DrawType.MONO8)
            request.OverlayKind = DrawType.PALETTE8;
        if (!request.Palette.GetIsPaletteMode() && request.OverlayKind == DrawType.MONO16)
            request.OverlayKind = DrawType.PALETTE16;

        // fillMatrix maps output pixels back to source pixels, scaled by the request's zoom.
        Matrix fillMatrix = inverseTransform.Clone();
        fillMatrix.Scale(pixelRequest.Zoom, pixelRequest.Zoom, MatrixOrder.Append);

        // Each output pixel takes the source pixel under its centre, so a flip or rotation maps
        // output column 0 onto the last source column rather than one past it.
        fillMatrix.Translate(.5F, .5F, MatrixOrder.Prepend);

        Point[] maskSourcePoints, maskDestPoints;
        // Fills the per-row lengths and offsets that RenderFrame reads, and the point pairs that
        // the overlay copies use.
        TraceLinePixels(out request.Lengths, out request.Offsets, out maskSourcePoints, out maskDestPoints, left, top, sampleStep, rowStep, request.Flags, height, fillMatrix, false, sourceSize);

        Rectangle visibleMaskAreaV = dirtyMaskArea;
        // The area grows by one pixel so that edge source pixels are fetched, and NormalizeRect
        // then clamps it to the image size.
        visibleMaskAreaV.Inflate(1, 1);
        Rectangle visibleDestRect = MatrixExtensions.TransformRectangle(inverseTransform, visibleMaskAreaV, true);
        pixelRequest.Area = DicomMediaUtilities.NormalizeRect(visibleDestRect, GetImageSize());

        // Threshold is where the redraw area starts in the output buffer. With top − Y = 2, Width
        // 400, left − X = 3 and Height 4, it is 2 × 400 + 3 × 4 = 812.
        request.Threshold = (top - subPlaneOffset.Y) * request.Width + (left - subPlaneOffset.X) * request.Height;

        // The "NoMainRender" override skips both the pixel render and the overlays.
        if (DataSet.Overrides.ContainsKey("NoMainRender"))
            return request.ByteBuffer;

        request.OverlayBytes = null;

        // Handle values that may vary depending on type
        switch (request.OverlayKind)
        {
            case DrawType.RGB:
            case DrawType.BGR:
            case DrawType.YBR:
            case DrawType.PALETTE8:
            case DrawType.MONO8:
            case DrawType.UNCHANGED:
            case DrawType.YBR_ICT:
            case DrawType.YBR_RCT:
                request.OverlayBytes = GetPixelData(request.Stride, pixelRequest);
                break;
            case DrawType.PALETTE16:
            case DrawType.MONO16:
            case DrawType.RGB16:
                if (request.OverlayShorts == null)
                    request.OverlayShorts = GetPixelsUShort(request.Stride, pixelRequest);
                break;
            case DrawType.MONO32:
                if (request.OverlayInts == null)
                    request.OverlayInts = GetPixelsUInt(request.Stride, pixelRequest);
                break;
        }

        // Rows 0 to height − 1 are rendered concurrently, one call per row, all sharing the same
        // request.
        Parallel.For(0, height, request.RenderFrame);

        // Marks which of the 16 overlay groups 0x6000 to 0x601E have been drawn, so the default
        // pass below skips them.
        bool[] renderedOverlayGroups = new bool[16]; // Group 60xx
        DicomDataSet presentationState = ApplyPresentationState(maskImageParams, PresentationStateFeatures.Overlays);
        DicomAttribute shutterShapeAttribute = presentationState.GetAttributeByKeyword(Keyword.ShutterShape);
        // Scales an 8-bit grey level up to the output depth: bitsToShift 12 gives 1 << 4 = 16, and
        // 8 gives 1.
        int shutterMaskDepth = Math.Max(1, 1 << bitsToShift - 8);

        // Bitmap shutters are drawn only in interactive mode, using the high byte of the shutter
        // presentation value as the grey level.
        if (IsInteractive
            && shutterShapeAttribute.ExistsWithValue
            && shutterShapeAttribute.String.IndexOf("BITMAP") > -1)
        {
            ushort shutterOverlayGroup = presentationState.GetAttributeByKeyword(Keyword.ShutterOverlayGroup).GetFirstUInt16();
            byte shutterPresentationColor = (byte)(presentationState.GetAttributeByKeyword(Keyword.ShutterPresentationValue).GetFirstUInt16() >> 8);

            CopyPixelData(request.Kind, request.ByteBuffer, request.Threshold, maskSourcePoints, maskDestPoints, request.Flags, height, request.Width, request.Height, shutterOverlayGroup, presentationState, DataSet, shutterPresentationColor * shutterMaskDepth, Color.FromArgb(255, shutterPresentationColor, shutterPresentationColor, shutterPresentationColor), request.OffsetX, request.Stride);

            // The group maps to its slot as (group − 0x6000) / 2, so 0x6004 is slot 2.
            renderedOverlayGroups[(shutterOverlayGroup - 0x6000) / 2 % 16] = true;
        }

        GraphicLayer2 graphicLayer = new GraphicLayer2(presentationState);

        // For each graphic layer, every overlay group whose activation layer (element 0x1001)
        // matches the layer name is drawn in that layer's colour.
        while (graphicLayer.FindNextLayer() != null)
        {
            for (ushort group = 0x6000; group < 0x6020; group += 2)
            {
                DicomAttribute activationLayer = presentationState.GetAttribute(group, (ushort)0x1001);
                if (activationLayer.ExistsWithValue
                    && activationLayer.String == graphicLayer.layerName)
                {
                    CopyPixelData(request.Kind, request.ByteBuffer, request.Threshold, maskSourcePoints, maskDestPoints, request.Flags, height, request.Width, request.Height, group, presentationState, DataSet, (byte)(graphicLayer.grayscaleValue >> 8) * shutterMaskDepth, graphicLayer.LayerColor, request.OffsetX, request.Stride);
                    renderedOverlayGroups[(group - 0x6000) / 2 % 16] = true;
                }
            }
        }

        // Without mask image parameters, overlay groups enabled in FrameFlags and not yet drawn
        // use the default overlay colours.
        if (maskImageParams == null)
        {
            for (int cnt = 0; cnt < 16; cnt++)
            {
                if (!renderedOverlayGroups[cnt] && FrameFlags[cnt])
                {
                    CopyPixelData(request.Kind, request.ByteBuffer, request.Threshold, maskSourcePoints, maskDestPoints, request.Flags, height, request.Width, request.Height, (ushort)(0x6000 + cnt * 2), presentationState, DataSet, DicomMediaUtilities.ToGrayscaleByte(OverlayColours[cnt]) * shutterMaskDepth, OverlayColours[cnt], request.OffsetX, request.Stride);
                }
            }
        }

        return request.ByteBuffer;
    }

    /// <summary>
    /// Returns the lookup array for the given number of transformed bits
    /// </summary>
    protected Array BuildLookupArray(int bitsToShift)
    {
        // Up to 8 bits gives a byte table and anything more a word table; only the green channel
        // is returned.
        DrawType drawType;
        if (bitsToShift <= 8)
            drawType = DrawType.MONO8;
        else
            drawType = DrawType.MONO16;

        PaletteLut paletteLut = GetPaletteLut(drawType, bitsToShift, null, PixelBufferKind.First, DataSet.Bytes, null, false);

        if (drawType == DrawType.MONO8)
            return paletteLut.GreenBytes();

        return paletteLut.GreenWords();
    }

    private PaletteLut GetPaletteLut(DrawType drawType, int bitsToShift, IList<Color> palette, PixelBufferKind bufferKind, int bytesPerPixelPerSample, DicomDataSet presentationState, bool masked)
    {
        // source only describes the inputs; when it matches the cached buffer, that buffer is
        // returned and nothing is rebuilt.
        PaletteLut source = new PaletteLut();
        source.LoadSource(this, drawType, bitsToShift, bufferKind, masked, presentationState);
        PaletteLut result = null;

        if (buffer != null && buffer.CompareTo(source) == 0)
            return buffer;

        // A mismatch clears the cache before a new table is made.
        buffer = null;

        if (drawType == DrawType.UNCHANGED)
            return new PaletteLut();

        // maxValue covers the full sample width: 1 byte gives 255 and 2 bytes give 65535.
        int maxValue = (1 << bytesPerPixelPerSample * 8) - 1;
        bool simpleLookup = ShouldRenderLayer(drawType, 0, maxValue, bitsToShift, palette, bufferKind, masked, presentationState);

        if (simpleLookup)
        {
            // For a simple lookup a shared table is tried first; if Acquire returns null, a table
            // is built as in the other case.
            result = PaletteLut.Acquire(source);
            if (result != null)
                return result;
        }

        result = source;
        // The table is built in place on source, with simpleLookup passed through.
        result.BuildLut(this, drawType, 0, maxValue, bitsToShift, palette, bufferKind, masked, presentationState, simpleLookup);
        return result;
    }

    #endregion
}
