using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using WelroVo.Enums;
using WelroVo.Internal;
using System.Linq;

namespace WelroVo
{
	/// <summary>
	/// Holds one or more image frames, but only allows access to one frame at a time.
	/// </summary>
	internal partial class DicomImage
	{
		/// <summary>
		/// Purpose for which an image is rendered.
		/// </summary>
		internal enum RenderUsage : int
		{
			/// <summary>
			/// For real screen viewing - default
			/// </summary>
			SCREEN = 0,
			/// <summary>
			/// For future use - result should be images suitable for printed output.
			/// </summary>
			PRINT,
			/// <summary>
			/// Output suitable for a RAW bitmap file.
			/// </summary>
			BITS,
			/// <summary>
			/// Not for actual display but for immediate use in processing or subsequent drawing tasks.
			/// </summary>
			DICOM,
			/// <summary>
			/// Not used for drawing - only for masking 
			/// </summary>
			PREMASK
		}

		/// <summary>
		/// Class to hold cached information to speed up repeated row/column requests
		/// </summary>
		internal class RowColCache
		{
			/// <summary>
			/// store the cached index here as a string (hash)
			/// </summary>
			internal string indexstring = "";

			/// <summary>
			/// store the row here for cache
			/// </summary>
			internal int[] rows;

			/// <summary>
			/// store rowlocation
			/// </summary>
			internal Point[] rowlocation;

			/// <summary>
			/// store the column here for cache
			/// </summary>
			internal int[] columns;

			/// <summary>
			/// store collocation
			/// </summary>
			internal Point[] collocation;

			/// <summary>
			/// store the transform matrix here for cache
			/// </summary>
			internal Matrix matrix;
			/// <summary>
			/// time last looked up.
			/// </summary>
			internal DateTime lastused;
		}

		/// <summary>
		/// Adding sharpness to effect blurring and motion
		/// </summary>
		public float UnsharpEnhancement
		{
			get
			{
				return qz;
			}
			set
			{
				// The value is stored without checking its range.
				qz = value;
			}
		}

		public FilterMode MagnificationMode
		{
			get
			{
				return ra;
			}
			set
			{
				ra = value;
			}
		}

		public FilterMode MinificationMode
		{
			get
			{
				return rb;
			}
			set
			{
				rb = value;
			}
		}

		public int FilterLength
		{
			get
			{
				return rc;
			}
			set
			{
				// Stored without checking, so zero or negative lengths are kept as given.
				rc = value;
			}
		}

		public int UnsharpLength
		{
			get
			{
				return rd;
			}
			set
			{
				rd = value;
			}
		}

		/// <summary>
		/// Returns an array of mask ranges
		/// Do not overwrite the values in the array - use SetMaskRanges instead.
		/// </summary>
		public DicomMaskRange[] GetMaskRanges()
		{
			// The stored array itself is returned, so writing into it changes the masks this image
			// uses without going through SetMaskRanges.
			return m_masks;
		}

		public void SetMaskRanges(DicomMaskRange[] value)
		{
			// Keeps the caller's array as it is, so later changes the caller makes to it also
			// reach this image.
			m_masks = value;
		}

		/// <summary>
		/// Uses simple binary masking to mask all frames in the specified array - note that this will NOT alter the Frame property of the object, so a subsequent saving
		/// or getting of pixel data from the object will NOT be masked unless the frame number is explicitly included in the renderframe array to GetBitmap or the current
		/// frame number in the object is in the array passed to this method.
		/// </summary>
		public void SetSimpleMasking(int[] Frames, MaskMode mode)
		{
			DicomMaskRange r;
			r = new DicomMaskRange();
			// The frame array is stored as it is, so the caller should not reuse or change it
			// after this call.
			r.MaskFrames = Frames;
			r.Mode = mode;
			// Replaces every existing mask range with this single range rather than adding to
			// them.
			SetMaskRanges(new DicomMaskRange[1] { r });
		}

		/// <summary>
		/// Uses simple binary masking to mask a single frame (the view has to know specifically what image to access).  Note that this will NOT alter the Frame property of the object, so a subsequent saving
		/// or getting of pixel data from the object will NOT be masked unless the frame number is explicitly included in the renderframe array to GetBitmap or
		/// it is the current frame in the object at the time the mask is changed.
		/// </summary>
		public void SetSimpleMasking(int Frame, MaskMode mode)
		{
			// Wraps the frame in a one-element array, so masking one frame also discards any
			// earlier mask ranges.
			SetSimpleMasking(new int[1] { Frame }, mode);
		}

		/// <summary>
		/// Used to detect whether a certain processing step is to be carried out or not.
		/// One example might be UsePSFeature(PresentationStateFeatures.GrayInvert) used to
		/// determine if the GrayInverted presentation state is set or not.
		/// </summary>
		internal bool UsePSFeature(PresentationStateFeatures presentationStateFeatures)
		{
			// True when any flag in the argument is also set in PresentationStateFeaturesUsed, so
			// passing several flags together tests whether at least one is in use.
			return (presentationStateFeatures & PresentationStateFeaturesUsed) != 0;
		}

		/// <summary>
		/// Get an effective downsampling factor for this image - mainly for determining
		/// optimum bitmap size requirements.
		/// </summary>
		internal virtual float EffectiveDownSample()
		{
			// The base class reports no downsampling; a subclass may override this to give a
			// different factor for bitmap sizing.
			return 1f;
		}
	}
}
