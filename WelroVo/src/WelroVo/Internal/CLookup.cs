using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WelroVo.Internal
{
	/// <summary>
	/// CLookup
	/// </summary>
	/// <seealso cref="WelroVo.Internal.Cacheable" />
	/// <seealso cref="System.IComparable&lt;WelroVo.Internal.CLookup&gt;" />
	internal class CLookup : Cacheable, IComparable<CLookup>
	{
		/// <summary>
		/// The cache
		/// </summary>
		private static readonly CacheCollection<CLookup> Cache = new CacheCollection<CLookup>(10);
		/// <summary>
		/// The last bits
		/// </summary>
		private int lastBits;
		/// <summary>
		/// The last modality lut
		/// </summary>
		private int lastModalityLUT;
		/// <summary>
		/// The last voi lut
		/// </summary>
		private int lastVOILUT;
		/// <summary>
		/// The last presentation lut
		/// </summary>
		private int lastPresentationLUT;
		/// <summary>
		/// The last high bit
		/// </summary>
		private int lastHighBit;
		/// <summary>
		/// The last stored
		/// </summary>
		private int lastStored;
		/// <summary>
		/// The last signed
		/// </summary>
		private int lastSigned;
		/// <summary>
		/// The last allocated
		/// </summary>
		private int lastAllocated;
		/// <summary>
		/// The last photometric interpretation
		/// </summary>
		private string lastPhotometricInterpretation;
		/// <summary>
		/// The last ps
		/// </summary>
		private DicomDataSet lastPS;
		/// <summary>
		/// The last type
		/// </summary>
		private DrawType lastType;
		/// <summary>
		/// The last use
		/// </summary>
		private DicomImage.RenderUsage lastUse;
		/// <summary>
		/// The last width
		/// </summary>
		private float lastWidth;
		/// <summary>
		/// The last level
		/// </summary>
		private float lastLevel;
		/// <summary>
		/// The last rescale
		/// </summary>
		private float lastRescale;
		/// <summary>
		/// The last intercept
		/// </summary>
		private float lastIntercept;
		/// <summary>
		/// The width multiplier
		/// </summary>
		private float WidthMultiplier;
		/// <summary>
		/// The level shift
		/// </summary>
		private float LevelShift;
		/// <summary>
		/// The invert
		/// </summary>
		private bool invert;
		/// <summary>
		/// The red lookup
		/// </summary>
		private CLut red;
		/// <summary>
		/// The green lookup
		/// </summary>
		private CLut green;
		/// <summary>
		/// The blue lookup
		/// </summary>
		private CLut blue;
		/// <summary>
		/// Whether this instance is valid
		/// </summary>
		private bool isValid;
		/// <summary>
		/// Whether this instance is mono
		/// </summary>
		private bool isMono;
		/// <summary>
		/// Whether the last lookup was created from a mask
		/// </summary>
		private bool lastFromMask;
		/// <summary>
		/// Whether this instance may be cached
		/// </summary>
		private bool cacheable = true;

		/// <summary>
		/// Initializes a new instance of the <see cref="CLookup"/> class.
		/// </summary>
		public CLookup()
		{
			Init();
		}

		/// <summary>
		/// Gets the size in bytes.
		/// </summary>
		/// <value>
		/// The size in bytes.
		/// </value>
		public override int SizeInBytes
		{
			get
			{
				// Counts ushort entries as one unit and byte entries as two. The result is
				// therefore a relative size, not an exact byte count.
				var size = 0;
				if (Red.Ushort_data != null)
				{
					size += Red.Ushort_data.Length;
				}

				if (Green.Ushort_data != null)
				{
					size += Green.Ushort_data.Length;
				}

				if (Blue.Ushort_data != null)
				{
					size += Blue.Ushort_data.Length;
				}

				if (Red.Byte_data != null)
				{
					size += Red.Byte_data.Length * 2;
				}

				if (Green.Byte_data != null)
				{
					size += Green.Byte_data.Length * 2;
				}

				if (Blue.Byte_data != null)
				{
					size += Blue.Byte_data.Length * 2;
				}

				return size;
			}
		}

		/// <summary>
		/// Gets the mono8.
		/// </summary>
		/// <value>
		/// The mono8.
		/// </value>
		public byte[] Mono8 => Green.Byte_data;

		/// <summary>
		/// Gets the red8.
		/// </summary>
		/// <value>
		/// The red8.
		/// </value>
		public byte[] Red8 => IsMono ? Mono8 : Red.Byte_data;

		/// <summary>
		/// Gets the green8.
		/// </summary>
		/// <value>
		/// The green8.
		/// </value>
		public byte[] Green8 => IsMono ? Mono8 : Green.Byte_data;

		/// <summary>
		/// Gets the blue8.
		/// </summary>
		/// <value>
		/// The blue8.
		/// </value>
		public byte[] Blue8 => IsMono ? Mono8 : Blue.Byte_data;

		/// <summary>
		/// Gets the mono16.
		/// </summary>
		/// <value>
		/// The mono16.
		/// </value>
		public ushort[] Mono16 => Green.Ushort_data;

		/// <summary>
		/// Gets the red16.
		/// </summary>
		/// <value>
		/// The red16.
		/// </value>
		public ushort[] Red16 => IsMono ? Mono16 : Red.Ushort_data;

		/// <summary>
		/// Gets the green16.
		/// </summary>
		/// <value>
		/// The green16.
		/// </value>
		public ushort[] Green16 => IsMono ? Mono16 : Green.Ushort_data;

		/// <summary>
		/// Gets the blue16.
		/// </summary>
		/// <value>
		/// The blue16.
		/// </value>
		public ushort[] Blue16 => IsMono ? Mono16 : Blue.Ushort_data;

		/// <summary>
		/// Gets the red.
		/// </summary>
		/// <value>
		/// The red.
		/// </value>
		public CLut Red
		{
			get => red;
			private set => red = value;
		}

		/// <summary>
		/// Gets the green.
		/// </summary>
		/// <value>
		/// The green.
		/// </value>
		public CLut Green
		{
			get => green;
			private set => green = value;
		}

		/// <summary>
		/// Gets the blue.
		/// </summary>
		/// <value>
		/// The blue.
		/// </value>
		public CLut Blue
		{
			get => blue;
			private set => blue = value;
		}

		/// <summary>
		/// Gets a value indicating whether this instance is valid.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is valid; otherwise, <c>false</c>.
		/// </value>
		public bool IsValid
		{
			get => isValid;
			private set => isValid = value;
		}

		/// <summary>
		/// Gets a value indicating whether this instance is mono.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is mono; otherwise, <c>false</c>.
		/// </value>
		public bool IsMono
		{
			get => isMono;
			private set => isMono = value;
		}

		/// <summary>
		/// Gets a value indicating whether [lastfrommask].
		/// </summary>
		/// <value>
		/// <c>true</c> if [lastfrommask]; otherwise, <c>false</c>.
		/// </value>
		public bool Lastfrommask
		{
			get => lastFromMask;
			private set => lastFromMask = value;
		}

		/// <summary>
		/// Compares to.
		/// </summary>
		/// <param name="l">The l.</param>
		/// <returns></returns>
		public int CompareTo(CLookup l)
		{
			if (l.lastAllocated != lastAllocated)
			{
				return 1;
			}

			if (l.lastPresentationLUT != lastPresentationLUT)
			{
				return 1;
			}

			if (l.lastVOILUT != lastVOILUT)
			{
				return 1;
			}

			if (l.lastHighBit != lastHighBit)
			{
				return 1;
			}

			if (l.lastModalityLUT != lastModalityLUT)
			{
				return 1;
			}

			if (l.lastBits != lastBits)
			{
				return 1;
			}

			if (l.Lastfrommask != Lastfrommask)
			{
				return 1;
			}

			if (l.lastType != lastType)
			{
				return 1;
			}

			if (l.invert != invert)
			{
				return 1;
			}

			if (!l.IsValid)
			{
				return 1;
			}

			if (l.lastUse != lastUse)
			{
				return 1;
			}

			if (l.lastLevel != lastLevel)
			{
				return 1;
			}

			if (l.lastWidth != lastWidth)
			{
				return 1;
			}

			// Presentation states are compared by reference, so an equal copy of a state does not
			// match.
			if (!ReferenceEquals(l.lastPS, lastPS))
			{
				return 1;
			}

			if (l.lastRescale != lastRescale)
			{
				return 1;
			}

			if (l.lastIntercept != lastIntercept)
			{
				return 1;
			}

			if (l.lastStored != lastStored)
			{
				return 1;
			}

			if (l.lastSigned != lastSigned)
			{
				return 1;
			}

			if (l.LevelShift != LevelShift)
			{
				return 1;
			}

			if (l.WidthMultiplier != WidthMultiplier)
			{
				return 1;
			}

			return l.lastPhotometricInterpretation != lastPhotometricInterpretation ? 1 : 0;
		}

		/// <summary>
		/// Adds to cache.
		/// </summary>
		private void AddToCache()
		{
			if (!cacheable)
			{
				return;
			}

			// The global cache is used unless the UseGlobalLUTCache setting is 0. It is a shared
			// static collection of capacity 10.
			if (DicomGlobal.GetRegWord("UseGlobalLUTCache", 1) > 0)
			{
				Cache.Add(this);
			}
		}

		/// <summary>
		/// Checks the cache.
		/// </summary>
		/// <param name="wanted">The wanted.</param>
		/// <returns></returns>
		public static CLookup CheckCache(CLookup wanted)
		{
			return Cache.Find(wanted);
		}

		/// <summary>
		/// Determines whether this instance is identity.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance is identity; otherwise, <c>false</c>.
		/// </returns>
		public bool IsIdentity()
		{
			return Green.IsIdentity();
		}

		/// <summary>
		/// Creates the specified image.
		/// </summary>
		/// <param name="image">The image.</param>
		/// <param name="t">The t.</param>
		/// <param name="mininput">The mininput.</param>
		/// <param name="maxinput">The maxinput.</param>
		/// <param name="OutputBits">The output bits.</param>
		/// <param name="final">The final.</param>
		/// <param name="use">The use.</param>
		/// <param name="fromMask">if set to <c>true</c> [from mask].</param>
		/// <param name="PS">The ps.</param>
		/// <param name="Cacheable">if set to <c>true</c> [cacheable].</param>
		public void Create(DicomImage image, DrawType t, int mininput, int maxinput, int OutputBits, IList<Color> final, DicomImage.RenderUsage use, bool fromMask, DicomDataSet PS, bool Cacheable)
		{
			bool applyModalityStage;
			bool applyVOIStage;
			bool applyPresentationStage;
			bool applyDisplayStage;
			switch (use)
			{
				case DicomImage.RenderUsage.BITS:
				case DicomImage.RenderUsage.SCREEN:
				case DicomImage.RenderUsage.PRINT:
					applyModalityStage = true;
					applyVOIStage = true;
					applyPresentationStage = true;
					applyDisplayStage = true;
					break;
				case DicomImage.RenderUsage.PREMASK:
					applyModalityStage = true;
					applyVOIStage = false;
					applyPresentationStage = false;
					applyDisplayStage = false;
					break;
				// DICOM usage applies no stage, so the table only maps stored values.
				case DicomImage.RenderUsage.DICOM:
					applyModalityStage = false;
					applyVOIStage = false;
					applyPresentationStage = false;
					applyDisplayStage = false;
					break;
				default:
					applyModalityStage = true;
					applyVOIStage = true;
					applyPresentationStage = true;
					applyDisplayStage = true;
					break;
			}
			// Mask data always skips the modality stage, whatever the usage.
			if (fromMask)
			{
				applyModalityStage = false;
			}
			CreateInternal(image, t, mininput, maxinput, OutputBits, applyModalityStage, applyVOIStage, applyPresentationStage, applyDisplayStage, final, fromMask, PS);
			SetCacheData(image, t, OutputBits, use, fromMask, PS);
			// The caller's flag can only make the table uncacheable; a false value set during
			// table building is kept.
			cacheable &= Cacheable;
			if (cacheable)
			{
				AddToCache();
			}
		}

		/// <summary>
		/// Sets the cache data.
		/// </summary>
		/// <param name="image">The image.</param>
		/// <param name="t">The t.</param>
		/// <param name="OutputBits">The output bits.</param>
		/// <param name="use">The use.</param>
		/// <param name="fromMask">if set to <c>true</c> [from mask].</param>
		/// <param name="PS">The ps.</param>
		/// <returns></returns>
		internal bool SetCacheData(DicomImage image, DrawType t, int OutputBits, DicomImage.RenderUsage use, bool fromMask, DicomDataSet PS)
		{
			lastType = t;
			lastBits = OutputBits;
			Lastfrommask = fromMask;
			IsValid = true;
			lastUse = use;
			lastPS = PS;
			lastModalityLUT = image.ModalityLUT;
			lastVOILUT = image.VoiLUT;
			lastPresentationLUT = image.PresentationLUT;
			// The rescale values cached here are those of the current frame, as CreateInternal
			// uses.
			image.DataSet.GetSlopeAndOffset(out lastRescale, out lastIntercept, true, image.Frame);
			lastPhotometricInterpretation = image.UncompressedPI;
			lastStored = image.DataSet.BitsStored;
			lastAllocated = image.DataSet.BitsAllocated;
			lastHighBit = image.DataSet.HighBit;
			lastSigned = image.DataSet.PixelRepresentation;
			invert = image.Invert;
			LevelShift = image.LevelShift;
			WidthMultiplier = image.WidthMultiplier;
			// Screen rendering asks GetWLandWW for the window with the last argument false, and
			// every other usage with true. That matches how the window is requested when the table
			// is built.
			return image.GetWLandWW(out lastLevel, out lastWidth, use != DicomImage.RenderUsage.SCREEN);
		}
		/// <summary>
		/// Creates the internal.
		/// </summary>
		/// <param name="image">The image.</param>
		/// <param name="t">The t.</param>
		/// <param name="mininput">The mininput.</param>
		/// <param name="maxinput">The maxinput.</param>
		/// <param name="OutputBits">The output bits.</param>
		/// <param name="ModStage">if set to <c>true</c> [mod stage].</param>
		/// <param name="VOIStage">if set to <c>true</c> [voi stage].</param>
		/// <param name="PresStage">if set to <c>true</c> [pres stage].</param>
		/// <param name="DisplayStage">if set to <c>true</c> [display stage].</param>
		/// <param name="final">The final.</param>
		/// <param name="fromMask">if set to <c>true</c> [from mask].</param>
		/// <param name="PS">The ps.</param>
		public void CreateInternal(DicomImage image, DrawType t, int mininput, int maxinput, int OutputBits, bool ModStage, bool VOIStage, bool PresStage, bool DisplayStage, IList<Color> final, bool fromMask, DicomDataSet PS)
		{
			var ModalityLUTSequence = image.ModalityLUT;
			var VoiLUTSequence = image.VoiLUT;
			var PresentationLUTSequence = image.PresentationLUT;
			var forPS = PS != null;
			var PI = image.UncompressedPI;
			var applyFinal = final != null;
			var applyModality = ModStage && ModalityLUTSequence > 0;
			var applyVOI = VOIStage && VoiLUTSequence > 0;
			var applyPresentation = PresStage && PresentationLUTSequence > 0;
			var PresentationStateLUTItem = image.PresentationMsg(PS, PresentationStateFeatures.All);
			Red.Clear();
			Green.Clear();
			Blue.Clear();
			var OutputBitsAllocated = OutputBits;
			Clear();
			cacheable = true;

			int inputBitsAllocated;
			int inputBitsStored;
			int inputHighBit;
			bool inputSigned;
			if (fromMask)
			{
				// A mask input is treated as signed 13-bit data with high bit 12, giving a range
				// of -4096 to 4095. The upper clip is set to 4095 to match that range.
				inputBitsAllocated = inputBitsStored = 13;
				inputHighBit = 12;
				inputSigned = true;
				Green.Highclip = 4095;
			}
			else
			{
				inputBitsAllocated = image.DataSet.BitsAllocated;
				inputBitsStored = image.DataSet.BitsStored;
				inputHighBit = image.DataSet.HighBit;
				inputSigned = image.DataSet.PixelRepresentation > 0;
			}

			// Rounds the allocated bit count up to whole bytes so the table covers every raw value
			// a pixel container can hold. For example, 12 bits allocated gives (12 + 7) / 8 * 8 =
			// 16, so maxData is 65536 entries.
			var realBitsAllocated = (inputBitsAllocated + 7) / 8 * 8;
			var maxData = 1 << realBitsAllocated;

			if (PI == "PALETTE COLOR")
			{
				// Palette images are never cached, because the table depends on the image's own
				// palette data.
				cacheable = false;
				image.Make16BitPalettes(out var redArray, out var greenArray, out var blueArray);
				Red.FromArray(redArray, mininput, maxinput, 16);
				Green.FromArray(greenArray, mininput, maxinput, 16);
				Blue.FromArray(blueArray, mininput, maxinput, 16);
				IsMono = false;
				// Mono and palette draw types collapse the colour palette to a single grey channel
				// stored in Green. Red and Blue are cleared, and the Mono/Red8 accessors then all
				// return Green.
				if (t == DrawType.MONO8 || t == DrawType.MONO16 || t == DrawType.PALETTE8 || t == DrawType.PALETTE16)
				{
					for (var a = 0; a < maxData; a++)
					{
						Green.Int_Data[a] = Utils.RGBTOMONO((ushort)Red.Int_Data[a], (ushort)Green.Int_Data[a], (ushort)Blue.Int_Data[a]);
					}
					Red.Clear();
					Blue.Clear();
					IsMono = true;
				}

				Green.ScaleTo(0, 255);
				if (!IsMono)
				{
					Red.ScaleTo(0, 255);
					Blue.ScaleTo(0, 255);
				}
			}
			else
			{
				Green.CreateBasic(mininput, maxinput, realBitsAllocated, inputSigned, inputBitsStored, inputHighBit);
			}

			var modalityLUT = new CLut();
			if (applyModality)
			{
				if (forPS && image.UsePSFeature(PresentationStateFeatures.ModalityTransform))
				{
					cacheable = false;
					applyModality &= modalityLUT.FromLUT(PresentationStateLUTItem, Keyword.ModalityLUTSequence, ModalityLUTSequence);
				}
				else if (image.ExplicitModalityLUT != null)
				{
					modalityLUT.FromExplicitLUT(image.ExplicitModalityLUT);
				}
				else
				{
					applyModality &= modalityLUT.FromLUT(PresentationStateLUTItem, Keyword.ModalityLUTSequence, ModalityLUTSequence);
				}

				// Any table built from a real LUT sequence makes the result uncacheable. Only pure
				// rescale and window parameters are captured in the cache key.
				cacheable &= !applyModality;
			}

			var useDicom = forPS
				&& (image.IsMono() || DicomGlobal.GetRegWord("AllowColourPSWindowing") > 0)
				&& image.UsePSFeature(PresentationStateFeatures.VoiTransform);

			var VOIItem = image.DataSet;
			if (useDicom)
			{
				cacheable = false;
				var vs = PresentationStateLUTItem.Element(Keyword.SoftcopyVOILUTSequence);
				VOIItem = image.MatchingItem(vs, false);
			}

			var useVOILUT = new CLut();
			if (applyVOI)
			{
				if (useDicom)
				{
					cacheable = false;
					applyVOI &= VOIItem != null && useVOILUT.FromLUT(VOIItem, Keyword.VOILUTSequence, VoiLUTSequence);
				}
				else if (image.ExplicitVOILUT != null)
				{
					useVOILUT.FromExplicitLUT(image.ExplicitVOILUT);
				}
				else
				{
					applyVOI &= VOIItem != null && useVOILUT.FromLUT(VOIItem, Keyword.VOILUTSequence, VoiLUTSequence);
				}

				cacheable &= !applyVOI;
			}

			var usePresentationLUT = new CLut();
			if (applyPresentation)
			{
				if (forPS && image.UsePSFeature(PresentationStateFeatures.PresentationTransform))
				{
					cacheable = false;
					// The presentation table is looked up by PresentationLUTSequence.
					applyPresentation &= usePresentationLUT.FromLUT(PresentationStateLUTItem, Keyword.PresentationLUTSequence, PresentationLUTSequence);
				}
				else if (image.ExplicitPresentationLUT != null)
				{
					usePresentationLUT.FromExplicitLUT(image.ExplicitPresentationLUT);
				}
				else
				{
					applyPresentation &= usePresentationLUT.FromLUT(PresentationStateLUTItem, Keyword.PresentationLUTSequence, PresentationLUTSequence);
				}

				cacheable &= !applyPresentation;
			}

			if (ModStage)
			{
				if (applyModality)
				{
					cacheable = false;
					Green.Convolve(modalityLUT);
				}
				else
				{
					// Without a modality table, the rescale slope and intercept for the current
					// frame are applied with no clipping.
					PresentationStateLUTItem.GetSlopeAndOffset(out var rescale, out var intercept, true, image.Frame);
					Green.LinearTransform(intercept, rescale, -int.MaxValue, int.MaxValue);
				}
			}

			float windowWidth;
			float windowLevel;
			VoiLUTFunction voiLutFunction;
			if (VOIStage)
			{
				if (applyVOI)
				{
					cacheable = false;
					Green.Convolve(useVOILUT);
				}
				else
				{
					windowWidth = 0;
					windowLevel = 0;
					voiLutFunction = VoiLUTFunction.Linear;

					if (useDicom)
					{
						if (VOIItem != null)
						{
							var center = VOIItem.Element(Keyword.WindowCenter);
							var width = VOIItem.Element(Keyword.WindowWidth);
							voiLutFunction = VOIItem.VoiLUTFunction;
							if (center.ExistsWithValue && width.ExistsWithValue)
							{
								windowLevel = Utils.FloatParse(center.Component(1));
								windowWidth = Utils.FloatParse(width.Component(1));
							}
						}

						// A width of zero here means the presentation state supplied no usable
						// window.
						if (windowWidth == 0)
						{
							if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
							{
								image.GetWLandWW(out windowLevel, out windowWidth, true);
							}
							else
							{
								Green.Realise();
								Green.GetRange(out var min, out var max);
								// When the presentation state has no window, a window covering the
								// full current table range is used. For example, a range of -1000
								// to 3000 gives width 4001 and level 1000.
								windowWidth = Math.Abs(max - min) + 1;
								windowLevel = (max + min) / 2f;
							}
						}
					}
					else
					{
						image.GetWLandWW(out windowLevel, out windowWidth, true);
						voiLutFunction = image.VOILUTFunction;
					}

					Green.Highclip = 65535;
					Green.Lowclip = 0;
					Red.Highclip = 65535;
					Red.Lowclip = 0;
					Blue.Highclip = 65535;
					Blue.Lowclip = 0;

					int maxOutput;
					int minOutput;
					if (applyPresentation)
					{
						maxOutput = usePresentationLUT.Maxinput;
						minOutput = usePresentationLUT.Mininput;
					}
					else
					{
						maxOutput = (1 << OutputBitsAllocated) - 1;
						minOutput = 0;
					}

					if (voiLutFunction == VoiLUTFunction.Linear)
					{
						// A linear window maps level - width/2 .. level + width/2 onto
						// minOutput..maxOutput. For example, with level 40, width 400 and 8-bit
						// output, slope is 255/400, and the value 40 maps to 127.5. A width of
						// zero gives an infinite slope.
						var slope = (double)(maxOutput - minOutput) / windowWidth;
						var yIntercept = (maxOutput + minOutput) / 2d - windowLevel * slope;
						Green.LinearTransform(yIntercept, slope, minOutput, maxOutput);
						Red.LinearTransform(yIntercept, slope, minOutput, maxOutput);
						Blue.LinearTransform(yIntercept, slope, minOutput, maxOutput);
					}
					else if (voiLutFunction == VoiLUTFunction.Sigmoid)
					{
						Green.Realise();
						var lookupData = Green.Int_Data;
						for (var a = 0; a < lookupData.Length; a++)
						{
							// The sigmoid uses the clip range, 0..65535 as set above, instead of
							// minOutput..maxOutput.
							lookupData[a] = (int)(Green.Lowclip + (Green.Highclip - Green.Lowclip) / (1d + Math.Exp(-4f * (lookupData[a] - windowLevel) / windowWidth)));
						}
					}
				}
			}

			// Remaps the table around the point where its output first crosses the midpoint, so a
			// width multiplier stretches the contrast about that point and the level shift moves
			// it. This runs after the VOI stage, so it works on already windowed values.
			if (image.WidthMultiplier != 1f || image.LevelShift != 0f)
			{
				Green.Realise();
				var middle = (int)((Green.Highclip + Green.Lowclip) / 2d);
				var lookupData = Green.Int_Data;
				var crossing = 0;
				// If no crossing is found, crossing stays 0 and the remap pivots around index 0.
				for (var index = Green.Minindex; index < Green.Maxindex - 1; index++)
				{
					if ((lookupData[index] <= middle) ^ (lookupData[index + 1] <= middle))
					{
						crossing = index;
						break;
					}
				}

				var size = 1 << image.DataSet.BitsStored;
				var mask = size - 1;
				var original = Utils.NewInt(lookupData.Length);
				// Keeps an unmodified copy, because the loop below overwrites lookupData while it
				// still needs to read the original values.
				Array.Copy(lookupData, original, lookupData.Length);
				var maxSource = Math.Min(mask, original.Length - 1);
				for (var index = Green.Minindex; index < Green.Maxindex - 1; index++)
				{
					// Maps each output index back to a source index. For example, with crossing
					// 100, multiplier 2 and shift 0, index 140 reads original[120], which doubles
					// the slope around the crossing. The index is masked to the stored bit range,
					// and the result is clamped to 0..maxSource below.
					var source = (int)(((index & mask) - crossing) / image.WidthMultiplier + crossing - image.LevelShift);
					if (source < 0)
					{
						source = 0;
					}

					if (source > maxSource)
					{
						source = maxSource;
					}

					lookupData[index] = original[source];
				}
			}

			// Gamma from the image is skipped when a mono presentation state supplies its own
			// gamma feature.
			if (!(forPS && image.UsePSFeature(PresentationStateFeatures.Gamma)) && image.Gamma != 1f)
			{
				cacheable = false;
				var dataSize = 1 << OutputBitsAllocated;
				double gamma = image.Gamma;
				// Normalises the curve so index dataSize maps back to dataSize. For example, with
				// 8 output bits and gamma 2, scale = 256 / 65536, so index 128 maps to 64.
				var scale = dataSize / Math.Pow(dataSize, gamma);
				var gammaData = Utils.NewUshort(dataSize);
				for (var index = 0; index < dataSize; index++)
				{
					gammaData[index] = (ushort)(Math.Pow(index, gamma) * scale);
				}

				var gLut = new CLut();
				gLut.FromArray(gammaData, 0, dataSize - 1, OutputBitsAllocated);
				Green.Convolve(gLut);
			}

			if (PresStage)
			{
				if (applyPresentation)
				{
					cacheable = false;
					// The table is rescaled onto the presentation table's input range before
					// convolving, so every value indexes that table.
					Green.ScaleTo(usePresentationLUT.Mininput, usePresentationLUT.Maxinput);
					Green.Convolve(usePresentationLUT);
				}
				else
				{
					// When a presentation state controls the presentation transform, its shape
					// alone decides inversion, and MONOCHROME1 is not taken into account.
					// Otherwise MONOCHROME1 flips whatever the image's Invert flag says.
					var reverse = image.Invert;
					if (forPS && image.UsePSFeature(PresentationStateFeatures.PresentationTransform))
					{
						var shape = PresentationStateLUTItem.Element(Keyword.PresentationLUTShape);
						reverse = shape.ExistsWithValue && shape.String == "INVERSE";
					}
					else
					{
						reverse ^= PI == "MONOCHROME1";
					}

					if (reverse)
					{
						Green.ReversePolarity();
					}
				}

				Green.ScaleTo(0, (1 << OutputBitsAllocated) - 1);
			}

			if (applyFinal && DisplayStage)
			{
				IsMono = false;
				// Scales the grey values to palette indices before each channel is pulled from the
				// final colour list: component 0 for red, 1 for green and 2 for blue. Each channel
				// is then scaled back to the output bit range.
				Green.ScaleTo(0, final.Count - 1);
				// Red and Blue are copied from Green before Green is convolved, so all three
				// channels start from the same grey indices.
				Blue = Green.Clone() as CLut;
				Red = Green.Clone() as CLut;
				var cLut = new CLut();
				cLut.FromArray(final, 1);
				Green.Convolve(cLut);
				cLut = new CLut();
				cLut.FromArray(final, 0);
				Red.Convolve(cLut);
				cLut = new CLut();
				cLut.FromArray(final, 2);
				Blue.Convolve(cLut);
				Green.ScaleTo(0, (1 << OutputBitsAllocated) - 1);
				Red.ScaleTo(0, (1 << OutputBitsAllocated) - 1);
				Blue.ScaleTo(0, (1 << OutputBitsAllocated) - 1);
			}

			Green.Realise();
			if (IsMono)
			{
				// Padding values are blanked only for mono output. Every entry from low to high
				// inclusive is set to 0 in each representation present. Reversed limits are
				// swapped, and indices beyond a table's length are skipped.
				var paddingValue = image.DataSet[Keyword.PixelPaddingValue];
				if (paddingValue.ExistsWithValue)
				{
					var low = paddingValue.ToUshort();
					var high = low;
					var rangeLimit = image.DataSet[Keyword.PixelPaddingRangeLimit];
					if (rangeLimit.ExistsWithValue)
					{
						high = rangeLimit.ToUshort();
						if (high < low)
						{
							Utils.Swap(ref low, ref high);
						}
					}

					for (int index = low; index <= high; index++)
					{
						if (Green.Byte_data != null && index < Green.Byte_data.Length)
						{
							Green.Byte_data[index] = 0;
						}

						if (Green.Ushort_data != null && index < Green.Ushort_data.Length)
						{
							Green.Ushort_data[index] = 0;
						}

						if (Green.Int_Data != null && index < Green.Int_Data.Length)
						{
							Green.Int_Data[index] = 0;
						}
					}
				}
			}
			else
			{
				Red.Realise();
				Blue.Realise();
			}
		}

		/// <summary>
		/// Clears this instance.
		/// </summary>
		public void Clear()
		{
			Red.Clear();
			Green.Clear();
			Blue.Clear();
			// After clearing, the lookup is mono and invalid until SetCacheData runs again.
			IsMono = true;
			IsValid = false;
			Lastfrommask = false;
		}

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		internal void Init()
		{
			Red = new CLut();
			Green = new CLut();
			Blue = new CLut();
			Clear();
		}
	}
}
