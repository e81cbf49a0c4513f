/*
 * Encodes and decodes lossless JPEG scans by predicting each sample from neighbours already coded
 * and Huffman-coding the difference. When decoding, WriteEntropyData calls DecodeScanlines, which
 * walks the image row by row and hands each row to DecodeRow (byte samples) or DecodeWordRow
 * (16-bit samples), resetting prediction after a restart interval; Decompress can run the whole
 * decode twice and keep the result with the narrower value range. When encoding, Initialize writes
 * the headers and calls WriteEntropyByte, which walks rows through EncodeRow or EncodeWordRow,
 * while FindBestPartition uses BuildHistograms with CountRow or CountWordRow to estimate the coded
 * size for predictors 1 to 4. Encoder, counter and decoder must form identical predictions and use
 * the same first-row rule, or decoded samples will not match the source. Shared state lives in
 * JpegCodecBase fields such as PendingCount, IsProgressive, ReadWords and WriteWords.
 */
#region Import directives

using System;
using System.IO;

using WelroVo;

#endregion

/// <summary>
/// Reads and writes JpegCodecBase fields directly (Width, Height, Precision, SpectralStart,
/// SuccessiveLow, tables and sample buffers), and each pass over the samples assumes those fields
/// are already set when it runs.
/// </summary>
internal class JpegLosslessDecoder : JpegCodecBase {
    /// <summary>
    /// When true, GetPrecision lifts predictors 5 to 7 to the signed forms 15 to 17. Decompress
    /// sets it before its second decode and leaves it set, so a later Decompress call takes the
    /// single-pass branch.
    /// </summary>
    internal bool UseHighPrecision;

    #region Constructor

    /// <summary>
    /// The stream-first overload takes ReadBehaviours and the array-first overload below takes
    /// WriteBehaviours; both pass their arguments straight to JpegCodecBase.
    /// </summary>
    public JpegLosslessDecoder(Stream stream, Array output, ReadBehaviours behaviours) : base(stream, output, behaviours) { }

    public JpegLosslessDecoder(Array input, Stream stream, WriteBehaviours behaviours) : base(input, stream, behaviours) { }

    #endregion

    #region Calculation functions

    /// <summary>
    /// Returns the predictor number held in SpectralStart, plus 10 when UseHighPrecision is set and
    /// SpectralStart is 5 or more. For example, 5, 6 and 7 become 15, 16 and 17, which only
    /// DecodeWordRow handles; 1 to 4 are never lifted.
    /// </summary>
    public byte GetPrecision()
    {
        return (byte) (SpectralStart + ((UseHighPrecision && SpectralStart >= 5) ? 10 : 0));
    }

    /// <summary>
    /// Stores the value unchanged, so the high-precision offset is applied only when GetPrecision
    /// reads it back.
    /// </summary>
    public void SetPrecision(byte value)
    {
        SpectralStart = value;
    }

    /// <summary>
    /// Reports StartOfFrameLossless as the only marker this codec lists as valid.
    /// </summary>
    protected override JpegMarker[] GetValidMarkers()
    {
        return new[] { JpegMarker.StartOfFrameLossless };
    }

    #endregion

    #region Decoding functions

    /// <summary>
    /// Either decodes once, or decodes twice (plain predictors, then signed ones) and leaves in the
    /// caller's ReadWords array whichever result has the smaller max-minus-min spread. Returns true
    /// on every path that runs the comparison.
    /// </summary>
    public bool Decompress()
    {
        // With the static CheckForBadCompression switch off, no comparison is made and a single
        // plain decode runs.
        if (!WelroVo.Codecs.JpegLossless.CheckForBadCompression)
            return ReadNextMarker(false);
        // Once high precision is on, a single decode runs with the signed predictors.
        if (UseHighPrecision)
            return ReadNextMarker(false);
        // Reads once with the true argument, then rewinds DataStream so every later read starts
        // again from the beginning; the fields filled by this read decide whether a second decode
        // is worth trying.
        ReadNextMarker(true);
        DataStream.Position = 0;
        // Predictors 1 to 4 have no signed variant, so a second pass could not differ.
        if (GetPrecision() < 5)
            return ReadNextMarker(false);
        // Samples of 8 bits or fewer stay on the plain decode.
        if (Precision <= 8)
            return ReadNextMarker(false);
        // First full decode with the plain predictors; its spread becomes the baseline.
        ReadNextMarker(false);
        var range = GetValueRange();
        DataStream.Position = 0;
        // Rewinds and clears IsImageComplete so the second read treats the image as not yet
        // finished.
        IsImageComplete = false;
        UseHighPrecision = true;
        // buf keeps the array filled by the first decode (the one callers see), while the second
        // decode writes into a fresh array of the same length.
        var buf = ReadWords;
        // use a separate buffer, otherwise this ruins the second call..
        ReadWords = new ushort[buf.Length];
        ReadNextMarker(false);
        // A tie or a wider spread keeps the first decode in buf. For example, a baseline of 4095
        // against 60000 keeps the plain result. ReadWords still refers to the second array after
        // this return.
        if (GetValueRange() >= range)
            return true;
        // The narrower signed result is copied over the first; BlockCopy counts bytes, so the
        // element count is multiplied by sizeof(ushort), which is 2.
        System.Buffer.BlockCopy(ReadWords, 0, buf, 0, ReadWords.Length * sizeof(ushort));
        return true;
    }

