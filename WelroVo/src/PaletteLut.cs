/*
 * Builds the lookup tables that turn stored pixel values into display values, one table for each
 * colour channel, and keeps finished ones in a shared cache. BuildLut picks the stages from the
 * buffer kind. ComputeLut then runs raw bit values through a modality rescale or table, a VOI
 * window or table, a scale and offset remap, gamma, a presentation table or inversion, and an
 * optional colour palette. LoadSource then records the inputs, which CompareTo uses to match two
 * instances. A static weak cache shared by every instance holds registered results for Acquire. In
 * palette mode only the green mapper holds values, and the Select accessors return it for every
 * channel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;


internal class PaletteLut : CacheableItem, IComparable<PaletteLut>
{
	/// <summary>
	/// Shared by every instance. UpdateGlobalCache adds to it and Acquire searches it.
	/// </summary>
	private static readonly WeakItemCache<PaletteLut> cache;
	/// <summary>
	/// These fields through offset are filled by LoadSource after each build and compared one by
	/// one in CompareTo. They form the key that tells whether a table built earlier can be reused.
	/// </summary>
	private int outputBits;
	private int windowIndex;
	private int lutIndex;
	private int frameIndex;
	private int highBit;
	private int bitsStored;
	private int pixelRepresentation;
	private int bitsAllocated;
	private string photometricInterpretation;
	private DicomDataSet dataSet;
	private DrawType drawType;
	private ImageRenderer.PixelBufferKind bufferKind;
	private float windowWidth;
	private float windowCenter;
	private VoiLUTFunction lutFunction;
	private float rescaleSlope;
	private float rescaleIntercept;
	private float scale;
	private float offset;
	private bool cacheValid;
	private WindowLevelMapper redLut;
	private WindowLevelMapper greenLut;
	private WindowLevelMapper blueLut;
	private bool lutLoaded;
	/// <summary>
	/// When true, only the green mapper carries the table and every channel accessor returns green.
	/// </summary>
	private bool paletteMode;
	private bool dirty;
	/// <summary>
	/// Starts true and can only be cleared. ComputeLut clears it whenever a table comes from the
	/// dataset or presentation state, and BuildLut ANDs in the caller's flag.
	/// </summary>
	private bool cacheable = true;

	public PaletteLut()
	{
		Initialize();
	}

	public override int SizeInBytes => ByteCount();

	/// <summary>
	/// Adds up, for each channel, the lookup table length plus twice the byte table length,
	/// skipping null tables. It feeds SizeInBytes for the cache.
	/// </summary>
	public int ByteCount()
	{
		int byteCount = 0;
		if (GetRedLut().GetLookupTable() != null)
		{
			byteCount += GetRedLut().GetLookupTable().Length;
		}
		if (GetRedLut().GetByteTable() != null)
		{
			byteCount += GetRedLut().GetByteTable().Length * 2;
		}
		if (GetBlueLut().GetLookupTable() != null)
		{
			byteCount += GetBlueLut().GetLookupTable().Length;
		}
		if (GetBlueLut().GetByteTable() != null)
		{
			byteCount += GetBlueLut().GetByteTable().Length * 2;
		}
		if (GetGreenLut().GetLookupTable() != null)
		{
			byteCount += GetGreenLut().GetLookupTable().Length;
		}
		if (GetGreenLut().GetByteTable() != null)
		{
			byteCount += GetGreenLut().GetByteTable().Length * 2;
		}
		return byteCount;
	}

	public byte[] GreenBytes()
	{
		return GetGreenLut().GetByteTable();
	}

	/// <summary>
	/// In palette mode red, green and blue all share the green table, because ComputeLut cleared
	/// the red and blue samples.
	/// </summary>
	public byte[] SelectRedBytes()
	{
		if (GetIsPaletteMode())
		{
			return GreenBytes();
		}
		return GetRedLut().GetByteTable();
	}

	public byte[] SelectGreenBytes()
	{
		if (GetIsPaletteMode())
		{
			return GreenBytes();
		}
		return GetGreenLut().GetByteTable();
	}

	public byte[] SelectBlueBytes()
	{
		if (GetIsPaletteMode())
		{
			return GreenBytes();
		}
		return GetBlueLut().GetByteTable();
	}

	public ushort[] GreenWords()
	{
		return GetGreenLut().GetLookupTable();
	}

	public ushort[] SelectRedWords()
	{
		if (GetIsPaletteMode())
		{
			return GreenWords();
		}
		return GetRedLut().GetLookupTable();
	}

	public ushort[] SelectGreenWords()
	{
		if (GetIsPaletteMode())
		{
			return GreenWords();
		}
		return GetGreenLut().GetLookupTable();
	}

	public ushort[] SelectBlueWords()
	{
		if (GetIsPaletteMode())
		{
			return GreenWords();
		}
		return GetBlueLut().GetLookupTable();
	}

	public WindowLevelMapper GetRedLut()
	{
		return redLut;
	}

	private void SetRedLut(WindowLevelMapper value)
	{
		redLut = value;
	}

	public WindowLevelMapper GetGreenLut()
	{
		return greenLut;
	}

	private void SetGreenLut(WindowLevelMapper value)
	{
		greenLut = value;
	}

	public WindowLevelMapper GetBlueLut()
	{
		return blueLut;
	}

	private void SetBlueLut(WindowLevelMapper value)
	{
		blueLut = value;
	}

	public bool GetLutLoaded()
	{
		return lutLoaded;
	}

	private void SetLutLoaded(bool value)
	{
		lutLoaded = value;
	}

	public bool GetIsPaletteMode()
	{
		return paletteMode;
	}

	private void SetIsPaletteMode(bool value)
	{
		paletteMode = value;
	}

	public bool GetIsDirty()
	{
		return dirty;
	}

	private void SetIsDirty(bool value)
	{
		dirty = value;
	}

	/// <summary>
	/// Acts as a match test rather than an ordering: it returns 0 only when other is loaded and
	/// every recorded input matches, and 1 otherwise. Float fields are compared exactly, and the
	/// dataset is compared by reference.
	/// </summary>
	public int CompareTo(PaletteLut other)
	{
		if (!other.GetLutLoaded())
		{
			return 1;
		}
		if (other.drawType != drawType)
		{
			return 1;
		}
		if (other.GetIsDirty() != GetIsDirty())
		{
			return 1;
		}
		if (other.outputBits != outputBits)
		{
			return 1;
		}
		if (other.bufferKind != bufferKind)
		{
			return 1;
		}
		if (!ReferenceEquals(other.dataSet, dataSet))
		{
			return 1;
		}
		if (other.windowWidth != windowWidth)
		{
			return 1;
		}
		if (other.windowCenter != windowCenter)
		{
			return 1;
		}
		if (other.lutFunction != lutFunction)
		{
			return 1;
		}
		if (other.rescaleSlope != rescaleSlope)
		{
			return 1;
		}
		if (other.rescaleIntercept != rescaleIntercept)
		{
			return 1;
		}
		if (other.windowIndex != windowIndex)
		{
			return 1;
		}
		if (other.lutIndex != lutIndex)
		{
			return 1;
		}
		if (other.frameIndex != frameIndex)
		{
			return 1;
		}
		if (!(other.photometricInterpretation == photometricInterpretation))
		{
			return 1;
		}
		if (other.bitsStored != bitsStored)
		{
			return 1;
		}
		if (other.bitsAllocated != bitsAllocated)
		{
			return 1;
		}
		if (other.highBit != highBit)
		{
			return 1;
		}
		if (other.pixelRepresentation != pixelRepresentation)
		{
			return 1;
		}
		if (other.cacheValid != cacheValid)
		{
			return 1;
		}
		if (other.scale != scale)
		{
			return 1;
		}
		if (other.offset != offset)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Registers only when the instance is cacheable and the UseGlobalLUTCache registry word, which
	/// defaults to 1, is above zero.
	/// </summary>
	private void UpdateGlobalCache()
	{
		if (cacheable && DicomGlobal.GetRegWord("UseGlobalLUTCache", 1) > 0)
		{
			cache.Add(this);
		}
	}

	public static PaletteLut Acquire(PaletteLut lut)
	{
		return cache.FindMatch(lut);
	}

	public bool IsGreenLutSet()
	{
		return GetGreenLut().IsIdentity();
	}

	/// <summary>
	/// First, Second and Third enable every stage, Fourth disables them all, and Fifth keeps only
	/// modality. Any other kind keeps the defaults, which enable every stage. Fixed bit depth
	/// always drops the modality stage.
	/// </summary>
	public void BuildLut(ImageRenderer image, DrawType drawType, int rangeStart, int rangeEnd, int outputBits, IList<Color> palette, ImageRenderer.PixelBufferKind kind, bool fixedBitDepth, DicomDataSet presentationState, bool cacheable)
	{
		bool modality = true;
		bool voi = true;
		bool presentation = true;
		bool applyPalette = true;
		switch (kind)
		{
		case ImageRenderer.PixelBufferKind.First:
		case ImageRenderer.PixelBufferKind.Second:
		case ImageRenderer.PixelBufferKind.Third:
			modality = true;
			voi = true;
			presentation = true;
			applyPalette = true;
			break;
		case ImageRenderer.PixelBufferKind.Fourth:
			modality = false;
			voi = false;
			presentation = false;
			applyPalette = false;
			break;
		case ImageRenderer.PixelBufferKind.Fifth:
			modality = true;
			voi = false;
			presentation = false;
			applyPalette = false;
			break;
		}
		if (fixedBitDepth)
		{
			modality = false;
		}
		ComputeLut(image, drawType, rangeStart, rangeEnd, outputBits, modality, voi, presentation, applyPalette, palette, fixedBitDepth, presentationState);
		// Must run after ComputeLut, because ComputeLut calls ResetLuts, which clears lutLoaded
		// and dirty. LoadSource sets them again and records the key fields.
		LoadSource(image, drawType, outputBits, kind, fixedBitDepth, presentationState);
		this.cacheable &= cacheable;
		if (this.cacheable)
		{
			// The result is registered only if no stage cleared the flag during ComputeLut.
			UpdateGlobalCache();
		}
	}

	internal bool LoadSource(ImageRenderer image, DrawType drawType, int outputBits, ImageRenderer.PixelBufferKind kind, bool fixedBitDepth, DicomDataSet presentationState)
	{
		this.drawType = drawType;
		this.outputBits = outputBits;
		// The dirty flag records whether the build used fixed bit depth, so CompareTo keeps fixed
		// and native builds apart.
		SetIsDirty(fixedBitDepth);
		SetLutLoaded(true);
		bufferKind = kind;
		dataSet = presentationState;
		windowIndex = image.GetWindowIndex();
		lutIndex = image.GetLutIndex();
		frameIndex = image.GetFrameIndex();
		image.DataSet.GetRescaleSlopeIntercept(out rescaleSlope, out rescaleIntercept, true, image.CurrentFrame);
		photometricInterpretation = image.GetPhotometricInterpretation();
		bitsStored = image.DataSet.BitsStored;
		bitsAllocated = image.DataSet.BitsAllocated;
		highBit = image.DataSet.HighBit;
		pixelRepresentation = image.DataSet.PixelRepresentation;
		cacheValid = image.IsCacheValid;
		offset = image.GetOffset();
		scale = image.GetScale2();
		lutFunction = image.LutFunction;
		// Returns whether the image supplied a window. The last argument is true for every kind
		// except First.
		return image.TryGetWindow(out windowCenter, out windowWidth, kind != ImageRenderer.PixelBufferKind.First);
	}

	public void ComputeLut(ImageRenderer image, DrawType drawType, int rangeStart, int rangeEnd, int outputBits, bool applyModality, bool applyVoi, bool applyPresentation, bool applyPalette, IList<Color> palette, bool fixedBitDepth, DicomDataSet presentationState)
	{
		// These indexes select items in the modality, VOI and presentation LUT sequences. A stage
		// is used only when it is enabled and its index is above zero.
		int windowIndex = image.GetWindowIndex();
		int lutIndex = image.GetLutIndex();
		int frameIndex = image.GetFrameIndex();
		// Reads palette mode as the previous build left it, or true after Initialize, before
		// ResetLuts below sets it to true again.
		bool hasPresentationState = GetIsPaletteMode() && presentationState != null;
		string photometric = image.GetPhotometricInterpretation();
		bool hasPalette = palette != null;
		bool modality = applyModality && windowIndex > 0;
		bool voi = applyVoi && lutIndex > 0;
		bool presentation = applyPresentation && frameIndex > 0;
		DicomDataSet stateDataSet = image.ApplyPresentationState(presentationState, PresentationStateFeatures.All);
		GetRedLut().ClearSamples();
		GetGreenLut().ClearSamples();
		GetBlueLut().ClearSamples();
		ResetLuts();

		int bitsAllocated;
		int bitsStored;
		int highBit;
		bool signed;
		if (fixedBitDepth)
		{
			// Fixed depth treats the data as signed 13-bit values with the high bit at 12, and
			// caps green at 4095.
			bitsAllocated = bitsStored = 13;
			highBit = 12;
			signed = true;
			GetGreenLut().SetMaxValue(4095d);
		}
		else
		{
			bitsAllocated = image.DataSet.BitsAllocated;
			bitsStored = image.DataSet.BitsStored;
			highBit = image.DataSet.HighBit;
			signed = image.DataSet.PixelRepresentation > 0;
		}
		// Rounds the allocated bits up to a whole byte: 12 becomes 16 and gives 65536 entries,
		// while 8 stays 8 and gives 256 entries.
		int paddedBits = (bitsAllocated + 7) / 8 * 8;
		int entryCount = 1 << paddedBits;

		// Palette images load the image's own red, green and blue tables at 16 bits, so the result
		// is never cached.
		if (photometric == "PALETTE COLOR")
		{
			cacheable = false;
			image.GetPaletteLookupTables(out ushort[] redTable, out ushort[] greenTable, out ushort[] blueTable);
			GetRedLut().LoadWithBitDepth(redTable, rangeStart, rangeEnd, 16);
			GetGreenLut().LoadWithBitDepth(greenTable, rangeStart, rangeEnd, 16);
			GetBlueLut().LoadWithBitDepth(blueTable, rangeStart, rangeEnd, 16);
			SetIsPaletteMode(false);
			if (drawType == DrawType.MONO8 || drawType == DrawType.MONO16 || drawType == DrawType.PALETTE8 || drawType == DrawType.PALETTE16)
			{
				// For mono and palette draw types, the three colour tables are merged into one
				// luminance table in green, up to the shortest table or entryCount. Red and blue
				// are then cleared, and palette mode is switched back on.
				int sampleCount = Math.Min(entryCount, Math.Min(GetGreenLut().GetSamples().Length, Math.Min(GetRedLut().GetSamples().Length, GetBlueLut().GetSamples().Length)));
				for (int i = 0; i < sampleCount; i++)
				{
					GetGreenLut().GetSamples()[i] = DicomMediaUtilities.WeightedLuminanceUShort((ushort)GetRedLut().GetSamples()[i], (ushort)GetGreenLut().GetSamples()[i], (ushort)GetBlueLut().GetSamples()[i]);
				}
				GetRedLut().ClearSamples();
				GetBlueLut().ClearSamples();
				SetIsPaletteMode(true);
			}
			GetGreenLut().SetWindow(0, 255);
			if (!GetIsPaletteMode())
			{
				GetRedLut().SetWindow(0, 255);
				GetBlueLut().SetWindow(0, 255);
			}
		}
		else
		{
			// Non-palette images start from an identity-style table over the raw bit range, using
			// the padded width, sign, stored bits and high bit.
			GetGreenLut().LoadBits(rangeStart, rangeEnd, paddedBits, signed, bitsStored, highBit);
		}

		WindowLevelMapper modalityLut = new WindowLevelMapper();
		if (modality)
		{
			// Uses the presentation state's modality table when it has that transform; otherwise
			// the image's primary table, or else the dataset's sequence. A failed load turns
			// modality off, so the rescale path below is used instead.
			if (hasPresentationState && image.HasFeature(PresentationStateFeatures.ModalityTransform))
			{
				cacheable = false;
				modality &= modalityLut.TryLoadFromDataSet(stateDataSet, Keyword.ModalityLUTSequence, windowIndex);
			}
			else if (image.PrimaryLookupTable != null)
			{
				modalityLut.LoadLookupTable(image.PrimaryLookupTable);
			}
			else
			{
				modality &= modalityLut.TryLoadFromDataSet(stateDataSet, Keyword.ModalityLUTSequence, windowIndex);
			}
			// Any modality table that was actually used makes the result uncacheable.
			cacheable &= !modality;
		}

		// The presentation state's VOI is used only when the image's Evaluate() returns true or
		// the AllowColourPSWindowing registry word is set, and the state declares a VOI transform.
		bool useStateVoi = hasPresentationState
			&& (image.Evaluate() || DicomGlobal.GetRegWord("AllowColourPSWindowing") > 0)
			&& image.HasFeature(PresentationStateFeatures.VoiTransform);
		DicomDataSet voiSource = image.DataSet;
		if (useStateVoi)
		{
			cacheable = false;
			DicomAttribute softcopyVoi = stateDataSet.GetAttributeByKeyword(Keyword.SoftcopyVOILUTSequence);
			// The VOI source becomes the matching item of the softcopy VOI sequence, and it may be
			// null.
			voiSource = image.FindSequenceItem(softcopyVoi, false);
		}
		WindowLevelMapper voiLut = new WindowLevelMapper();
		if (voi)
		{
			if (useStateVoi)
			{
				cacheable = false;
				// A null source counts as a failed load, so the window path is used instead.
				voi &= voiSource != null && voiLut.TryLoadFromDataSet(voiSource, Keyword.VOILUTSequence, lutIndex);
			}
			else if (image.SecondaryLookupTable != null)
			{
				voiLut.LoadLookupTable(image.SecondaryLookupTable);
			}
			else
			{
				voi &= voiSource != null && voiLut.TryLoadFromDataSet(voiSource, Keyword.VOILUTSequence, lutIndex);
			}
			cacheable &= !voi;
		}

		WindowLevelMapper presentationLut = new WindowLevelMapper();
		if (presentation)
		{
			// Same order of choices as modality: presentation state, then the image's tertiary
			// table, then the dataset's presentation LUT sequence.
			if (hasPresentationState && image.HasFeature(PresentationStateFeatures.PresentationTransform))
			{
				cacheable = false;
				presentation &= presentationLut.TryLoadFromDataSet(stateDataSet, Keyword.PresentationLUTSequence, frameIndex);
			}
			else if (image.TertiaryLookupTable != null)
			{
				presentationLut.LoadLookupTable(image.TertiaryLookupTable);
			}
			else
			{
				presentation &= presentationLut.TryLoadFromDataSet(stateDataSet, Keyword.PresentationLUTSequence, frameIndex);
			}
			cacheable &= !presentation;
		}

		if (applyModality)
		{
			if (modality)
			{
				cacheable = false;
				GetGreenLut().CopyFrom(modalityLut);
			}
			else
			{
				stateDataSet.GetRescaleSlopeIntercept(out float slope, out float intercept, true, image.CurrentFrame);
				// Without a modality table, the stored values are rescaled by the dataset's slope
				// and intercept and clamped to the full int range.
				GetGreenLut().Rescale((double)intercept, (double)slope, -2147483647.0, 2147483647.0);
			}
		}

		if (applyVoi)
		{
			if (voi)
			{
				cacheable = false;
				GetGreenLut().CopyFrom(voiLut);
			}
			else
			{
				float width = 0f;
				float center = 0f;
				VoiLUTFunction lutFunction = VoiLUTFunction.Linear;
				if (useStateVoi)
				{
					if (voiSource != null)
					{
						DicomAttribute centerAttribute = voiSource.GetAttributeByKeyword(Keyword.WindowCenter);
						DicomAttribute widthAttribute = voiSource.GetAttributeByKeyword(Keyword.WindowWidth);
						lutFunction = voiSource.VoiLUTFunction;
						if (centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
						{
							center = DicomMediaUtilities.ParseSingle(centerAttribute.GetValuePart(1));
							width = DicomMediaUtilities.ParseSingle(widthAttribute.GetValuePart(1));
						}
					}
					// A zero width means the state gave no usable window. The image's own window
					// is used only if UseImageWLIfMissingFromPS is set. Otherwise the window spans
					// green's current scaled range: low -1024 and high 3071 give width 4096 and
					// center 1023.5.
					if (width == 0f)
					{
						if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
						{
							image.TryGetWindow(out center, out width, true);
						}
						else
						{
							GetGreenLut().ComputeWindowedValues();
							GetGreenLut().ReadScaledPair(out float low, out float high);
							width = Math.Abs(high - low) + 1f;
							center = (high + low) / 2f;
						}
					}
				}
				else
				{
					image.TryGetWindow(out center, out width, true);
					lutFunction = image.LutFunction;
				}

				int windowEnd;
				int windowStart;
				// Output bounds come from the presentation table when one is loaded, otherwise
				// from 0 to 2^outputBits - 1: outputBits 8 gives 0..255.
				if (presentation)
				{
					windowEnd = presentationLut.GetWindowEnd();
					windowStart = presentationLut.GetWindowStart();
				}
				else
				{
					windowEnd = (1 << outputBits) - 1;
					windowStart = 0;
				}

				// For the enum's default value, the linear window maps center to the middle of the
				// output range. For example, width 400, center 40 and output 0..255 give a slope
				// of 0.6375 and an intercept of 102, so -160 maps to 0, 40 to 127.5 and 240 to
				// 255.
				if (lutFunction == default(VoiLUTFunction))
				{
					double slope = (double)(windowEnd - windowStart) / (double)width;
					double intercept = (windowEnd + windowStart) / 2d - center * slope;
					GetGreenLut().Rescale(intercept, slope, (double)windowStart, (double)windowEnd);
					GetRedLut().Rescale(intercept, slope, (double)windowStart, (double)windowEnd);
					GetBlueLut().Rescale(intercept, slope, (double)windowStart, (double)windowEnd);
				}
				else if (lutFunction == VoiLUTFunction.Sigmoid)
				{
					// Sigmoid window (PS3.3 C.11.2.1.3.1): the value x each table holds so far maps
					// to windowStart + (windowEnd - windowStart) / (1 + exp(-4 (x - center) / width)),
					// so center lands in the middle of the output range and the curve steepens as
					// width shrinks. Red and blue carry their own values only outside palette mode.
					foreach (WindowLevelMapper lut in GetIsPaletteMode() ? new[] { GetGreenLut() } : new[] { GetGreenLut(), GetRedLut(), GetBlueLut() })
					{
						lut.ComputeWindowedValues();
						int[] values = lut.GetSamples();
						for (int i = 0; i < values.Length; i++)
						{
							values[i] = (int)(windowStart + (windowEnd - windowStart) / (1d + Math.Exp(-4d * (values[i] - center) / width)));
						}
						lut.SetMinValue(windowStart);
						lut.SetMaxValue(windowEnd);
					}
				}
			}
		}

		// A scale or offset remaps green around its first index where the samples cross the
		// midpoint of min and max, so contrast stretches about that point.
		if (image.GetScale2() != 1f || image.GetOffset() != 0f)
		{
			GetGreenLut().ComputeWindowedValues();
			int middle = (int)((GetGreenLut().GetMaxValue() + GetGreenLut().GetMinValue()) / 2d);
			int[] samples = GetGreenLut().GetSamples();
			int crossing = 0;
			for (int i = GetGreenLut().GetFirstIndex(); i < GetGreenLut().GetLastIndex() - 1; i++)
			{
				if (samples[i] <= middle ^ samples[i + 1] <= middle)
				{
					crossing = i;
					break;
				}
			}
			int count = 1 << image.DataSet.BitsStored;
			int mask = count - 1;
			// The samples are copied first, so every lookup reads the pre-remap values rather than
			// entries this loop has already overwritten.
			int[] original = DicomMediaUtilities.CreateInt32Array((long)samples.Length);
			Array.Copy(samples, original, samples.Length);
			int sourceLimit = Math.Min(mask, original.Length - 1);
			for (int i = GetGreenLut().GetFirstIndex(); i < GetGreenLut().GetLastIndex() - 1; i++)
			{
				// Source index = ((i masked to BitsStored) - crossing) / scale + crossing -
				// offset, clamped to the table. For example, crossing 100, scale 2 and offset 0
				// make entry 120 take the value at 110.
				int source = (int)(((i & mask) - crossing) / image.GetScale2() + crossing - image.GetOffset());
				if (source < 0)
				{
					source = 0;
				}
				if (source > sourceLimit)
				{
					source = sourceLimit;
				}
				samples[i] = original[source];
			}
		}

		// Gamma is skipped when the presentation state has its own gamma feature. The table is
		// scaled so that an input of size would map back to size: outputBits 8 with gamma 2 gives
		// a factor of 1/256, so 128 maps to 64 and 255 to 254.
		if ((!hasPresentationState || !image.HasFeature(PresentationStateFeatures.Gamma)) && image.GetScale() != 1f)
		{
			cacheable = false;
			int size = 1 << outputBits;
			double gamma = image.GetScale();
			double factor = size / Math.Pow((double)size, gamma);
			ushort[] table = DicomMediaUtilities.CreateUInt16Array((long)size);
			for (int i = 0; i < size; i++)
			{
				table[i] = (ushort)(Math.Pow((double)i, gamma) * factor);
			}
			WindowLevelMapper gammaLut = new WindowLevelMapper();
			gammaLut.LoadWithBitDepth(table, 0, size - 1, outputBits);
			GetGreenLut().CopyFrom(gammaLut);
		}

		if (applyPresentation)
		{
			if (presentation)
			{
				cacheable = false;
				GetGreenLut().SetWindow(presentationLut.GetWindowStart(), presentationLut.GetWindowEnd());
				GetGreenLut().CopyFrom(presentationLut);
			}
			else
			{
				// Inversion starts from image.IsCacheValid. A presentation transform in the state
				// replaces it with "is the shape INVERSE"; otherwise MONOCHROME1 toggles it.
				bool invert = image.IsCacheValid;
				if (hasPresentationState && image.HasFeature(PresentationStateFeatures.PresentationTransform))
				{
					DicomAttribute shape = stateDataSet.GetAttributeByKeyword(Keyword.PresentationLUTShape);
					invert = shape.ExistsWithValue && shape.String == "INVERSE";
				}
				else
				{
					invert ^= photometric == "MONOCHROME1";
				}
				if (invert)
				{
					GetGreenLut().Invert();
				}
			}
			GetGreenLut().SetWindow(0, (1 << outputBits) - 1);
		}

		// The gray result is windowed to palette indexes 0..Count-1 and cloned into red and blue
		// before green receives its colours. That way each channel maps through the same index
		// before looking up components 1, 0 and 2.
		if (hasPalette & applyPalette)
		{
			SetIsPaletteMode(false);
			GetGreenLut().SetWindow(0, palette.Count - 1);
			SetBlueLut(GetGreenLut().Clone() as WindowLevelMapper);
			SetRedLut(GetGreenLut().Clone() as WindowLevelMapper);
			WindowLevelMapper channel = new WindowLevelMapper();
			channel.LoadColors(palette, 1);
			GetGreenLut().CopyFrom(channel);
			channel = new WindowLevelMapper();
			channel.LoadColors(palette, 0);
			GetRedLut().CopyFrom(channel);
			channel = new WindowLevelMapper();
			channel.LoadColors(palette, 2);
			GetBlueLut().CopyFrom(channel);
			GetGreenLut().SetWindow(0, (1 << outputBits) - 1);
			GetRedLut().SetWindow(0, (1 << outputBits) - 1);
			GetBlueLut().SetWindow(0, (1 << outputBits) - 1);
		}
		GetGreenLut().ComputeWindowedValues();

		// Palette mode zeroes the padding range, with the ends swapped if reversed, in each green
		// table that exists, staying inside its bounds. The loop runs on an int, so an end of
		// 65535 still stops.
		if (GetIsPaletteMode())
		{
			DicomAttribute paddingValue = image.DataSet[Keyword.PixelPaddingValue];
			if (paddingValue.ExistsWithValue)
			{
				ushort paddingStart = paddingValue.GetFirstUInt16();
				ushort paddingEnd = paddingStart;
				DicomAttribute paddingLimit = image.DataSet[Keyword.PixelPaddingRangeLimit];
				if (paddingLimit.ExistsWithValue)
				{
					paddingEnd = paddingLimit.GetFirstUInt16();
					if (paddingEnd < paddingStart)
					{
						(paddingStart, paddingEnd) = (paddingEnd, paddingStart);
					}
				}
				for (int i = paddingStart; i <= paddingEnd; i++)
				{
					if (GetGreenLut().GetByteTable() != null && i < GetGreenLut().GetByteTable().Length)
					{
						GetGreenLut().GetByteTable()[i] = 0;
					}
					if (GetGreenLut().GetLookupTable() != null && i < GetGreenLut().GetLookupTable().Length)
					{
						GetGreenLut().GetLookupTable()[i] = 0;
					}
					if (GetGreenLut().GetSamples() != null && i < GetGreenLut().GetSamples().Length)
					{
						GetGreenLut().GetSamples()[i] = 0;
					}
				}
			}
		}
		else
		{
			// In colour mode the red and blue channels need their final values too.
			GetRedLut().ComputeWindowedValues();
			GetBlueLut().ComputeWindowedValues();
		}
	}

	/// <summary>
	/// A reset leaves the instance unloaded, so it never matches in CompareTo, and in palette mode
	/// until ComputeLut decides otherwise.
	/// </summary>
	public void ResetLuts()
	{
		GetRedLut().ClearSamples();
		GetGreenLut().ClearSamples();
		GetBlueLut().ClearSamples();
		SetIsPaletteMode(true);
		SetLutLoaded(false);
		SetIsDirty(false);
	}

	/// <summary>
	/// Called by the constructor; it gives each channel a fresh mapper, then resets the flags.
	/// </summary>
	internal void Initialize()
	{
		SetRedLut(new WindowLevelMapper());
		SetGreenLut(new WindowLevelMapper());
		SetBlueLut(new WindowLevelMapper());
		ResetLuts();
	}

	static PaletteLut()
	{
		cache = new WeakItemCache<PaletteLut>(10);
	}
}
