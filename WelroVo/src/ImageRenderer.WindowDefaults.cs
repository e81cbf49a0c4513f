/*
 * Loads pixel data into the renderer's data set, expands segmented 16-bit lookup tables, works out
 * the default window centre and width, and splits 16-bit palette tables into byte planes.
 * ImportPixelFrames installs a frame reader through AddPixelData, then runs the codec importer for
 * header values and lossy-compression details. ApplyWindowDefaults stores the width in level and
 * the centre in cachedValue, then sets defaultsApplied and invertEnabled. TryGetWindow checks
 * those two flags to decide whether it must first wait for progressive decompression.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal partial class ImageRenderer : IDisposable
{
    /// <summary>
    /// Sets the frame count, installs the pixel source, then runs the transfer syntax's importer on
    /// the first fragment only to fill in data set values and record lossy compression.
    /// </summary>
    public void ImportPixelFrames(string tsUIDInRuntime, int frames, System.Func<int, System.IO.Stream> func)
    {
        this.DataSet.Add(Keyword.NumberOfFrames, frames);
        // Must run before fragment 1 is read, since it is what puts the pixel attribute behind
        // DataSet.Pixels.
        this.AddPixelData(tsUIDInRuntime, func);
        IImporter importer = WelroVo.Codecs.CodecGlobal.GetImporter(tsUIDInRuntime, true);
        System.IO.Stream stream = (this.DataSet.Pixels as StreamCache).GetFragmentStream(1, this.DataSet);
        // ImportPixelData is off, so the importer reads the stream without replacing the pixel
        // attribute that AddPixelData just installed.
        var importArgs = new ImportArguments(this.DataSet, stream, tsUIDInRuntime) { ImportPixelData = false };
        importer.Import(importArgs);
        this.AddLossyCompression(importArgs.LossyType, stream.Length);
    }

    /// <summary>
    /// Uncompressed syntaxes get a StreamCache and all others a StreamFrameCache. Either way the
    /// cache is wrapped as a FrameReader pixel attribute, and cacheKey records the syntax UID. The
    /// callback takes an int and returns a stream.
    /// </summary>
    public void AddPixelData(string tsUIDInRuntime, System.Func<int, System.IO.Stream> func)
    {
        if (WelroVo.Utils.IsUncompressed_TS(tsUIDInRuntime))
        {
            StreamCache pixelStream = new StreamCache(tsUIDInRuntime, func, this.GetCacheMode());
            WelroVo.DicomAttribute da = new WelroVo.DicomAttribute(ExtractDataSet(this), (FrameReader)pixelStream);
            this.DataSet.Add(da);
            this.DataSet.cacheKey = tsUIDInRuntime;
            return;
        }
        else
        {
            StreamFrameCache cps = new StreamFrameCache(tsUIDInRuntime, func, this.GetCacheMode());
            WelroVo.DicomAttribute da = new WelroVo.DicomAttribute(ExtractDataSet(this), (FrameReader)cps);
            this.DataSet.Add(da);
            this.DataSet.cacheKey = tsUIDInRuntime;
        }
    }

    /// <summary>
    /// Expands a segmented lookup table. The first descriptor word gives the entry count, and the
    /// data words are decoded into a fresh array of that size.
    /// </summary>
    private ushort[] ReadPixelWords(WelroVo.Enums.Keyword descriptorKeyword, WelroVo.Enums.Keyword dataKeyword)
    {
        ushort[] descriptor = DicomMediaUtilities.BytesToUShorts(this.DataSet.GetAttributeByKeyword(descriptorKeyword).ByteArrayData);
        WelroVo.DicomAttribute d = this.DataSet.GetAttributeByKeyword(dataKeyword);
        ushort[] lut = DicomMediaUtilities.BytesToUShorts(d.ByteArrayData);
        int values = (int)d.DataLength / 2;
        int size = descriptor[0];
        // A descriptor count of 0 means 65536 entries, the one count that does not fit in 16 bits.
        if (size == 0)
        {
            size = 65536;
        }
        ushort[] newLUT = DicomMediaUtilities.CreateUInt16Array(size);
        int next = 0;
        // The top-level call decodes segments until the table is full or the data runs out. The
        // 65535 cap only bounds the loop.
        DecodeRleSegment(ref newLUT, ref next, size, lut, 0, values, 65535);
        return newLUT;
    }

    /// <summary>
    /// Decodes segments from input[inputStart..inputEnd) into output, advancing next. Type 0 copies
    /// values, type 1 ramps linearly, and type 2 replays earlier segments. Unknown types consume
    /// just their two header words.
    /// </summary>
    private void DecodeRleSegment(ref ushort[] output, ref int next, int count, ushort[] input, int inputStart, int inputEnd, int maxSegments)
    {
        // Both limits are clamped so a bad length or descriptor cannot index past either array.
        if (inputEnd > input.Length)
        {
            inputEnd = input.Length;
        }
        if (count > output.Length)
        {
            count = output.Length;
        }
        // Each segment needs at least a type word and a length word, so decoding stops when fewer
        // than two words remain.
        for (int segment = 0; next < count && inputStart >= 0 && inputStart + 1 < inputEnd && segment < maxSegments; segment++)
        {
            int segmentStart = inputStart;
            int segmentType = input[inputStart++];
            int length = input[inputStart++];

            switch (segmentType)
            {
                case 0:
                    // Copies up to length values literally, stopping early if output fills or
                    // input runs out.
                    for (int i = 0; i < length && next < count && inputStart < inputEnd; i++)
                    {
                        output[next++] = input[inputStart++];
                    }
                    break;

                case 1:
                    {
                        // A linear segment ramps from the previous output value, so it cannot be
                        // the first value decoded.
                        if (inputStart >= inputEnd || next == 0)
                        {
                            return;
                        }
                        int target = input[inputStart++];
                        int last = output[next - 1];
                        // Ramps to target over length steps. For example, last 100, target 200 and
                        // length 4 give 125, 150, 175 and 200. A length of 0 writes nothing, so
                        // the division never runs.
                        for (int step = 1; step <= length && next < count; step++)
                        {
                            output[next++] = (ushort)(last + (target - last) * step / length);
                        }
                    }
                    break;

                case 2:
                    {
                        if (inputStart + 1 >= inputEnd)
                        {
                            return;
                        }
                        // The offset is a 32-bit byte offset split across two words, low word
                        // first. Halving it turns it into a word index into input.
                        int offset = input[inputStart++];
                        offset += input[inputStart++] << 16;
                        offset /= 2;
                        // an indirect segment refers to segments that precede it
                        if (offset < 0 || offset >= segmentStart)
                        {
                            return;
                        }
                        // Replays length segments starting at offset and ending at this segment's
                        // start. Since offset must lie before segmentStart, each nested call has a
                        // strictly shorter range, so recursion always ends.
                        DecodeRleSegment(ref output, ref next, count, input, offset, segmentStart, length);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the current window, except when progressive decompression is unfinished and wait is
    /// false. In that case it returns false with zeros after queueing the request.
    /// </summary>
    internal bool TryGetWindow(out float center, out float width, bool wait)
    {
        if (this.DataSet != null && !(this.defaultsApplied && this.invertEnabled))
        {
            IProgressiveDecompressor decompressor = this.DataSet.GetDecompressor(this.DataSet.OriginalTS, this.CurrentFrame, false) as IProgressiveDecompressor;
            WelroVo.DicomDataSet dataSet = this.DataSet;
            WelroVo.Internal.PixelRequest rp = dataSet.CreatePixelRequest(wait ? RequestType.Synchronous : RequestType.Background);
            if (decompressor != null && !decompressor.AlreadyFullyDecompressed(rp))
            {
                // Queues a request to finish decompressing this frame. With wait set, the call
                // then blocks on the request's event until it completes.
                WelroVo.InternalCodecs.JPEG2000.JpipHandler.Add(new WelroVo.InternalCodecs.JPEG2000.ExplicitQueueItem(this, rp, 6000, true, true));
                if (!wait)
                {
                    width = center = 0.0f;
                    return false;
                }
                rp.Event.WaitOne();
            }
        }

        width = this.GetLevel();
        center = this.GetCachedValue();
        // A zero width is reported as 1, so callers never receive zero.
        if (width == 0f)
        {
            width = 1f;
        }
        return true;
    }

    public void ResetWindow()
    {
        this.ApplyWindowDefaults(false);
    }

    /// <summary>
    /// Works out a default centre and width. With keepExisting set, a value already applied is
    /// kept: level once defaultsApplied is set, cachedValue once invertEnabled is set.
    /// </summary>
    internal void ApplyWindowDefaults(bool keepExisting)
    {
        float center, width;

        // Single-bit images always get centre 0.5 and width 1, so 0 and 1 fall on either side.
        if (this.DataSet.BitsAllocated == 1)
        {
            width = 1f;
            center = 0.5f;
        }
        else
        {
            WelroVo.DicomAttribute windowCenter = this.DataSet.FindAttribute(WelroVo.Enums.Keyword.FrameVOILUTSequence, WelroVo.Enums.Keyword.WindowCenter, 1);
            WelroVo.DicomAttribute windowWidth = this.DataSet.FindAttribute(WelroVo.Enums.Keyword.FrameVOILUTSequence, WelroVo.Enums.Keyword.WindowWidth, 1);
            WelroVo.DicomDataSet frameVOIDataSet = this.DataSet.FunctionalGroupDataSet(WelroVo.Enums.Keyword.FrameVOILUTSequence, 1);

            // The per-frame VOI LUT function, when present, takes precedence over the data set's
            // own.
            if (frameVOIDataSet == null)
            {
                this.LutFunction = this.DataSet.VoiLUTFunction;
            }
            else
            {
                this.LutFunction = frameVOIDataSet.VoiLUTFunction;
            }

            center = 0f;
            width = 0f;
            bool haveDefaultWindow = false;

            if (windowCenter != null && windowWidth != null && windowCenter.ExistsWithValue && windowWidth.ExistsWithValue)
            {
                try
                {
                    center = DicomMediaUtilities.ParseSingle(windowCenter.GetValuePart(1));
                    width = DicomMediaUtilities.ParseSingle(windowWidth.GetValuePart(1));
                    haveDefaultWindow = true;
                }
                catch (System.Exception ex)
                {
                    // A value that cannot be parsed is logged and treated as if no window were
                    // stored, leaving both at 0.
                    DicomLogger.LogExceptionChain(null, ex, "Error in SetDefaultWindows");
                }
            }

            // Without Evaluate, the window maps the whole stored range onto the whole output
            // range. Example: BitsStored 8 gives center 127.5 and width 255, so 8-bit values
            // render unchanged; BitsStored 12 gives 2047.5 and 4095; signed pixels centre on -0.5;
            // palette indices 0..255 take 127.5 and 255.
            if (!this.Evaluate())
            {
                if (this.DataSet.EffectivePhotometricInterpretation == "PALETTE COLOR")
                {
                    center = 127.5f;
                    width = 255f;
                }
                else
                {
                    center = ((1 << this.DataSet.BitsStored) - 1) / 2f;
                    width = (1 << this.DataSet.BitsStored) - 1;
                    if (this.DataSet[WelroVo.Enums.Keyword.PixelRepresentation].GetFirstUInt16() == 1)
                    {
                        center = -0.5f;
                    }
                }
            }
            else if (width == 0f)
            {
                // Evaluate holds but no usable stored width was found, so the window spans the
                // measured pixel range instead. For example, min -1000 and max 3000 give centre
                // 1000 and width 4000.
                float min, max;
                // The HistogramTail registry word is in thousandths, so 5 means a 0.005 tail
                // fraction.
                this.DataSet.GetMinAndMax(out min, out max, WelroVo.DicomGlobal.GetRegWord("HistogramTail", 0) / 1000f, this.GetWindowIndex() > 0, true, this.DataSet.CreatePixelRequest(WelroVo.Enums.RequestType.Synchronous));
                center = (min + max) / 2f;
                width = System.Math.Abs(max - min);
                if (width == 0f)
                {
                    width = 1f;
                }
            }

            WelroVo.DicomAttribute recommendedViewingMode = this.DataSet.GetAttributeByKeyword(WelroVo.Enums.Keyword.RecommendedViewingMode);
            // Subtraction images with no stored window are centred on 0.
            if (!haveDefaultWindow && recommendedViewingMode.ExistsWithValue && recommendedViewingMode.String == "SUB")
            {
                center = 0f;
            }
        }

        if (!keepExisting || !this.defaultsApplied)
        {
            this.level = width;
        }

        if (!keepExisting || !this.invertEnabled)
        {
            this.cachedValue = center;
        }

        // Both flags are set only after the values are stored, so a later call with keepExisting
        // leaves them alone.
        this.invertEnabled = true;
        this.defaultsApplied = true;
    }

    /// <summary>
    /// Reduces the three 16-bit palette tables to 8-bit planes, keeping each entry's high byte. The
    /// tables must hold at least size entries.
    /// </summary>
    internal void SplitBytePlanes(
        out byte[] red,
        out byte[] green,
        out byte[] blue
        )
    {
        ushort[] red16, green16, blue16;
        this.GetPaletteLookupTables(out red16, out green16, out blue16);
        int size = 256;
        // More than 9 allocated bits selects a full 16-bit index range of 65536 entries, instead
        // of 256.
        if (this.DataSet.BitsAllocated > 9)
        {
            size = 65536;
        }
        red = DicomMediaUtilities.CreateByteArray(size);
        green = DicomMediaUtilities.CreateByteArray(size);
        blue = DicomMediaUtilities.CreateByteArray(size);
        for (int t = 0; t < size; t++)
        {
            // Shifting right by 8 keeps the high byte, so 0xABCD becomes 0xAB.
            red[t] = (byte)(red16[t] >> 8);
            green[t] = (byte)(green16[t] >> 8);
            blue[t] = (byte)(blue16[t] >> 8);
        }
    }
} // ImageRenderer