    /// <summary>
    /// Scans ReadWords once and returns max minus min as an int, so no 16-bit overflow occurs. For
    /// example, {100, 40, 4000} gives 3960.
    /// </summary>
    private int GetValueRange()
    {
        var min = Int32.MaxValue;
        var max = Int32.MinValue;
        ushort[] buf = ReadWords;
        for (int i = 0; i < buf.Length; i++) {
            var value = buf[i];
            max = Math.Max(max, value);
            min = Math.Min(min, value);
        }
        return (max - min);
    }

    #endregion

    #region Encoding functions

    /// <summary>
    /// The steps must run in this order: InitializeTables fills the id and table arrays that the
    /// frame header, Huffman tables and scan header write out, and the entropy data has to follow
    /// its scan header.
    /// </summary>
    public void Initialize()
    {
        InitializeTables();
        WriteComments();
        WriteFrameHeader();
        WriteHuffmanTables();
        // The scan covers components 0 to ScanComponentCount - 1; for example, three components
        // give 0 to 2.
        WriteScanHeader(0, (byte)(ScanComponentCount - 1));
        WriteEntropyByte(0);
        WriteEndOfImage(true);
    }

    /// <summary>
    /// Encodes the whole image as one scan. Row 0 is coded with predictor 1, because no row lies
    /// above it. Each later row starts from the samples directly above its first pixel and uses the
    /// predictor from GetPrecision. The byte argument is not read.
    /// </summary>
    protected override void WriteEntropyByte(byte value)
    {
        var components = (int)ScanComponentCount;
        var rowLength = ScanComponentCount * Width;
        var prev = DicomMediaUtilities.CreateUInt16Array((long)ScanComponentCount);
        // Four slots, so at most four scan components can be coded.
        var tables = new HuffmanTable[4];
        for (var i = 0; i < ScanComponentCount; i++) {
            tables[i] = AcTables[DcTableIds[i]];
            // The expression 1 << Precision - 1 parses as 1 << (Precision - 1), the midpoint of
            // the sample range. For example, Precision 12 gives 2048 and Precision 8 gives 128.
            // This matches the decoder's start value when SuccessiveLow is 0.
            prev[i] = (ushort)(1 << Precision - 1);
        }
        if (WriteWords != null) {
            // Only the first ScanComponentCount values of a row are differenced against prev; the
            // rest use in-row neighbours.
            EncodeWordRow(tables, rowLength, 0, components, rowLength, 1, prev);
            for (var row = 1; row < Height; row++) {
                // prev becomes the first pixel of the row above. For example, with 512 pixels of 3
                // components (rowLength 1536), row 2 takes WriteWords[1536 + k].
                for (var k = 0; k < ScanComponentCount; k++)
                    prev[k] = WriteWords[(row - 1) * rowLength + k];
                // Later rows use the stored predictor, so the decoder must read the same value
                // from the scan header.
                EncodeWordRow(tables, rowLength, row * rowLength, components, rowLength, GetPrecision(), prev);
            }
        }
        else {
            // Same walk over byte samples in WriteSource when no word buffer is set.
            EncodeRow(tables, rowLength, 0, components, rowLength, 1, prev);
            for (var row = 1; row < Height; row++) {
                for (var k = 0; k < ScanComponentCount; k++)
                    prev[k] = WriteSource[(row - 1) * rowLength + k];
                EncodeRow(tables, rowLength, row * rowLength, components, rowLength, GetPrecision(), prev);
            }
        }
        // Flushes the bit writer once, after the last row has been coded.
        FlushBits(ushort.MaxValue);
    }

