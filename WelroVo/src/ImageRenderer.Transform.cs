using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;

internal partial class ImageRenderer
{
	/// <summary>
	/// Creates the full pipeline of spatial transformations for the current frame.
	/// </summary>
	/// <param name="sz">The target size of the output. An empty size uses the natural size of the transformed image.</param>
	/// <param name="correctAspect">If <code>true</code>, non-square pixels are corrected.</param>
	/// <param name="stretchMode">The stretching mode; taken from the presentation state when not given.</param>
	/// <param name="zoom">The zoom factor; taken from the presentation state when not given.</param>
	/// <param name="targetSize">An optional output size whose aspect ratio is applied to the result.</param>
	/// <param name="panOffset">A pan offset applied for true size and unstretched display.</param>
	/// <param name="forceRotatedBounds">If <code>true</code>, the origin is taken from the rotated image bounds.</param>
	/// <returns>The new mapping matrix.</returns>
	protected virtual Matrix ComputeTransform(SizeF sz, bool correctAspect, StretchModes? stretchMode, float? zoom, SizeF? targetSize, PointF panOffset, bool forceRotatedBounds = false)
	{
		if (GetTransform() != null)
			return GetTransform();

		DicomDataSet presentationState = SelectPresentationState(CurrentFrame);
		SizeF pixelSpacing;
		float aspectRatio = CalculatePixelSpacing(true, false, CurrentFrame, out pixelSpacing);
		RectangleF ramp = new RectangleF(PointF.Empty, (SizeF)GetImageSize());

		if (!stretchMode.HasValue)
			stretchMode = GetStretchMode(presentationState);
		if (!zoom.HasValue)
			zoom = GetMagnificationRatio(presentationState);

		bool useRotatedBounds = forceRotatedBounds || Rotation == RotationBehaviour.BoundingBox;

		// Adjust the available area to the aspect ratio of the requested output
		float? targetAspect = null;
		if (targetSize.HasValue && targetSize.Value != SizeF.Empty)
		{
			float ratio = targetSize.Value.Width / targetSize.Value.Height;
			// Only the longer side is shrunk: with a target of 200x100 (ratio 2), height is halved
			// and width is unchanged; the final scale below stretches the result back.
			sz.Height /= Math.Max(1f, ratio);
			sz.Width /= Math.Max(1f, 1f / ratio);
			targetAspect = ratio;
		}

		Matrix mCurrent = new Matrix();
		// Each step of GetRotation() adds 270 degrees, so one step is a quarter turn
		// counter-clockwise, e.g. step 1 with angle 10 gives 280.
		float rotation = GetRotationAngle() + (int)GetRotation() * 270;
		FlipState flip = GetFlip();

		if (presentationState != null && HasFeature(PresentationStateFeatures.SpatialTransform))
		{
			// A presentation state with spatial transform replaces both the rotation and the flip;
			// its flip is horizontal only, and any value other than "Y" clears flipping.
			rotation = presentationState.GetAttributeByKeyword(Keyword.ImageRotation).GetFirstUInt16();
			flip = presentationState.GetAttributeByKeyword(Keyword.ImageHorizontalFlip).ToString() == "Y" ? FlipState.doFlipHorizontal : default(FlipState);
		}

		// Correct non-square pixels
		if (correctAspect && aspectRatio != 1f)
		{
			// Scale factors never fall below 1, so the shorter pixel axis is enlarged rather than
			// the longer one being reduced.
			mCurrent.Scale(Math.Max(1f, 1f / aspectRatio), Math.Max(1f, aspectRatio), MatrixOrder.Append);
			ramp = MatrixExtensions.TransformRectangle(mCurrent, ramp, true);
		}

		// This copy holds only the aspect correction, so unless rotated bounds are used, the
		// origin below comes from the unrotated, unflipped image.
		Matrix mSpatial = mCurrent.Clone();
		mCurrent.RotateAt(rotation, DicomMediaUtilities.GetCenter(ramp), MatrixOrder.Append);

		if (flip.HasFlag(FlipState.doFlipHorizontal))
			mCurrent.Multiply(new Matrix(-1, 0, 0, 1, ramp.Width, 0), MatrixOrder.Append);

		if (flip.HasFlag(FlipState.doFlipVertical))
			mCurrent.Multiply(new Matrix(1, 0, 0, -1, 0, ramp.Height), MatrixOrder.Append);

		if (sz.IsEmpty)
			sz = (SizeF)GetRenderedSize(mCurrent);

		if (stretchMode.Value == StretchModes.StretchCentred || stretchMode.Value == StretchModes.StretchTopLeft)
		{
			SizeF natural = (SizeF)GetRenderedSize(mCurrent);
			// Guarding empty sizes avoids dividing by a zero natural size; zoom then falls back to
			// 1.
			if (sz.IsEmpty || natural.IsEmpty)
				zoom = 1;
			else
				zoom = Math.Min(sz.Width / natural.Width, sz.Height / natural.Height);
			// Stretched display always fits the rotated image, so the origin must come from the
			// rotated bounds.
			useRotatedBounds = true;
		}

		if (useRotatedBounds)
			mSpatial = mCurrent.Clone();

		if (stretchMode.Value == StretchModes.TrueSize && targetSize.HasValue && targetSize.Value != SizeF.Empty && pixelSpacing != SizeF.Empty)
			zoom = zoom * Math.Min(pixelSpacing.Height, pixelSpacing.Width) / Math.Min(targetSize.Value.Height, targetSize.Value.Width);

		mCurrent.Scale(zoom.Value, zoom.Value, MatrixOrder.Append);
		mSpatial.Scale(zoom.Value, zoom.Value, MatrixOrder.Append);
		// Translating by the normalized bounds' location moves the scaled image's top-left corner
		// to zero before centring or panning.
		PointF origin = Utils.NormalizeRect(GetTransformedBounds(mSpatial)).Location;
		mCurrent.Translate(-origin.X, -origin.Y, MatrixOrder.Append);

		switch (stretchMode.Value)
		{
			case StretchModes.StretchCentred:
				SizeF scaled = Utils.NormalizeRect(GetTransformedBounds(mCurrent)).Size;
				mCurrent.Translate((sz.Width - scaled.Width) / 2f, (sz.Height - scaled.Height) / 2f, MatrixOrder.Append);
				break;
			case StretchModes.TrueSize:
			case StretchModes.None:
				// A presentation state with a display area owns positioning, so the caller's pan
				// offset is applied only without one.
				if (presentationState == null || !HasFeature(PresentationStateFeatures.DisplayArea))
					mCurrent.Translate(panOffset.X, panOffset.Y, MatrixOrder.Append);
				break;
		}

		if (targetAspect.HasValue)
			mCurrent.Scale(Math.Max(1f, 1f / targetAspect.Value), Math.Max(1f, targetAspect.Value), MatrixOrder.Append);

		return MatrixExtensions.CleanElements(mCurrent);
	}

