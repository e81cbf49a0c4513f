/*
 * Builds full-size 16-bit red, green and blue palette lookup tables from a data set's palette
 * color attributes, taking them from the standard, large or segmented table data in that order of
 * preference. The descriptor sets the table's first mapped input value and entry count, and
 * entries outside that range are filled with the nearest end entry. The rest of the class forwards
 * pixel, min/max and decompression requests to DataSet, and gets and sets display state fields and
 * static defaults shared by every renderer.
 */
using System;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal partial class ImageRenderer
{
    /* -------------------------------------------------------------------------------- */
    #region LUT support

    /* -------------------------------------------------------------------------------- */
    /// <summary>Builds the red, green and blue palette lookup tables.</summary>
    internal void GetPaletteLookupTables(out ushort[] red, out ushort[] green, out ushort[] blue)
    {
        // The shift set here only picks between reading the standard tables as bytes or as words;
        // it is overwritten later, once the largest entry is known.
        ushort shift; int index, maximum, tableSize, firstMapped, endMapped; byte[] redBytes, greenBytes, blueBytes;

        // Only the red descriptor is read, and its first mapped value and entry count are applied
        // to the green and blue tables too.
        DicomAttribute descriptor = DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableDescriptor);

        ushort[] redTable, greenTable, blueTable;

        shift = 0;

        // Output tables cover every value the stored pixels could take, so 10 to 16 allocated bits
        // give 65536 entries and 9 or fewer give 256.
        if (DataSet.BitsAllocated > 9)
        {
            tableSize = 65536;
        }
        else
        {
            tableSize = 256;
        }

        // Without a descriptor, the table is mapped from input 0 across the whole output size.
        firstMapped = 0;
        endMapped = tableSize;

        if (descriptor.ExistsWithValue)
        {
            /* Get the descriptor values. */
            ushort[] values = DicomMediaUtilities.BytesToUShorts(descriptor.ByteArrayData);

            // A descriptor needs entry count, first mapped value and bit depth, so fewer than
            // three values throw DicomException.
            if (values.Length < 3)
                throw new DicomException((DicomStreamBase)null, 475);

            ushort bits = values[2]; int entries = values[0];

            // An entry count of 0 is read as 65536, which a 16-bit value cannot hold otherwise.
            if (entries == 0)
                entries = 65536;

            // Red data with at least two bytes per entry is read as words whatever bit depth the
            // descriptor states. For example, descriptor (256, 0, 8) with 512 bytes of data gives
            // bits 16 and shift 0, while 256 bytes keeps bits 8 and shift 8.
            if ((DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ExistsWithValue) &&
                (DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData.Length >= 2 * entries))
                bits = 16;

            // For descriptor (4, 16, 8), firstMapped is 16 and endMapped is 20, so inputs 16 to 19
            // use the four table entries.
            shift = (ushort)(16 - bits); firstMapped = values[1]; endMapped = firstMapped + entries;
        }

        /* Make the LUTs */
        if (DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ExistsWithValue)
        {
            // Shift 8 comes only from a descriptor with 8 bits whose red data is shorter than two
            // bytes per entry, so each byte is one entry.
            if (shift == 8)
            {
                redBytes = DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData;
                greenBytes = DataSet.GetAttributeByKeyword(Keyword.GreenPaletteColorLookupTableData).ByteArrayData;
                blueBytes = DataSet.GetAttributeByKeyword(Keyword.BluePaletteColorLookupTableData).ByteArrayData;

                // The byte path never reads more than 256 entries, nor past the shortest of the
                // three tables.
                int count = Math.Min(256, Math.Min(redBytes.Length, Math.Min(greenBytes.Length, blueBytes.Length)));

                redTable = DicomMediaUtilities.CreateUInt16Array(count);
                greenTable = DicomMediaUtilities.CreateUInt16Array(count);
                blueTable = DicomMediaUtilities.CreateUInt16Array(count);
                for (index = 0; index < count; index++)
                {
                    redTable[index] = redBytes[index];
                    greenTable[index] = greenBytes[index];
                    blueTable[index] = blueBytes[index];
                }
            }
            else
            {
                // Word tables may differ in length; the shortest one limits the mapped range
                // below.
                redTable = DicomMediaUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData);
                greenTable = DicomMediaUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.GreenPaletteColorLookupTableData).ByteArrayData);
                blueTable = DicomMediaUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.BluePaletteColorLookupTableData).ByteArrayData);
            }
        }
        else
        {
            /* Look for a big red LUT. */
            if (DataSet.GetAttributeByKeyword(Keyword.LargeRedPaletteColorLookupTableData).ExistsWithValue)
            {
                // Large tables are read only when no standard red data exists, and always as
                // words.
                redTable = DicomMediaUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeRedPaletteColorLookupTableData).ByteArrayData);
                greenTable = DicomMediaUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeGreenPaletteColorLookupTableData).ByteArrayData);
                blueTable = DicomMediaUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeBluePaletteColorLookupTableData).ByteArrayData);
            }
            else
            {
                /* No. is there a segmented LUT? */
                if (!DataSet.GetAttributeByKeyword(Keyword.SegmentedRedPaletteColorLookupTableData).ExistsWithValue)
                {
                    // Having none of the three kinds of red table data ends the build with
                    // DicomException.
                    throw new DicomException((DicomStreamBase)null, 475);
                }

                // Each segmented table is expanded by ReadPixelWords using its own color's
                // descriptor, not the red one used above.
                redTable = this.ReadPixelWords(Keyword.RedPaletteColorLookupTableDescriptor, Keyword.SegmentedRedPaletteColorLookupTableData);
                greenTable = this.ReadPixelWords(Keyword.GreenPaletteColorLookupTableDescriptor, Keyword.SegmentedGreenPaletteColorLookupTableData);
                blueTable = this.ReadPixelWords(Keyword.BluePaletteColorLookupTableDescriptor, Keyword.SegmentedBluePaletteColorLookupTableData);
            }
        }

        /* Keep the mapped range within the table. */
        int available = Math.Min(redTable.Length, Math.Min(greenTable.Length, blueTable.Length));

        // An empty table would leave no entry to fill the output with, so it throws.
        if (available == 0)
            throw new DicomException((DicomStreamBase)null, 475);

        // A first mapped value past the end leaves the middle and last loops empty, so every
        // output entry takes the first table entry.
        if (firstMapped > tableSize)
            firstMapped = tableSize;

        // The mapped range cannot be longer than the shortest table. With firstMapped 0, 4096
        // entries declared but only 1024 available, endMapped becomes 1024.
        if (endMapped > firstMapped + available)
            endMapped = firstMapped + available;

        // The mapped range is then clipped to the output size, so 4096 entries into a 256-entry
        // table stop at 256.
        if (endMapped > tableSize)
            endMapped = tableSize;

        // Red, green and blue get equal-sized outputs, so one index walks all three.
        red = DicomMediaUtilities.CreateUInt16Array(tableSize);
        green = DicomMediaUtilities.CreateUInt16Array(tableSize);
        blue = DicomMediaUtilities.CreateUInt16Array(tableSize);
        // The maximum is taken over all three tables, which are then scaled by the same shift.
        DicomMediaUtilities.ScanSegmentBounds(redTable, out _, out maximum, false, 0, 65535, false);
        DicomMediaUtilities.ScanSegmentBounds(greenTable, out _, out int greenMaximum, false, 0, 65535, false);
        DicomMediaUtilities.ScanSegmentBounds(blueTable, out _, out int blueMaximum, false, 0, 65535, false);
        maximum = Math.Max(maximum, Math.Max(greenMaximum, blueMaximum));

        // Shift is reduced until 2^(16 - shift) exceeds the maximum, which scales the data up
        // to 16 bits. A maximum of 255 gives shift 8, so 255 becomes 65280. A maximum of 4095
        // gives shift 4.
        shift = 16;

        // The largest entry is a 16-bit value, so the loop stops at shift 0 at the lowest; 65535
        // gives shift 0. A maximum of 0 keeps shift 16, and every output is 0.
        while (1 << (16 - shift) <= maximum)
            shift--;

        // Inputs below the mapped range repeat the first entry. With firstMapped 16, outputs 0 to
        // 15 all take table entry 0.
        for (index = 0; index < firstMapped; index++)
        {
            red[index] = (ushort)(redTable[0] << shift);
            green[index] = (ushort)(greenTable[0] << shift);
            blue[index] = (ushort)(blueTable[0] << shift);
        }
        // Output index firstMapped reads table entry 0, so the table is offset by the first mapped
        // value.
        for (index = firstMapped; index < endMapped; index++)
        {
            red[index] = (ushort)(redTable[index - firstMapped] << shift);
            green[index] = (ushort)(greenTable[index - firstMapped] << shift);
            blue[index] = (ushort)(blueTable[index - firstMapped] << shift);
        }
        // Inputs above the mapped range repeat the last entry used. With first 16 and end 20,
        // outputs 20 and up take table entry 3.
        for (index = endMapped; index < tableSize; index++)
        {
            red[index] = (ushort)(redTable[endMapped - firstMapped - 1] << shift);
            green[index] = (ushort)(greenTable[endMapped - firstMapped - 1] << shift);
            blue[index] = (ushort)(blueTable[endMapped - firstMapped - 1] << shift);
        }
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Gets the rendered pixels for the given request.</summary>
    internal int[] GetPixelsForRequest(int width, int height, int frameIndex, PixelRequest request)
    {
        // The data set is passed both as the receiver and as an argument to GetFrameSamples.
        return this.DataSet.GetFrameSamples(width, height, frameIndex, this.DataSet, request);
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Gets the rendered pixels.</summary>
    public int[] GetPixels(int width, int height, int frameIndex)
    {
        // The request covers the full area at the renderer's current zoom and is made synchronous;
        // the other request values are passed as they stand.
        PixelRequest request = new PixelRequest(PixelRequest.FullArea, this.GetZoom(), RequestType.Synchronous, 1, 1);
        return this.DataSet.GetFrameSamples(width, height, frameIndex, this.DataSet, request);
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Gets the minimum and maximum values within the pixels.</summary>
    public void GetMinAndMax2(out float minimum, out float maximum, float limit, bool flag)
    {
        // The limit and flag are passed through unchanged; how they affect the result is up to
        // DataSet.GetMinAndMax.
        this.DataSet.GetMinAndMax(out minimum, out maximum, limit, flag);
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Gets the minimum and maximum values within the pixels.</summary>
    public void GetMinAndMaxDetailed(out float minimum, out float maximum, float limit, bool flag, bool extraFlag)
    {
        // The same call as GetMinAndMax2 with one more flag, and null passed as its last argument.
        this.DataSet.GetMinAndMax(out minimum, out maximum, limit, flag, extraFlag, null);
    }

    #endregion

    /* -------------------------------------------------------------------------------- */
    #region Pixels

    /* -------------------------------------------------------------------------------- */
    /// <summary>Gets the actual pixel data.</summary>
    public object GetPixelData()
    {
        // The pixel data value is read in the context of this data set rather than on its own.
        return this.DataSet[Keyword.PixelData].ValueInContext(this.DataSet);
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Sets the actual pixel data.</summary>
    public void SetPixelData(object value)
    {
        // Pixel data is stored through DataSet.Add under the pixel data keyword.
        this.DataSet.Add(Keyword.PixelData, value);
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Gets the raw pixels.</summary>
    public Array GetRawPixels()
    {
        return this.DataSet.RawPixels;
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Sets the raw pixels.</summary>
    public void SetRawPixels(Array value)
    {
        this.DataSet.RawPixels = value;
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Refreshes the pixel data held by the data set, if there is any.</summary>
    public void RefreshPixels()
    {
        // The null check avoids calling PreloadFrames when the data set holds no pixel store.
        if (this.DataSet.Pixels != null)
        {
            this.DataSet.Pixels.PreloadFrames(this.DataSet);
        }
    }

    #endregion

    /* -------------------------------------------------------------------------------- */
    #region Utilities

    /* -------------------------------------------------------------------------------- */
    /// <summary>Changes the data set to its decompressed form.</summary>
    public void DecompressPixels()
    {
        // Decompression is done by the data set in place; this renderer keeps the same DataSet
        // reference.
        this.DataSet.ChangeToDecompressed();
    }

    #endregion

    /* -------------------------------------------------------------------------------- */
    #region Display state

    /* -------------------------------------------------------------------------------- */
    public short GetWindowIndex()
    {
        // The window index is held in the bitsStored field and read back from it as is.
        return this.bitsStored;
    }

    /* -------------------------------------------------------------------------------- */
    public void SetWindowIndex(short value)
    {
        this.bitsStored = value;
    }

    /* -------------------------------------------------------------------------------- */
    public short GetLutIndex()
    {
        // The lookup table index is held in the cachedMode field.
        return this.cachedMode;
    }

    /* -------------------------------------------------------------------------------- */
    public void SetLutIndex(short value)
    {
        this.cachedMode = value;
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Gets the lookup table index if the data set holds a matching VOI LUT item, otherwise 0.</summary>
    public short GetVoiLutIndex()
    {
        // The current lookup table index is returned only when the VOI LUT sequence has an item at
        // that index; otherwise 0 is returned.
        if (this.DataSet.GetSequenceItem(Keyword.VOILUTSequence, this.GetLutIndex()) != null)
        {
            return this.GetLutIndex();
        }
        return 0;
    }

    /* -------------------------------------------------------------------------------- */
    public static short GetDefaultWindowIndex()
    {
        // Defaults are static, so setting one changes it for every renderer.
        return DefaultScaleA;
    }

    /* -------------------------------------------------------------------------------- */
    public static void SetDefaultWindowIndex(short value)
    {
        DefaultScaleA = value;
    }

    /* -------------------------------------------------------------------------------- */
    public static short GetDefaultLutIndex()
    {
        return DefaultLutIndex;
    }

    /* -------------------------------------------------------------------------------- */
    public static void SetDefaultLutIndex(short value)
    {
        DefaultLutIndex = value;
    }

    /* -------------------------------------------------------------------------------- */
    public static short GetDefaultFrameIndex()
    {
        return DefaultFrameIndex;
    }

    /* -------------------------------------------------------------------------------- */
    public static void SetDefaultFrameIndex(short value)
    {
        DefaultFrameIndex = value;
    }

    /* -------------------------------------------------------------------------------- */
    public short GetFrameIndex()
    {
        // The frame index is held in the bitDepth field.
        return this.bitDepth;
    }

    /* -------------------------------------------------------------------------------- */
    public void SetFrameIndex(short value)
    {
        this.bitDepth = value;
    }

    /* -------------------------------------------------------------------------------- */
    public float GetScale2()
    {
        return this.brightness;
    }

    /* -------------------------------------------------------------------------------- */
    public void SetScale2(float value)
    {
        // The brightness field is written only when the new value differs from the current one.
        if (this.brightness != value)
        {
            this.brightness = value;
        }
    }

    /* -------------------------------------------------------------------------------- */
    public float GetOffset()
    {
        return this.offset;
    }

    /* -------------------------------------------------------------------------------- */
    public void SetOffset(float value)
    {
        if (this.offset != value)
        {
            this.offset = value;
        }
    }

    /* -------------------------------------------------------------------------------- */
    /// <summary>Gets the cached value, applying the window defaults first if they have not been set.</summary>
    public float GetCachedValue()
    {
        // While invertEnabled is false, each read first applies the window defaults, so the value
        // returned may differ from the last one set.
        if (!this.invertEnabled)
        {
            this.ApplyWindowDefaults(true);
        }
        return this.cachedValue;
    }

    /* -------------------------------------------------------------------------------- */
    public void SetCachedValue(float value)
    {
        // Setting a value marks it as given even when it equals the current one, so later reads
        // stop applying window defaults.
        this.invertEnabled = true;
        if (this.cachedValue != value)
        {
            this.cachedValue = value;
        }
    }

    /* -------------------------------------------------------------------------------- */
    public bool IsInitialized()
    {
        return this.isInitialized;
    }

    /* -------------------------------------------------------------------------------- */
    public void SetInitialized(bool value)
    {
        // The initialized flag is written only when it changes.
        if (this.isInitialized != value)
        {
            this.isInitialized = value;
        }
    }

    #endregion
}