    /// <summary>
    /// Follows the same walk as WriteEntropyByte, but tallies Huffman categories instead of writing
    /// bits, and takes the predictor for rows after the first as a parameter. Returns
    /// freqs[component][category], with 257 counters per component.
    /// </summary>
    internal int[][] BuildHistograms(byte predictor)
    {
        var components = (int)ScanComponentCount;
        var rowLength = ScanComponentCount * Width;
        var prev = DicomMediaUtilities.CreateUInt16Array((long)ScanComponentCount);
        var freqs = new int[(int)ScanComponentCount][];
        for (var i = 0; i < ScanComponentCount; i++) {
            freqs[i] = DicomMediaUtilities.CreateInt32Array(257L);
            // Starts from the same midpoint as the encoder, so first-sample residuals fall into
            // the same categories they will have when coded.
            prev[i] = (ushort)(1 << Precision - 1);
        }
        if (WriteWords != null) {
            // Row 0 is counted with predictor 1, as it is encoded.
            CountWordRow(freqs, rowLength, 0, components, rowLength, 1, prev);
            for (var row = 1; row < Height; row++) {
                for (var k = 0; k < ScanComponentCount; k++)
                    prev[k] = WriteWords[(row - 1) * rowLength + k];
                CountWordRow(freqs, rowLength, row * rowLength, components, rowLength, predictor, prev);
            }
        }
        else {
            CountRow(freqs, rowLength, 0, components, rowLength, 1, prev);
            for (var row = 1; row < Height; row++) {
                for (var k = 0; k < ScanComponentCount; k++)
                    prev[k] = WriteSource[(row - 1) * rowLength + k];
                CountRow(freqs, rowLength, row * rowLength, components, rowLength, predictor, prev);
            }
        }
        return freqs;
    }

    /// <summary>
    /// Builds a default component layout for encoding. Each frame component gets id equal to its
    /// index, 1x1 sampling and quantisation table 0, so every component has full resolution.
    /// </summary>
    protected void InitializeTables()
    {
        // Tags the codec with the lossless frame marker that GetValidMarkers lists.
        CurrentMarker = JpegMarker.StartOfFrameLossless;
        ComponentIds = DicomMediaUtilities.CreateByteArray((long)FrameComponentCount);
        HorizontalSampling = DicomMediaUtilities.CreateByteArray((long)FrameComponentCount);
        VerticalSampling = DicomMediaUtilities.CreateByteArray((long)FrameComponentCount);
        QuantTableIds = DicomMediaUtilities.CreateByteArray((long)FrameComponentCount);
        for (byte index = 0; index < FrameComponentCount; ++index) {
            ComponentIds[(int)index] = index;
            HorizontalSampling[(int)index] = 1;
            VerticalSampling[(int)index] = 1;
            QuantTableIds[(int)index] = 0;
        }
        ScanComponentIds = DicomMediaUtilities.CreateByteArray((long)ScanComponentCount);
        DcTableIds = DicomMediaUtilities.CreateByteArray((long)ScanComponentCount);
        AcTableIds = DicomMediaUtilities.CreateByteArray((long)ScanComponentCount);
        // This loop runs over FrameComponentCount while the arrays are sized by
        // ScanComponentCount, so it relies on ScanComponentCount being at least
        // FrameComponentCount. Scan component i gets id i, DC table id i (WriteEntropyByte uses it
        // to pick AcTables[i]) and AC table id 0.
        for (byte index = 0; index < FrameComponentCount; ++index) {
            ScanComponentIds[(int)index] = index;
            DcTableIds[(int)index] = index;
            AcTableIds[(int)index] = 0;
        }
    }

    /// <summary>
    /// Estimates the coded bit count for predictors 1 to 4 and returns the cheapest; predictors 5
    /// to 7 are not tried.
    /// </summary>
    public byte FindBestPartition()
    {
        int bestSize = int.MaxValue;
        byte bestPredictor = 0;
        // The strict < below keeps the lower predictor on a tie. For example, if predictors 2 and
        // 3 both cost 90000, 2 wins.
        for (byte predictor = 1; predictor <= 4; ++predictor) {
            var size = 0;
            var freq = BuildHistograms(predictor);
            for (var component = (byte)0; component < ScanComponentCount; ++component) {
                // Passes a copy, so freq[component] still holds the raw counts used in the size
                // sum below.
                HuffmanTable.BuildCodeLengths(freq[(int)component].Clone() as int[], out var code, out var codesize);
                var data = HuffmanTable.BuildValueTable(code, codesize);
                // Category c residuals carry c extra bits after their code, so each category adds
                // count × (table entry + c). For example, 1000 residuals in category 3 with an
                // entry of 2 add 5000.
                for (var category = 0; category <= 16; ++category)
                    size += freq[(int)component][category] * (data[category] + category);
            }
            if (size < bestSize) {
                bestSize = size;
                bestPredictor = predictor;
            }
        }
        return bestPredictor;
    }

    #endregion

    #region Conversion functions