	public string StudyUid
	{
		get { return DataSet.StudyUID; }
		set { DataSet.StudyUID = value; }
	}

	public string SopClassUid
	{
		get { return DataSet.SOPClass; }
		set { DataSet.SOPClass = value; }
	}

	public string SeriesUid
	{
		get { return DataSet.SeriesUID; }
		set { DataSet.SeriesUID = value; }
	}

	public string StudyDescription
	{
		get { return DataSet.StudyDescription; }
		set { DataSet.StudyDescription = value; }
	}

	public string SeriesDescription
	{
		get { return DataSet.SeriesDescription; }
		set { DataSet.SeriesDescription = value; }
	}

	public string InstanceUid
	{
		get { return DataSet.InstanceUID; }
		set { DataSet.InstanceUID = value; }
	}

	internal bool HasReferencedFrame(DicomDataSet presentationState, int frame, bool anyFrame)
	{
		DicomAttribute references = presentationState.GetAttributeByKeyword(Keyword.ReferencedImageSequence);
		// With no referenced image sequence, the presentation state applies to every frame.
		if (!references.Exists || references.sequence == null)
			return true;

		string instanceUid = InstanceUid;
		foreach (DicomDataSet item in references.MaterializeSequence())
		{
			if (item.GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).String != instanceUid)
				continue;

			DicomAttribute frames = item.GetAttributeByKeyword(Keyword.ReferencedFrameNumber);
			// A reference without frame numbers covers all frames of the instance.
			if (!frames.ExistsWithValue || anyFrame)
				return true;

			// Frame number values are read from index 1 up to the value count.
			for (int index = 1; index <= frames.GetValueCount(); index++)
			{
				if (frames.GetIntValue(index) == frame)
					return true;
			}
		}
		return false;
	}
}
