/*
 * Maps input pixel values to output values: the input, or its entry in an optional table, goes
 * through a linear step (value × slope + intercept) and is clamped to a min/max output range. The
 * table covers inputs windowStart..windowEnd. It is filled by one of the Load methods: bit
 * extraction, plain arrays, one color channel, a DICOM LUT sequence item, or a LookupTable.
 * Rescale, SetWindow and Invert only add more linear steps. ComputeWindowedValues bakes those
 * steps into the table, and CopyFrom chains another mapper's table after this one. Reset drops the
 * table and its cached ushort and byte copies together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class WindowLevelMapper {
	/// <summary>
	/// Lazy byte copy of samples, built by GetByteTable and cleared by Reset.
	/// </summary>
	byte[] byteTable = null;
	/// <summary>
	/// Positions in samples whose scaled values ReadScaledPair returns as the low and high ends.
	/// </summary>
	int lowEntryIndex = 0;
	int highEntryIndex = 0;
	/// <summary>
	/// Lazy ushort copy of samples, built by GetLookupTable and cleared by Reset.
	/// </summary>
	ushort[] lookupTable = null;
	/// <summary>
	/// Mapping table; entry k belongs to input firstIndex + k. Null means inputs pass straight to
	/// the linear step.
	/// </summary>
	int[] samples = null;
	int lastIndex = 0;
	int firstIndex = 0;
	int windowStart = 0;
	int windowEnd = 0;
	/// <summary>
	/// Intercept and slope form the linear step applied after the table; the identity is intercept
	/// 0, slope 1.
	/// </summary>
	double intercept = 0;
	double slope = 0;
	/// <summary>
	/// Output range that results are clamped to and that SetWindow rescales from.
	/// </summary>
	double minValue = 0;
	double maxValue = 0;

	public WindowLevelMapper() {
		Reset();
	}

	internal int[] GetSamples() {
		return samples;
	}

	void SetSamples(int[] value) {
		samples = value;
	}

	public ushort[] GetLookupTable() {
		// Nothing is cached while samples is null; each such call returns a new empty array.
		if (lookupTable == null) {
			if (GetSamples() != null) {
				lookupTable = Utils.CopyIntArrayToUShortArray(GetSamples());
			}
			else {
				return new ushort[0];
			}
		}

		return lookupTable;
	}

	internal byte[] GetByteTable() {
		if (byteTable == null) {
			if (GetSamples() != null) {
				byteTable = Utils.CopyIntArrayToByteArray(GetSamples());
			}
			else {
				return new byte[0];
			}
		}

		return byteTable;
	}

	public int GetLastIndex() {
		return lastIndex;
	}

	public void SetLastIndex(int value) {
		lastIndex = value;
	}

	public int GetFirstIndex() {
		return firstIndex;
	}

	public void SetFirstIndex(int value) {
		firstIndex = value;
	}

	public int GetWindowStart() {
		return windowStart;
	}

	public void SetWindowStart(int value) {
		windowStart = value;
	}

	public int GetWindowEnd() {
		return windowEnd;
	}

	public void SetWindowEnd(int value) {
		windowEnd = value;
	}

	public double GetIntercept() {
		return intercept;
	}

	public void SetIntercept(double value) {
		intercept = value;
	}

	public double GetSlope() {
		return slope;
	}

	public void SetSlope(double value) {
		slope = value;
	}

	public double GetMinValue() {
		return minValue;
	}

	public void SetMinValue(double value) {
		minValue = value;
	}

	public double GetMaxValue() {
		return maxValue;
	}

	public void SetMaxValue(double value) {
		maxValue = value;
	}

	internal void ReadScaledPair(out float low, out float high) {
		// Needs a loaded table, since both positions index samples directly.
		low = (float)(GetSamples()[lowEntryIndex] * GetSlope() + GetIntercept());
		high = (float)(GetSamples()[highEntryIndex] * GetSlope() + GetIntercept());
	}

	/// <summary>
	/// Copies values[first..last] into a new table of last - first + 1 entries; with null values
	/// the new table is left as created.
	/// </summary>
	void LoadSamples(ushort[] values, int first, int last) {
		Reset();
		SetLastIndex(last);
		SetFirstIndex(first);
		SetSamples(DicomMediaUtilities.CreateInt32Array(last - first + 1));
		if (values == null) {
			return;
		}

		for (int i = 0; i < last - first + 1; ++i) {
			GetSamples()[i] = values[first + i];
		}
	}

	void InitializeSamples(int[] values, int first, int last) {
		Reset();
		SetLastIndex(last);
		SetFirstIndex(first);
		if (values == null) {
			SetSamples(DicomMediaUtilities.CreateInt32Array(last - first + 1));
		}
		else {
			// Stores the given array itself, so later writes through GetSamples reach the caller's
			// array.
			SetSamples(values);
		}
	}

	void FillColorChannel(IList<Color> colors, int channel) {
		Reset();
		SetLastIndex(colors.Count - 1);
		SetFirstIndex(0);
		SetSamples(DicomMediaUtilities.CreateInt32Array(GetLastIndex() - GetFirstIndex() + 1));

		switch (channel) {
			case 0: {
				for (int i = 0; i < GetLastIndex() - GetFirstIndex() + 1; ++i) {
					// Multiplying by 257 spreads 8-bit channels over 16 bits: 255 becomes 65535
					// and 128 becomes 32896.
					GetSamples()[i] = (ushort)(colors[GetFirstIndex() + i].R * 257);
				}

				break;
			}

			case 1: {
				for (int i = 0; i < GetLastIndex() - GetFirstIndex() + 1; ++i) {
					GetSamples()[i] = (ushort)(colors[GetFirstIndex() + i].G * 257);
				}

				break;
			}

			case 2: {
				for (int i = 0; i < GetLastIndex() - GetFirstIndex() + 1; ++i) {
					GetSamples()[i] = (ushort)(colors[GetFirstIndex() + i].B * 257);
				}

				break;
			}

			default:
				throw new DicomException(474);
		}
	}

	/// <summary>
	/// Reset already nulls samples, so the call below would clear it anyway.
	/// </summary>
	internal void ClearSamples() {
		if (GetSamples() != null) {
			SetSamples(null);
		}

		Reset();
	}

	public void Reset() {
		SetIntercept(0.0);
		SetSlope(1.0);
		// Widest int range, so a fresh mapper clamps nothing.
		SetMinValue(int.MinValue);
		SetMaxValue(int.MaxValue);
		SetFirstIndex(0);
		SetLastIndex(0);
		SetSamples(null);
		lookupTable = null;
		byteTable = null;
	}

	public virtual object Clone() {
		// MemberwiseClone is shallow, so the clone shares the samples and cached arrays with this
		// mapper.
		return this.MemberwiseClone() as WindowLevelMapper;
	}

	public void Invert() {
		// Adds output = max - value; with max 255, input 0 gives 255 and 255 gives 0.
		Rescale(GetMaxValue(), -1, 0, GetMaxValue());
	}

	public bool IsIdentity() {
		return GetSamples() == null && GetSlope() == 1 && GetIntercept() == 0;
	}

	public float[] GetNormalizedSamples() {
		var result = new float[GetLookupTable().Length];
		for (var i = 0; i < result.Length; ++i) {
			// Scales each entry by the current max; with max 4095, entry 4095 gives 1.0.
			result[i] = (float)(GetLookupTable()[i] / GetMaxValue());
		}

		return result;
	}

	public void LoadWithBitDepth(ushort[] values, int first, int last, int bits) {
		// Negative first values are raised to 0 before copying. The window still starts at 0 and
		// the max is 2^bits - 1, e.g. 4095 for 12 bits.
		var start = Math.Max(0, first);
		LoadSamples(values, start, last);
		SetWindowStart(0);
		SetWindowEnd(last);
		SetMaxValue((1 << bits) - 1);
		SetMinValue(0);
		lowEntryIndex = 0;
		highEntryIndex = last - start;
	}

	public void LoadColors(IList<Color> colors, int channel) {
		var first = 0;
		var last = colors.Count - 1;

		FillColorChannel(colors, channel);
		SetWindowStart(0);
		SetWindowEnd(last - first);
		SetMaxValue(65535);
		SetMinValue(0);
	}

	public bool TryLoadFromDataSet(DicomDataSet dataSet, Keyword sequence, int index) {
		// Returns false, leaving this mapper unchanged, when the item, either LUT attribute, or
		// three descriptor values are missing.
		var item = dataSet.GetSequenceItem(sequence, index);
		if (item == null) {
			return false;
		}

		var descriptorAttribute = item.GetAttributeByKeyword(Keyword.LUTDescriptor);
		var dataAttribute = item.GetAttributeByKeyword(Keyword.LUTData);
		if (!descriptorAttribute.ExistsWithValue || !dataAttribute.ExistsWithValue) {
			return false;
		}

		var descriptor = Utils.ConvertByteArrayToUshortArray(descriptorAttribute.ByteArrayData);
		if (descriptor == null || descriptor.Length < 3) {
			return false;
		}

		var signedDescriptor = descriptorAttribute.VR == "SS";
		var unsignedData = Utils.ConvertByteArrayToUshortArray(dataAttribute.ByteArrayData);
		var signedData = Utils.ConvertByteArrayToShortArray(dataAttribute.ByteArrayData);
		var signedValues = dataAttribute.VR == "SS";
		// LUT Descriptor values: [0] entry count, where 0 means 65536; [1] first mapped input; [2]
		// bits per entry.
		int count = descriptor[0];
		if (count == 0) {
			count = 65536;
		}

		// Limits the count to the 16-bit words present, except for one-byte-per-entry 8-bit data,
		// whose length equals the entry count.
		if (count > unsignedData.Length && !(dataAttribute.DataLength == descriptor[0] && descriptor[2] == 8)) {
			count = unsignedData.Length;
		}

		SetWindowStart(descriptor[1]);
		// Reads the first input as signed when the VR is SS or the value exceeds 32768; e.g. 65024
		// becomes -512.
		if (signedDescriptor | GetWindowStart() > 32768) {
			SetWindowStart((short)descriptor[1]);
		}

		SetWindowEnd(GetWindowStart() + count - 1);
		InitializeSamples(null, GetWindowStart(), GetWindowEnd());
		var min = int.MaxValue;
		var max = int.MinValue;

		// Bytes are copied as entries, and the range is fixed at 0..255 instead of measured.
		if (dataAttribute.DataLength == descriptor[0] && descriptor[2] == 8) {
			for (var i = 0; i < count; ++i) {
				GetSamples()[i] = dataAttribute.ByteArrayData[i];
			}

			min = 0;
			max = 255;
		}
		else if (signedValues) {
			for (var i = 0; i < count; ++i) {
				// Entries hold the 16-bit unsigned pattern (-1 is stored as 65535), while min and
				// max track the signed values.
				GetSamples()[i] = (ushort)signedData[i];
				if (signedData[i] > max) {
					max = signedData[i];
				}

				if (signedData[i] < min) {
					min = signedData[i];
				}
			}
		}
		else {
			for (var i = 0; i < count; ++i) {
				GetSamples()[i] = unsignedData[i];
				if (unsignedData[i] > max) {
					max = unsignedData[i];
				}

				if (unsignedData[i] < min) {
					min = unsignedData[i];
				}
			}
		}

		SetMaxValue(max);
		SetMinValue(min);
		lowEntryIndex = 0;
		highEntryIndex = count - 1;
		return true;
	}

	internal void Rescale(double offset, double scale, double min, double max) {
		// Applies a new step after the existing one: output becomes old × scale + offset, so both
		// coefficients are scaled and then offset added.
		SetIntercept(GetIntercept() * scale + offset);
		SetSlope(GetSlope() * scale);
		SetMinValue(min);
		SetMaxValue(max);
	}

	public void SetWindow(int low, int high) {
		// Maps the current [min, max] linearly onto [low, high]; with range 0..4095, SetWindow(0,
		// 255) uses scale ≈ 0.0623 and offset 0.
		var scale = (high - low) / (GetMaxValue() - GetMinValue());
		Rescale(low - GetMinValue() * scale, scale, low, high);
	}

	public void CopyFrom(WindowLevelMapper other) {
		// Chaining an identity mapper changes nothing.
		if (other.IsIdentity()) {
			return;
		}

		var count = (uint)(GetWindowEnd() - GetWindowStart() + 1);
		var result = DicomMediaUtilities.CreateInt32Array(count);
		// Baking the linear step first means the else branch below only runs when slope is 1 and
		// intercept 0, so position there is just input minus other's start.
		if (GetSlope() != 1 || GetIntercept() != 0) {
			ComputeWindowedValues();
		}

		if (GetSamples() != null) {
			for (var i = 0u; i < count; ++i) {
				var value = GetSamples()[i];
				// Clamps to other's table: with other covering 100..199, value 50 gives entry 0,
				// 150 gives entry 50, and 300 gives entry 99.
				if (value < other.GetWindowStart()) {
					result[i] = other.GetSamples()[0];
				}
				else if (value <= other.GetWindowEnd()) {
					result[i] = other.GetSamples()[value - other.GetWindowStart()];
				}
				else {
					result[i] = other.GetSamples()[other.GetWindowEnd() - other.GetWindowStart()];
				}
			}
		}
		else {
			for (var i = 0u; i < count; ++i) {
				var position = (int)((i + GetWindowStart()) * GetSlope() + GetIntercept()) - other.GetWindowStart();
				if (position < 0) {
					result[i] = other.GetSamples()[0];
				}
				else if (position < other.GetSamples().Length) {
					result[i] = other.GetSamples()[position];
				}
				else {
					result[i] = other.GetSamples()[other.GetSamples().Length - 1];
				}
			}
		}

		// The chained table replaces this table, and the output range becomes other's.
		InitializeSamples(result, GetWindowStart(), GetWindowEnd());
		SetSlope(1);
		SetIntercept(0);
		SetMaxValue(other.GetMaxValue());
		SetMinValue(other.GetMinValue());
	}

	internal void ComputeWindowedValues() {
		var start = GetWindowStart();
		var count = GetWindowEnd() - GetWindowStart() + 1;
		var result = DicomMediaUtilities.CreateInt32Array(GetWindowEnd() - GetWindowStart() + 1);
		var currentSlope = GetSlope();
		var currentIntercept = GetIntercept();
		// Inverts the linear step to find which inputs land inside [min, max]; a negative slope
		// reverses them, hence the swap.
		var low = (GetMinValue() - currentIntercept) / currentSlope;
		var high = (GetMaxValue() - currentIntercept) / currentSlope;

		if (low > high) {
			var swap = high;
			high = low;
			low = swap;
		}

		// Rounds low up and high down, then clamps both to windowStart..windowEnd + 1.
		var lowLimit = (int)(low + 0.9999);
		var highLimit = (int)high;
		if (lowLimit < start) {
			lowLimit = start;
		}

		if (highLimit < start) {
			highLimit = start;
		}

		if (lowLimit > GetWindowEnd() + 1) {
			lowLimit = GetWindowEnd() + 1;
		}

		if (highLimit > GetWindowEnd() + 1) {
			highLimit = GetWindowEnd() + 1;
		}

		// Inputs below the linear band get the output matching the slope's direction: min for a
		// rising slope and max for a falling one.
		var belowValue = (int)(currentSlope > 0 ? GetMinValue() : GetMaxValue());
		var aboveValue = (int)(currentSlope > 0 ? GetMaxValue() : GetMinValue());

		if (GetSamples() != null) {
			for (var i = GetFirstIndex(); i <= GetLastIndex(); ++i) {
				var value = GetSamples()[i - GetFirstIndex()] * currentSlope + currentIntercept;
				if (value < GetMinValue()) {
					value = GetMinValue();
				}

				if (value > GetMaxValue()) {
					value = GetMaxValue();
				}

				result[i - GetFirstIndex()] = (int)value;
			}
		}
		else {
			// Example: window 0..9, slope 2, intercept 0, range 0..10 gives limits 0 and 5, so
			// inputs 0..4 map to 0, 2, 4, 6, 8 and inputs 5..9 map to 10.
			for (var i = start; i < lowLimit; ++i) {
				result[i - GetWindowStart()] = belowValue;
			}

			for (var i = highLimit; i < GetWindowEnd() + 1; ++i) {
				result[i - GetWindowStart()] = aboveValue;
			}

			for (var i = lowLimit; i < highLimit; ++i) {
				result[i - GetWindowStart()] = (int)(i * currentSlope + currentIntercept);
			}
		}

		// InitializeSamples calls Reset, which widens min and max, so the range is saved first and
		// restored afterwards.
		var newMax = GetMaxValue();
		var newMin = GetMinValue();
		InitializeSamples(result, GetWindowStart(), GetWindowEnd());
		SetSlope(1);
		SetIntercept(0);
		SetMaxValue(newMax);
		SetMinValue(newMin);
	}

	public void LoadBits(int start, int end, int bitsAllocated, bool isSigned, int bitsStored, int highBit) {
		ClearSamples();
		SetWindowStart(start);
		SetWindowEnd(end);
		lowEntryIndex = 0;
		highEntryIndex = GetWindowEnd();

		// When all allocated bits are stored and unsigned, the mapper is left with no table, as
		// identity.
		if (bitsStored == bitsAllocated && !isSigned) {
			return;
		}

		InitializeSamples(null, GetWindowStart(), GetWindowEnd());
		// The left shift puts highBit at bit 31, dropping higher bits. The mask keeps the top
		// bitsStored bits, and the right shift brings them down: arithmetic for signed values and
		// logical via uint otherwise. With 12 stored bits and highBit 11, code 0xFFF gives -1 when
		// signed and 4095 when unsigned.
		var shift = 32 - bitsStored;
		var mask = ((1 << bitsStored) - 1) << shift;
		var alignShift = 32 - highBit - 1;

		if (isSigned) {
			for (var value = GetWindowStart(); value <= GetWindowEnd(); ++value) {
				GetSamples()[value - GetWindowStart()] = ((value << alignShift) & mask) >> shift;
			}

			// For signed data the low end is the most negative code and the high end the most
			// positive; e.g. highBit 11 gives 2048 and 2047.
			lowEntryIndex = 1 << highBit;
			highEntryIndex = (1 << highBit) - 1;
		}
		else {
			for (var i = 0u; i <= GetWindowEnd() - GetWindowStart(); ++i) {
				GetSamples()[i] = (int)((uint)(((i + GetWindowStart()) << alignShift) & mask) >> shift);
			}

			lowEntryIndex = 0;
			highEntryIndex = (1 << (highBit + 1)) - 1;
		}
	}

	internal bool LoadLookupTable(LookupTable table) {
		// Entries are treated as signed only when Data is a short[]; otherwise they are read as
		// ushort[].
		var isSigned = table.Data.GetType() == typeof(short[]);
		var count = table.Data.GetLength(0);

		// The table's MinValue is the first input, so the table covers MinValue..MinValue + count
		// - 1.
		SetWindowStart(table.MinValue);
		SetWindowEnd(GetWindowStart() + count - 1);
		LoadSamples(null, GetWindowStart(), GetWindowEnd());
		var min = int.MaxValue;
		var max = int.MinValue;

		var unsignedData = table.Data as ushort[];
		var signedData = table.Data as short[];
		if (!isSigned) {
			for (var i = 0; i < count; ++i) {
				GetSamples()[i] = unsignedData[i];
				if (unsignedData[i] > max) {
					max = unsignedData[i];
				}

				if (unsignedData[i] < min) {
					min = unsignedData[i];
				}
			}
		}
		else {
			for (var i = 0; i < count; ++i) {
				// As with LUT data, entries store the unsigned pattern of each short while min and
				// max track the signed values.
				GetSamples()[i] = (ushort)signedData[i];
				if (signedData[i] > max) {
					max = signedData[i];
				}

				if (signedData[i] < min) {
					min = signedData[i];
				}
			}
		}

		SetMaxValue(max);
		SetMinValue(min);
		lowEntryIndex = 0;
		highEntryIndex = count - 1;
		return true;
	}
}