    /// <summary>
    /// Decodes one scan into the frame buffers. A scan that holds every frame component in frame
    /// order is decoded in place. Any other scan is decoded into a scratch buffer and scattered
    /// into its frame slots. Samples are then shifted by the point transform.
    /// </summary>
    protected override void WriteEntropyData()
    {
        var flag = true;
        // flag stays true only when the scan has at least as many components as the frame and, for
        // multi-component frames, the ids match position by position.
        if (ScanComponentCount < FrameComponentCount)
            flag = false;
        else if (FrameComponentCount > 1) {
            for (var i = 0; i < ScanComponentCount; ++i) {
                if (ScanComponentIds[i] != ComponentIds[i])
                    flag = false;
            }
        }
        byte[] bytes = null;
        ushort[] words = null;
        // In place: DecodeScanlines uses words when ReadWords is set, otherwise bytes.
        if (flag) {
            bytes = ReadSource;
            words = ReadWords;
        }
        else if (ReadWords != null)
            words = DicomMediaUtilities.CreateUInt16Array((long)(Width * Height * ScanComponentCount));
        else
            bytes = DicomMediaUtilities.CreateByteArray((long)(Width * Height * ScanComponentCount));
        DecodeScanlines(bytes, words);
        if (!flag) {
            // For each scan component, finds the frame slot with the same id and copies every
            // pixel into it. For example, frame ids {1,2,3} and scan id {3} give target 2, so
            // pixel i lands at ReadWords[i*3+2].
            for (var scan = 0; scan < ScanComponentCount; ++scan) {
                var target = -1;
                for (var frame = 0; frame < FrameComponentCount; ++frame) {
                    // No break, so if frame ids repeat, the last match wins; a scan id with no
                    // match stays -1 and is skipped.
                    if (ComponentIds[frame] == ScanComponentIds[scan])
                        target = frame;
                }
                if (target == -1)
                    continue;
                if (ReadWords != null) {
                    for (var i = 0; i < Width * Height; ++i)
                        ReadWords[i * FrameComponentCount + target] = words[i * ScanComponentCount + scan];
                }
                else {
                    for (var i = 0; i < Width * Height; ++i)
                        ReadSource[i * FrameComponentCount + target] = bytes[i * ScanComponentCount + scan];
                }
            }
        }
        // SuccessiveLow is the point transform: decoded values are shifted back up by it. For
        // example, with SuccessiveLow 2, a decoded 5 becomes 20. Only the first Width × Height ×
        // ScanComponentCount entries are shifted.
        if (SuccessiveLow == 0)
            return;
        if (ReadWords != null) {
            for (var i = 0; i < Width * Height * ScanComponentCount; ++i)
                ReadWords[i] <<= SuccessiveLow;
        }
        else {
            for (var i = 0; i < Width * Height * ScanComponentCount; ++i)
                ReadSource[i] <<= SuccessiveLow;
        }
    }

    /// <summary>
    /// Decodes all rows into words if it is not null, otherwise into bytes. After a restart, a row
    /// is decoded like the first row, with predictor 1 and the midpoint start value, because no
    /// prediction may cross a restart.
    /// </summary>
    protected void DecodeScanlines(byte[] bytes, ushort[] words)
    {
        var components = (int)ScanComponentCount;
        var rowLength = ScanComponentCount * Width;
        var prev = DicomMediaUtilities.CreateUInt16Array((long)ScanComponentCount);
        var tables = new HuffmanTable[4];
        // IsProgressive serves here as the "restart pending" flag; setting it true makes row 0
        // take the reset branch below.
        IsProgressive = true;
        for (var index = 0; index < ScanComponentCount; ++index)
            tables[index] = AcTables[(int)DcTableIds[index]];
        // Primes the bit reader before the first Huffman read.
        FillBitBuffer(0);
        byte predictor = 1;
        if (words != null) {
            for (var row = 0; row < Height; ++row) {
                for (var k = 0; k < ScanComponentCount; ++k)
                    prev[k] = IsProgressive ? (ushort)(1 << Precision - SuccessiveLow - 1) : words[(row - 1) * rowLength + k];
                DecodeWordRow(words, tables, rowLength, row * rowLength, components, rowLength, predictor, prev, row == Height - 1);
                // The row call has just updated IsProgressive, so a row that ended a restart
                // interval makes the next row start again with predictor 1.
                predictor = IsProgressive ? (byte)1 : GetPrecision();
            }
        }
        else {
            for (var row = 0; row < Height; ++row) {
                for (var k = 0; k < ScanComponentCount; ++k)
                    prev[k] = IsProgressive ? (ushort)(1 << Precision - SuccessiveLow - 1) : bytes[(row - 1) * rowLength + k];
                DecodeRow(bytes, tables, rowLength, row * rowLength, components, rowLength, predictor, prev, row == Height - 1);
                predictor = IsProgressive ? (byte)1 : GetPrecision();
            }
        }
    }

