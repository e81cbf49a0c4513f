/*
 * Builds the mask subtraction ranges for the current image and exposes rendering state.
 * BuildMaskRanges uses the presentation state chosen for the current frame when it has a mask
 * subtraction sequence; otherwise it reads the dataset's own sequence. The remaining members are a
 * dispose flag, palette, frame number and index accessors, and a Factor value derived from
 * noValues and Index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using WelroVo;
using WelroVo.Enums;

internal partial class ImageRenderer : IDisposable
{
		private DicomMaskRange[] BuildMaskRanges()
		{
			List<DicomMaskRange> ranges = new List<DicomMaskRange>();
			// The presentation state is chosen per frame, so the result can differ as CurrentFrame
			// changes.
			DicomDataSet presentationState = this.SelectPresentationState(this.CurrentFrame);
			if (presentationState != null && presentationState[Keyword.MaskSubtractionSequence].Exists)
			{
				// The mask item is read from the presentation state, matching the presence check
				// above.
				DicomDataSet maskSubtraction = Enumerable.FirstOrDefault<DicomDataSet>(presentationState[Keyword.MaskSubtractionSequence].Value as DicomDataSetCollection);
				if (maskSubtraction == null || maskSubtraction.Count <= 0)
				{
					return ranges.ToArray();
				}
				DicomMaskRange maskRange = new DicomMaskRange();
				ranges.Add(maskRange);
				// Upper-casing makes the match case-insensitive. REV_TID is accepted only on the
				// dataset path below; here it raises error 999.
				string operation = ((string)maskSubtraction.Value(Keyword.MaskOperation)).ToUpper();
				if (operation != "AVG_SUB" && operation != "TID")
				{
					throw new DicomException(999, "Invalid value '" + operation + "'. Only AVG_SUB or TID is allowed for Presentation State Mask Operation");
				}
				maskRange.Mode = operation == "AVG_SUB" ? MaskMode.AverageSubtraction : MaskMode.TimeDifference;
				object contrastAveraging = maskSubtraction.Value(Keyword.ContrastFrameAveraging);
				if (contrastAveraging != null)
				{
					maskRange.NumberOfContrastFrames = (int)contrastAveraging;
				}
				List<int> frames = new List<int>();
				GraphicLayer2 layer = new GraphicLayer2(presentationState);
				// For each graphic layer, the annotation sequence is scanned again. Only
				// annotations on that layer that are visible for the frame contribute frame
				// numbers.
				while (layer.FindNextLayer() != null)
				{
					DicomDataSetCollection annotations = presentationState.GetAttributeByKeyword(Keyword.GraphicAnnotationSequence).MaterializeSequence();
					if (annotations == null)
					{
						continue;
					}
					foreach (DicomDataSet annotation in annotations)
					{
						if (annotation[Keyword.GraphicLayer].String != layer.layerName || !this.IsFrameVisible(annotation, true))
						{
							continue;
						}
						DicomDataSetCollection images = annotation.GetAttributeByKeyword(Keyword.ReferencedImageSequence).MaterializeSequence();
						if (images == null || images.Count <= 0)
						{
							continue;
						}
						foreach (DicomDataSet image in images)
						{
							// Frame numbers are taken only from references to this instance.
							// Frames found on several layers are appended each time, so duplicates
							// can occur.
							if (image[Keyword.ReferencedSOPInstanceUID].String == this.InstanceUid && image[Keyword.ReferencedFrameNumber] != null && image[Keyword.ReferencedFrameNumber].ExistsWithValue)
							{
								frames.AddRange(image[Keyword.ReferencedFrameNumber].ParseInt32Values());
							}
						}
					}
				}
				// If no frames were found, ApplicableFrames keeps whatever value the new range
				// already holds.
				if (frames.Count > 0)
				{
					maskRange.ApplicableFrames = frames.ToArray();
				}
				return ranges.ToArray();
			}
			if (!this.DataSet[Keyword.MaskSubtractionSequence].Exists)
			{
				return ranges.ToArray();
			}
			// The dataset path adds one range per sequence item, in sequence order.
			foreach (DicomDataSet item in this.DataSet[Keyword.MaskSubtractionSequence].Value as DicomDataSetCollection)
			{
				DicomMaskRange range = new DicomMaskRange();
				ranges.Add(range);
				string operation = item[Keyword.MaskOperation].Value.ToString().ToUpper();
				if (operation == "AVG_SUB")
				{
					range.Mode = MaskMode.AverageSubtraction;
				}
				else if (operation == "TID")
				{
					range.Mode = MaskMode.TimeDifference;
				}
				else if (operation == "REV_TID")
				{
					range.Mode = MaskMode.ReverseTimeDifference;
				}
				if (item[Keyword.SubtractionItemID].ExistsWithValue)
				{
					range.SubtractionItemId = (int)item[Keyword.SubtractionItemID].Value;
				}
				// An absent ApplicableFrameRange is an error for REV_TID. For the other modes it
				// falls back to the pair {1, FrameCount}; for example, a 30-frame image gives {1,
				// 30}.
				ushort[] applicableFrames = item[Keyword.ApplicableFrameRange].Value as ushort[];
				if (applicableFrames == null && range.Mode == MaskMode.ReverseTimeDifference)
				{
					throw new DicomException(737, operation);
				}
				if (applicableFrames != null)
				{
					range.ApplicableFrames = Enumerable.ToArray<int>(Enumerable.Select<ushort, int>(applicableFrames, frame => (int)frame));
				}
				else
				{
					range.ApplicableFrames = new int[]
					{
						1,
						this.FrameCount
					};
				}
				ushort[] maskFrames = item[Keyword.MaskFrameNumbers].Value as ushort[];
				// Average subtraction needs explicit mask frames, so a missing MaskFrameNumbers
				// raises error 735.
				if (maskFrames == null && range.Mode == MaskMode.AverageSubtraction)
				{
					throw new DicomException(735, operation);
				}
				if (maskFrames != null)
				{
					range.MaskFrames = Enumerable.ToArray<int>(Enumerable.Select<ushort, int>(maskFrames, frame => (int)frame));
				}
				if (item[Keyword.ContrastFrameAveraging].ExistsWithValue)
				{
					range.NumberOfContrastFrames = Convert.ToInt32(item[Keyword.ContrastFrameAveraging].Value);
				}
				if (item[Keyword.MaskSubPixelShift].Value != null)
				{
					float[] shift = item[Keyword.MaskSubPixelShift].Value as float[];
					// The shift is applied only when exactly two values (x, y) are present; any
					// other length leaves MaskShift unchanged.
					if (shift.Length == 2)
					{
						range.MaskShift = new PointF(shift[0], shift[1]);
					}
				}
				object offset = item[Keyword.TIDOffset].Value;
				// Both time-difference modes need an offset (error 736). The value is parsed from
				// its text form.
				if (offset == null && (range.Mode == MaskMode.TimeDifference || range.Mode == MaskMode.ReverseTimeDifference))
				{
					throw new DicomException(736, operation);
				}
				if (offset != null)
				{
					range.TIDOffset = int.Parse(item[Keyword.TIDOffset].Value.ToString());
				}
			}
			return ranges.ToArray();
		}

		/// <summary>
		/// Only marks the instance as disposed; no resources are released here, and repeated calls
		/// do nothing more.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!this.isDisposed)
			{
				this.isDisposed = true;
			}
		}

		public void Dispose()
		{
			this.Dispose2(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// GetPalette, SetPalette and Palette all share the same Palette2 backing value.
		/// </summary>
		public IList<Color> GetPalette()
		{
			return this.Palette2;
		}

		public void SetPalette(IList<Color> palette)
		{
			this.Palette2 = palette;
		}

		public IList<Color> Palette
		{
			get
			{
				return this.Palette2;
			}
			set
			{
				this.Palette2 = value;
			}
		}

		public int[] FrameNumbers
		{
			get
			{
				return this.frameIndexes;
			}
			set
			{
				this.frameIndexes = value;
			}
		}

		public int Index
		{
			get
			{
				return this.frameCount;
			}
			set
			{
				this.frameCount = value;
			}
		}

		/// <summary>
		/// Picks the noValues entry at Index, or the first entry when Index is past the end. Any
		/// result not above zero gives 100. For example, noValues {50, 0} with Index 1 yields 0,
		/// then 100; with Index 3 it yields 50.
		/// </summary>
		internal float Factor
		{
			get
			{
				float result = 0f;
				if (this.noValues != null && Enumerable.Any<float>(this.noValues))
				{
					if (Enumerable.Count<float>(this.noValues) > this.Index)
					{
						result = Enumerable.ElementAt<float>(this.noValues, this.Index);
					}
					else
					{
						result = Enumerable.FirstOrDefault<float>(this.noValues);
					}
				}
				if (result > 0f)
				{
					return result;
				}
				return 100f;
			}
		}

		public float Scale
		{
			get
			{
				return this.scale;
			}
		}
}
