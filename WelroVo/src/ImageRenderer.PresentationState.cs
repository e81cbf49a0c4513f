/*
 * Fetches a frame's pixels, works out the pixel aspect ratio or spacing, keeps the current dataset
 * and the presentation state collection, and renders a Skia bitmap at a requested size. For the
 * ratio and spacing, SelectPresentationState picks a presentation state for the frame. If one is
 * found, ApplyPresentationState checks its required attributes and the values come from its
 * displayed-area item. If none is found, the values come from the image dataset's own attributes.
 * Both setters call RedrawImage, so changing the dataset or the presentation states re-renders the
 * image.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using SkiaSharp;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

#nullable enable

internal partial class ImageRenderer : IDisposable
{
    internal ushort[] GetPixelsUShort(int frame, PixelRequest request)
    {
        // Only -1 stands for the current frame here, while CalculatePixelSpacing treats any value
        // of zero or less that way.
        if (frame == -1)
            frame = CurrentFrame;

        if (DataSet == null || DataSet.Pixels == null)
            throw new DicomException((DicomStreamBase?)null, 85);

        ushort[] result = DataSet.Pixels.ConvertToBytes(frame, DataSet, request, true).GetUShorts();
        // frameIndex is set only while it is still -1, and it takes CurrentFrame rather than the
        // requested frame.
        if (this.frameIndex == -1)
            this.frameIndex = CurrentFrame;

        return result;
    }

    internal uint[] GetPixelsUInt(int frame, PixelRequest request)
    {
        if (frame == -1)
            frame = CurrentFrame;

        if (DataSet == null || DataSet.Pixels == null)
            throw new DicomException((DicomStreamBase?)null, 85);

        uint[] result = DataSet.Pixels.ConvertToUShorts(frame, DataSet, request, true).GetUInts();
        if (this.frameIndex == -1)
            this.frameIndex = CurrentFrame;

        return result;
    }

    # region Presentation State

    /// <summary>
    /// The aspect ratio is just the return value of CalculatePixelSpacing, with the spacing size
    /// thrown away.
    /// </summary>
    internal float CalculatePixelAspectRatio(bool overlayOnZero, bool usePresentationState, int frame) => CalculatePixelSpacing(overlayOnZero, usePresentationState, frame, out _);

    internal float CalculatePixelSpacing(bool overlayOnZero, bool usePresentationState, int frame, out SizeF size)
    {
        float height, width;

        size = SizeF.Empty;

        if (frame <= 0)
            frame = CurrentFrame;

        DicomDataSet? presentationState = SelectPresentationState(frame);
        if (presentationState != null)
        {
            // This call sits outside the try block below, so a presentation state missing a
            // required attribute throws to the caller instead of falling back to 1.
            ApplyPresentationState(presentationState);
            DicomAttribute sequenceAttribute = presentationState.GetAttributeByKeyword(Keyword.DisplayedAreaSelectionSequence);
            DicomDataSet? displayedArea = FindSequenceItem(sequenceAttribute, !overlayOnZero);
            if (displayedArea == null)
                return 1f;

            DicomAttribute attributePixelspacing = displayedArea.GetAttributeByKeyword(Keyword.PresentationPixelSpacing);
            if (attributePixelspacing.ExistsWithValue)
            {
                // Value part 1 is the row (vertical) spacing and part 2 the column spacing, so a
                // spacing of 0.5\0.25 returns 2.
                height = DicomMediaUtilities.ParseSingle(attributePixelspacing.GetValuePart(1));
                width = DicomMediaUtilities.ParseSingle(attributePixelspacing.GetValuePart(2));
                if (width > 0f && height > 0f)
                {
                    size = new SizeF(width, height);
                    return height / width;
                }
            }

            DicomAttribute attributePixelAspectRatio = displayedArea.GetAttributeByKeyword(Keyword.PresentationPixelAspectRatio);
            if (!attributePixelAspectRatio.ExistsWithValue)
                return 1f;

            height = DicomMediaUtilities.ParseSingle(attributePixelAspectRatio.GetValuePart(1));
            width = DicomMediaUtilities.ParseSingle(attributePixelAspectRatio.GetValuePart(2));
            // Ratios more extreme than 10:1 either way are rejected, so 1\20 (width/height = 20)
            // falls back to 1, while 1\5 returns 0.2.
            if (width <= 0f || height <= 0f || height / width > 10f || width / height > 10f)
                return 1f;

            size = new SizeF(width, height);
            return height / width;
        }

        // Any exception while reading the image's own attributes gives a ratio of 1.
        try
        {
            // Spacing is used only when its units contain "mm", and this branch returns width /
            // height: a height of 0.5 and a width of 0.25 give 0.5.
            if (DataSet.ResolvePixelSpacing(out height, out width, out string units, RectangleF.Empty, frame) && units.Contains("mm"))
            {
                size = new SizeF(width, height);
                return width / height;
            }

            DicomAttribute attributePixelAspectRatio = DataSet.GetAttributeByKeyword(Keyword.PixelAspectRatio);
            if (!attributePixelAspectRatio.ExistsWithValue)
                return 1f;

            height = DicomMediaUtilities.ParseSingle(attributePixelAspectRatio.GetValuePart(1));
            width = DicomMediaUtilities.ParseSingle(attributePixelAspectRatio.GetValuePart(2));
            // Unlike the presentation state branch, there is no 10:1 limit here; only a zero part
            // falls back to 1.
            if (height == 0 || width == 0)
                return 1f;

            return height / width;
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// Checks the dataset without changing it, looking only at the first item of the displayed-area
    /// sequence. MAGNIFY mode needs a magnification ratio, TRUE SIZE needs a pixel spacing, and
    /// when there is no pixel spacing an aspect ratio must be present.
    /// </summary>
    private static void ApplyPresentationState(DicomDataSet viewportDataSet)
    {
        RequireAttribute(viewportDataSet, Keyword.DisplayedAreaSelectionSequence);
        DicomDataSet seq = (viewportDataSet[Keyword.DisplayedAreaSelectionSequence].Value as DicomDataSetCollection)!.FirstOrDefault()!;

        RequireAttribute(seq, Keyword.DisplayedAreaTopLeftHandCorner);
        RequireAttribute(seq, Keyword.DisplayedAreaBottomRightHandCorner);
        RequireAttribute(seq, Keyword.PresentationSizeMode);

        if (seq[Keyword.PresentationSizeMode].Value.ToString() == "MAGNIFY")
            RequireAttribute(seq, Keyword.PresentationPixelMagnificationRatio);

        if (seq[Keyword.PresentationSizeMode].Value.ToString() == "TRUE SIZE")
            RequireAttribute(seq, Keyword.PresentationPixelSpacing);

        if (!seq[Keyword.PresentationPixelSpacing].ExistsWithValue)
            RequireAttribute(seq, Keyword.PresentationPixelAspectRatio);
    }

    private static void RequireAttribute(DicomDataSet ds, Keyword keyword)
    {
        // The exception carries the missing attribute's group and element numbers.
        if (!ds[keyword].ExistsWithValue)
            throw new DicomException(743, (long)DicomMediaUtilities.GetGroup(keyword), (long)DicomMediaUtilities.GetElement(keyword));
    }

    public DicomDataSet GetDataSet()
    {
        return currentDataSet;
    }

    public void SetDataSet(DicomDataSet value)
    {
        currentDataSet = value;
        // RedrawImage runs on every call, even when the same dataset is set again.
        RedrawImage();
    }

    public DicomDataSetCollection GetPresentationStates()
    {
        return dataSets;
    }

    public void SetPresentationStates(DicomDataSetCollection value)
    {
        // A redraw is skipped only when the same collection reference is passed again.
        if (dataSets == value)
            return;

        dataSets = value;
        RedrawImage();
    }

    internal DicomDataSetCollection FindPresentationStates(int frame)
    {
        DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
        // Matching states keep their collection order, so SelectPresentationState's fallback is
        // the earliest match.
        foreach (DicomDataSet ds in GetPresentationStates())
        {
            if (ds.IsPresentationStateFor(ExtractDataSet(this), frame))
                dicomDataSetCollection.Add(ds);
        }

        return dicomDataSetCollection;
    }

    internal DicomDataSetCollection GetPresentationStatesForCurrentFrame()
    {
        return FindPresentationStates(CurrentFrame);
    }

    internal DicomDataSet SelectPresentationState(int frame)
    {
        // The current dataset takes priority when it applies to this frame; otherwise the first
        // matching presentation state is used, or null when none match (every caller tests for
        // null).
        if (currentDataSet != null && currentDataSet.IsPresentationStateFor(ExtractDataSet(this), frame))
            return currentDataSet;

        DicomDataSetCollection presentationStates = FindPresentationStates(frame);
        return presentationStates.Count == 0 ? null : presentationStates[0];
    }

    #endregion Presenation State

    #region INTERNAL

    internal SKBitmap RenderSkiaBitmap(SKSizeI outputSize, SKFilterQuality quality, Matrix matrix, int frame, float windowCentre = float.MinValue, float windowWidth = float.MinValue, bool applyBasicVOITransform = true)
    {
        Rectangle outputArea;
        DicomDataSetCollection voilutSequence;

        // Frames are 1-based here; any other value, including -1, is passed on unchanged.
        if (frame == 0)
            throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");

        if (DataSet.Pixels == null)
            throw new DicomException(520);

        // An empty output size means the image's own size.
        if (outputSize == SKSizeI.Empty)
            outputSize = new SKSizeI(GetImageSize().Width, GetImageSize().Height);

        // The matrix gives the source area; a zero or negative area is rejected before any
        // rendering.
        outputArea = GetBounds(matrix);
        if (outputArea.Height * outputArea.Width <= 0)
            throw new DicomException(999, "Invalid Area, check the Matrix parameter");

        if (DataSet[Keyword.VOILUTSequence].ExistsWithValue)
            voilutSequence = (DataSet[Keyword.VOILUTSequence].Value as DicomDataSetCollection)!;
        else
            voilutSequence = new DicomDataSetCollection();

        // float.MinValue means no value. An explicit window is applied only when both values are
        // given and either basic VOI is turned off or the dataset has no VOI LUT items.
        if (windowCentre != float.MinValue && windowWidth != float.MinValue && (!applyBasicVOITransform || voilutSequence.Count == 0))
        {
            // The VOI LUT sequence is removed from DataSet itself, so later renders no longer see
            // it.
            DataSet.Remove(Keyword.VOILUTSequence);
            SetLevel(windowCentre);
            SetCachedValue(windowWidth);
        }

        using (SKBitmap source = RenderSkBitmap(true, matrix, outputArea, frame))
        {
            // The full-size render is disposed when this block ends, and only the resized bitmap
            // is returned.
            return source.Resize(outputSize, quality);
        }
    }

    /// <summary>
    /// Renders the current frame with no explicit window, using the float.MinValue values for no
    /// window, and with basic VOI applied.
    /// </summary>
    public Bitmap RenderToBitmap(Size outputSize, PixelFormat outputFormat, Matrix matrix) => RenderToBitmap(outputSize, outputFormat, matrix, CurrentFrame, float.MinValue, float.MinValue, true);

    #endregion INTERNAL
}