    /// <summary>
    /// Decodes one row of byte samples, adding each decoded difference to its prediction.
    /// Arithmetic wraps modulo 256 through the byte casts. Neighbours are left (offset -
    /// components), above (offset - rowLength) and above-left (offset - components - rowLength).
    /// The row before must already be decoded for predictors 2 to 7.
    /// </summary>
    private void DecodeRow(
        byte[] output,
        HuffmanTable[] tables,
        int count,
        int offset,
        int components,
        int rowLength,
        byte predictor,
        ushort[] prev,
        bool lastRow)
    {
        var codingTable = tables[0];
        // Single-component path: the left neighbour is kept in last, so offset - 1 is never read
        // back.
        if (ScanComponentCount == 1 && components == 1) {
            byte last;
            // Codes of at most 16 bits are read with PeekHuffmanCode and longer ones with
            // DecodeHuffmanCode; the two branches are otherwise identical.
            if (codingTable.MaxCodeSpan <= 16) {
                // The first sample is prev[0] plus its difference. For example, prev 128 and
                // difference -3 give 125.
                last = (byte)(prev[0] + PeekHuffmanCode(codingTable));
                output[offset++] = last;
                ++PendingCount;
                // Predictors: 1 left, 2 above, 3 above-left, 4 left + above - above-left, 5 left +
                // half of (above - above-left), 6 above + half of (left - above-left), 7 half of
                // (left + above).
                switch (predictor) {
                case 1:
                    for (var index = 1; index < count; ++index) {
                        var diff = PeekHuffmanCode(codingTable);
                        output[offset] = last = (byte)(last + diff);
                        offset++;
                    }
                    break;
                case 2:
                    for (var index = 1; index < count; ++index) {
                        var diff = PeekHuffmanCode(codingTable);
                        output[offset] = (byte)(output[offset - rowLength] + diff);
                        offset++;
                    }
                    break;
                case 3:
                    for (var index = 1; index < count; ++index) {
                        var diff = PeekHuffmanCode(codingTable);
                        // components is 1 on this path, so this reads the pixel one step left of
                        // the one above.
                        output[offset] = (byte)(output[offset - components - rowLength] + diff);
                        offset++;
                    }
                    break;
                case 4:
                    for (var index = 1; index < count; ++index) {
                        var diff = PeekHuffmanCode(codingTable);
                        output[offset] = last = (byte)(last + output[offset - rowLength] - output[offset - 1 - rowLength] + diff);
                        offset++;
                    }
                    break;
                case 5:
                    for (var index = 1; index < count; ++index) {
                        var diff = PeekHuffmanCode(codingTable);
                        // Shift binds looser than minus, so the difference is halved before it is
                        // added to last. For example, left 100, above 60, above-left 40 give 100 +
                        // 10.
                        output[offset] = last = (byte)(last + (output[offset - rowLength] - output[offset - 1 - rowLength] >> 1) + diff);
                        offset++;
                    }
                    break;
                case 6:
                    for (var index = 1; index < count; ++index) {
                        var diff = PeekHuffmanCode(codingTable);
                        output[offset] = last = (byte)(output[offset - rowLength] + (last - output[offset - 1 - rowLength] >> 1) + diff);
                        offset++;
                    }
                    break;
                case 7:
                    for (var index = 1; index < count; ++index) {
                        var diff = PeekHuffmanCode(codingTable);
                        // This computes (last + above) >> 1. For example, 100 and 61 give 80
                        // before the difference is added.
                        output[offset] = last = (byte)((last + output[offset - rowLength] >> 1) + diff);
                        offset++;
                    }
                    break;
                }
            }
            else {
                last = (byte)(prev[0] + DecodeHuffmanCode(codingTable));
                output[offset++] = last;
                ++PendingCount;
                switch (predictor) {
                case 1:
                    for (var index = 1; index < count; ++index) {
                        var diff = DecodeHuffmanCode(codingTable);
                        output[offset] = last = (byte)(last + diff);
                        offset++;
                    }
                    break;
                case 2:
                    for (var index = 1; index < count; ++index) {
                        var diff = DecodeHuffmanCode(codingTable);
                        output[offset] = (byte)(output[offset - rowLength] + diff);
                        offset++;
                    }
                    break;
                case 3:
                    for (var index = 1; index < count; ++index) {
                        var diff = DecodeHuffmanCode(codingTable);
                        output[offset] = (byte)(output[offset - components - rowLength] + diff);
                        offset++;
                    }
                    break;
                case 4:
                    for (var index = 1; index < count; ++index) {
                        var diff = DecodeHuffmanCode(codingTable);
                        output[offset] = last = (byte)(last + output[offset - rowLength] - output[offset - 1 - rowLength] + diff);
                        offset++;
                    }
                    break;
                case 5:
                    for (var index = 1; index < count; ++index) {
                        var diff = DecodeHuffmanCode(codingTable);
                        output[offset] = last = (byte)(last + (output[offset - rowLength] - output[offset - 1 - rowLength] >> 1) + diff);
                        offset++;
                    }
                    break;
                case 6:
                    for (var index = 1; index < count; ++index) {
                        var diff = DecodeHuffmanCode(codingTable);
                        output[offset] = last = (byte)(output[offset - rowLength] + (last - output[offset - 1 - rowLength] >> 1) + diff);
                        offset++;
                    }
                    break;
                case 7:
                    for (var index = 1; index < count; ++index) {
                        var diff = DecodeHuffmanCode(codingTable);
                        output[offset] = last = (byte)((last + output[offset - rowLength] >> 1) + diff);
                        offset++;
                    }
                    break;
                }
            }
        }
        else {
            // Multi-component path: the first pixel's components come from prev, one table each.
            for (var index = 0; index < ScanComponentCount; ++index)
                output[offset++] = (byte)(prev[index] + DecodeHuffmanCode(tables[index]));
            ++PendingCount;
            switch (predictor) {
            case 1:
                for (int index = ScanComponentCount; index < count; ++index) {
                    // Samples are interleaved, so index % ScanComponentCount picks the component's
                    // own table. Neighbours are taken at offset - components so that they belong
                    // to the same component.
                    var diff = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                    output[offset] = (byte)(output[offset - components] + diff);
                    offset++;
                }
                break;
            case 2:
                for (int index = ScanComponentCount; index < count; ++index) {
                    var diff = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                    output[offset] = (byte)(output[offset - rowLength] + diff);
                    offset++;
                }
                break;
            case 3:
                for (int index = ScanComponentCount; index < count; ++index) {
                    var diff = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                    output[offset] = (byte)(output[offset - components - rowLength] + diff);
                    offset++;
                }
                break;
            case 4:
                for (int index = ScanComponentCount; index < count; ++index) {
                    var diff = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                    output[offset] = (byte)(output[offset - components] + output[offset - rowLength] -
                                            output[offset - components - rowLength] + diff);
                    offset++;
                }
                break;
            case 5:
                for (int index = ScanComponentCount; index < count; ++index) {
                    var diff = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                    output[offset] = (byte)(output[offset - components] +
                                            (output[offset - rowLength] - output[offset - components - rowLength] >> 1) + diff);
                    offset++;
                }
                break;
            case 6:
                for (int index = ScanComponentCount; index < count; ++index) {
                    var diff = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                    output[offset] = (byte)(output[offset - rowLength] +
                                            (output[offset - components] - output[offset - components - rowLength] >> 1) + diff);
                    offset++;
                }
                break;
            case 7:
                for (int index = ScanComponentCount; index < count; ++index) {
                    var diff = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                    output[offset] = (byte)((output[offset - components] + output[offset - rowLength] >> 1) + diff);
                    offset++;
                }
                break;
            }
        }
        // Together with the increment after the first pixel, PendingCount grows by count per row.
        // That is Width for one component, or Width × components for interleaved samples.
        PendingCount += count - 1;
        // The restart check runs once per row, after that row's count. It is skipped on the last
        // row because no restart follows the final interval.
        IsProgressive = RestartInterval != 0 && PendingCount % RestartInterval == 0 && !lastRow;
        if (IsProgressive)
            SkipRestartInterval((PendingCount / RestartInterval - 1) % 8);
    }

    /// <summary>
    /// The 16-bit counterpart of DecodeRow's multi-component path. Sums wrap modulo 65536 through
    /// the ushort casts. It adds cases 15 to 17, reached when GetPrecision lifts predictors 5 to 7
    /// under UseHighPrecision.
    /// </summary>
    private void DecodeWordRow(
        ushort[] output,
        HuffmanTable[] tables,
        int count,
        int offset,
        int components,
        int rowLength,
        byte predictor,
        ushort[] prev,
        bool lastRow)
    {
        for (var index = 0; index < ScanComponentCount; ++index) {
            var num = DecodeHuffmanCode(tables[index]);
            output[offset++] = (ushort)(prev[index] + num);
        }
        ++PendingCount;
        switch (predictor) {
        case 1:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)(output[offset - components] + num);
                offset++;
            }
            break;
        case 2:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)(output[offset - rowLength] + num);
                offset++;
            }
            break;
        case 3:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)(output[offset - components - rowLength] + num);
                offset++;
            }
            break;
        case 4:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)(output[offset - components] + output[offset - rowLength] -
                                          output[offset - components - rowLength] + num);
                offset++;
            }
            break;
        case 5:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)(output[offset - components] +
                                          (output[offset - rowLength] - output[offset - components - rowLength] >> 1) + num);
                offset++;
            }
            break;
        case 6:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)(output[offset - rowLength] +
                                          (output[offset - components] - output[offset - components - rowLength] >> 1) + num);
                offset++;
            }
            break;
        case 7:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)((output[offset - components] + output[offset - rowLength] >> 1) + num);
                offset++;
            }
            break;
        // Same as predictor 5, but neighbours are read as signed shorts, so values from 32768 up
        // count as negative before halving. For example, above 0xFFFF and above-left 1 give (-1 -
        // 1) >> 1 = -1, not 32767.
        case 15:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)((short)output[offset - components] +
                                          ((short)output[offset - rowLength] - (short)output[offset - components - rowLength] >> 1) + num);
                offset++;
            }
            break;
        // Signed form of predictor 6: above plus half of (left - above-left), all read as shorts.
        case 16:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                output[offset] = (ushort)((short)output[offset - rowLength] +
                                          ((short)output[offset - components] - (short)output[offset - components - rowLength] >> 1) + num);
                offset++;
            }
            break;
        // Signed form of predictor 7. For example, left 0xFFFE (-2) and above 2 give (-2 + 2) >> 1
        // = 0, where the unsigned form gives 32768.
        case 17:
            for (int index = ScanComponentCount; index < count; ++index) {
                var num1 = DecodeHuffmanCode(tables[index % ScanComponentCount]);
                var num2 = (short)output[offset - components];
                var num3 = (short)output[offset - rowLength];
                var num4 = (short)(num2 + num3 >> 1);
                output[offset] = (ushort)(num4 + num1);
                offset++;
            }
            break;
        }
        PendingCount += count - 1;
        IsProgressive = RestartInterval != 0 && PendingCount % RestartInterval == 0 && !lastRow;
        if (IsProgressive)
            SkipRestartInterval((PendingCount / RestartInterval - 1) % 8);
    }

    /// <summary>
    /// Encodes one row of byte samples as residuals: sample minus the same prediction the decoder
    /// will add back. The ushort cast wraps negatives; for example, 3 - 5 becomes 65534.
    /// </summary>
    private void EncodeRow(
        HuffmanTable[] codingTables,
        int numValues,
        int inIndex,
        int components,
        int rowLength,
        byte ss,
        ushort[] prev)
    {
        // The first pixel's components are differenced against prev, matching the decoder's
        // prev-plus-difference.
        for (var index = 0; index < ScanComponentCount; ++index)
            EncodeCoefficient(codingTables[index], (ushort)(WriteSource[inIndex++] - prev[index]));
        // ss selects the predictor, and the formulas must match DecodeRow's case for case or
        // decoding will not reproduce the source.
        switch (ss) {
        case 1:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteSource[inIndex] - WriteSource[inIndex - components]));
                ++inIndex;
            }
            break;
        case 2:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteSource[inIndex] - WriteSource[inIndex - rowLength]));
                ++inIndex;
            }
            break;
        case 3:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteSource[inIndex] - WriteSource[inIndex - components - rowLength]));
                ++inIndex;
            }
            break;
        case 4:
            // Left + above - above-left is computed in int before the subtraction, so intermediate
            // values do not wrap until the ushort cast.
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteSource[inIndex] - (WriteSource[inIndex - components] + WriteSource[inIndex - rowLength] -
                                                     WriteSource[inIndex - components - rowLength])));
                ++inIndex;
            }
            break;
        // As in the decoder, the half-difference is shifted before it is added.
        case 5:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteSource[inIndex] - (WriteSource[inIndex - components] +
                                                     (WriteSource[inIndex - rowLength] -
                                                      WriteSource[inIndex - components - rowLength] >> 1))));
                ++inIndex;
            }
            break;
        case 6:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteSource[inIndex] - (WriteSource[inIndex - rowLength] +
                                                     (WriteSource[inIndex - components] -
                                                      WriteSource[inIndex - components - rowLength] >> 1))));
                ++inIndex;
            }
            break;
        case 7:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteSource[inIndex] - (WriteSource[inIndex - components] + WriteSource[inIndex - rowLength] >> 1)));
                ++inIndex;
            }
            break;
        }
    }

    /// <summary>
    /// The 16-bit counterpart of EncodeRow, reading WriteWords with the same first-pixel rule and
    /// predictor formulas 1 to 7.
    /// </summary>
    private void EncodeWordRow(
        HuffmanTable[] codingTables,
        int numValues,
        int inIndex,
        int components,
        int rowLength,
        byte ss,
        ushort[] prev)
    {
        // Differences the first pixel's components against prev, exactly as DecodeWordRow adds
        // them back.
        for (var index = 0; index < ScanComponentCount; ++index)
            EncodeCoefficient(codingTables[index], (ushort)(WriteWords[inIndex++] - prev[index]));
        switch (ss) {
        case 1:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteWords[inIndex] - WriteWords[inIndex - components]));
                ++inIndex;
            }
            break;
        case 2:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteWords[inIndex] - WriteWords[inIndex - rowLength]));
                ++inIndex;
            }
            break;
        case 3:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteWords[inIndex] - WriteWords[inIndex - components - rowLength]));
                ++inIndex;
            }
            break;
        case 4:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteWords[inIndex] - (WriteWords[inIndex - components] + WriteWords[inIndex - rowLength] -
                                                    WriteWords[inIndex - components - rowLength])));
                ++inIndex;
            }
            break;
        case 5:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteWords[inIndex] - (WriteWords[inIndex - components] +
                                                    (WriteWords[inIndex - rowLength] -
                                                     WriteWords[inIndex - components - rowLength] >> 1))));
                ++inIndex;
            }
            break;
        case 6:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteWords[inIndex] - (WriteWords[inIndex - rowLength] +
                                                    (WriteWords[inIndex - components] -
                                                     WriteWords[inIndex - components - rowLength] >> 1))));
                ++inIndex;
            }
            break;
        case 7:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                EncodeCoefficient(codingTables[index % ScanComponentCount],
                    (ushort)(WriteWords[inIndex] - (WriteWords[inIndex - components] + WriteWords[inIndex - rowLength] >> 1)));
                ++inIndex;
            }
            break;
        }
    }

    /// <summary>
    /// Follows EncodeRow's residuals exactly, but only counts them. HuffmanTable.FastLookup maps
    /// the 16-bit residual to its category, and freqs[component][category] is incremented, so
    /// FindBestPartition sees the same categories that would be coded.
    /// </summary>
    private void CountRow(
        int[][] freqs,
        int numValues,
        int inIndex,
        int components,
        int rowLength,
        byte ss,
        ushort[] prev)
    {
        // The first pixel's residuals against prev are counted in each component's own histogram.
        for (var index = 0; index < ScanComponentCount; ++index)
            freqs[index][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteSource[inIndex++] - prev[index])]]++;
        switch (ss) {
        case 1:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteSource[inIndex] - WriteSource[inIndex - components])]]++;
                ++inIndex;
            }
            break;
        case 2:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteSource[inIndex] - WriteSource[inIndex - rowLength])]]++;
                ++inIndex;
            }
            break;
        case 3:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteSource[inIndex] - WriteSource[inIndex - components - rowLength])]]++;
                ++inIndex;
            }
            break;
        case 4:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteSource[inIndex] -
                    (WriteSource[inIndex - components] + WriteSource[inIndex - rowLength] - WriteSource[inIndex - components - rowLength]))]]++;
                ++inIndex;
            }
            break;
        case 5:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteSource[inIndex] -
                    (WriteSource[inIndex - components] + (WriteSource[inIndex - rowLength] -
                                                          WriteSource[inIndex - components - rowLength] >> 1)))]]++;
                ++inIndex;
            }
            break;
        case 6:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteSource[inIndex] -
                    (WriteSource[inIndex - rowLength] + (WriteSource[inIndex - components] -
                                                         WriteSource[inIndex - components - rowLength] >> 1)))]]++;
                ++inIndex;
            }
            break;
        case 7:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteSource[inIndex] -
                    (WriteSource[inIndex - components] + WriteSource[inIndex - rowLength] >> 1))]]++;
                ++inIndex;
            }
            break;
        }
    }

    /// <summary>
    /// Mirrors CountRow for word samples, with the same predictor formulas as EncodeWordRow.
    /// </summary>
    private void CountWordRow(
        int[][] freqs,
        int numValues,
        int inIndex,
        int components,
        int rowLength,
        byte ss,
        ushort[] prev)
    {
        // The first pixel's residuals against prev land in each component's own histogram, as in
        // CountRow.
        for (var index = 0; index < ScanComponentCount; ++index)
            freqs[index][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteWords[inIndex++] - prev[index])]]++;
        switch (ss) {
        case 1:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteWords[inIndex] - WriteWords[inIndex - components])]]++;
                ++inIndex;
            }
            break;
        case 2:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteWords[inIndex] - WriteWords[inIndex - rowLength])]]++;
                ++inIndex;
            }
            break;
        case 3:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteWords[inIndex] - WriteWords[inIndex - components - rowLength])]]++;
                ++inIndex;
            }
            break;
        case 4:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteWords[inIndex] -
                    (WriteWords[inIndex - components] + WriteWords[inIndex - rowLength] - WriteWords[inIndex - components - rowLength]))]]++;
                ++inIndex;
            }
            break;
        case 5:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteWords[inIndex] -
                    (WriteWords[inIndex - components] + (WriteWords[inIndex - rowLength] -
                                                         WriteWords[inIndex - components - rowLength] >> 1)))]]++;
                ++inIndex;
            }
            break;
        case 6:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteWords[inIndex] -
                    (WriteWords[inIndex - rowLength] + (WriteWords[inIndex - components] -
                                                        WriteWords[inIndex - components - rowLength] >> 1)))]]++;
                ++inIndex;
            }
            break;
        case 7:
            for (int index = ScanComponentCount; index < numValues; ++index) {
                freqs[index % ScanComponentCount][(int)HuffmanTable.FastLookup[(int)(ushort)(WriteWords[inIndex] -
                    (WriteWords[inIndex - components] + WriteWords[inIndex - rowLength] >> 1))]]++;
                ++inIndex;
            }
            break;
        }
    }

    #endregion
}
