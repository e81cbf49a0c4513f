/*
 * Frame-aware lookups, overlay drawing and image export for the renderer. FindNestedItem and
 * IsFrameVisible check datasets and sequence items against a frame number, by default the
 * CurrentFrame set through SetCurrentFrame. CopyPixelData chooses where a group's overlay bits
 * come from and passes them to DrawFrameBitmap, which paints the set bits into a caller-supplied
 * pixel buffer. The save methods either pass a content type to WriteToStream or encode
 * RenderCurrentFrame with a quality setting.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using WelroVo;
using WelroVo.Internal;

#nullable enable

internal partial class ImageRenderer : IDisposable
{
    /// <summary>
    /// Checks the dataset against the current frame
    /// </summary>
    internal bool IsFrameVisible(DicomDataSet dataSet, bool keepOpen)
    {
        // The answer depends on CurrentFrame, so SetCurrentFrame must be called first when another
        // frame is wanted.
        return HasReferencedFrame(dataSet, CurrentFrame, keepOpen);
    }


    internal DicomDataSet FindSequenceItem(DicomAttribute sequence, bool keepOpen)
    {
        // Uses CurrentFrame as the frame, so the item found changes after SetCurrentFrame.
        return FindNestedItem(sequence, CurrentFrame, keepOpen);
    }


    /// <summary>
    /// Returns the first item of the sequence that references the frame, or the empty dataset
    /// </summary>
    internal DicomDataSet FindNestedItem(DicomAttribute sequence, int frame, bool keepOpen)
    {
        // An absent attribute and an attribute without an item list both give DicomDataSet.Empty,
        // never null, so callers can test the result without a null check.
        if (!sequence.Exists)
        {
            return DicomDataSet.Empty;
        }

        if (sequence.sequence == null)
        {
            return DicomDataSet.Empty;
        }

        using (var items = sequence.sequence.GetEnumerator())
        {
            // Stays Empty when no item matches, and the break makes the earliest matching item win
            // when several reference the frame.
            DicomDataSet result = DicomDataSet.Empty;
            while (items.MoveNext())
            {
                if (HasReferencedFrame(items.Current, frame, keepOpen))
                {
                    result = items.Current;
                    break;
                }
            }

            return result;
        }
    }

    public bool[] FrameFlags
    {
        get { return frameFlags; }
    }

    private void SetFrameFlags(bool[] value)
    {
        frameFlags = value;
    }


    public Color[] OverlayColours
    {
        get { return palette; }
    }

    private void SetOverlayColours(Color[] value)
    {
        palette = value;
    }


    public int FrameCount
    {
        get { return DataSet.FrameCount; }
    }


    /// <summary>
    /// The frame being processed
    /// </summary>
    public int CurrentFrame
    {
        get { return currentFrame; }
    }

    public void SetCurrentFrame(int value)
    {
        currentFrame = value;
    }

    /// <summary>
    /// Draws the overlay of the given group into the buffer. The overlay bits are taken from the
    /// overlay data of either dataset or, failing that, from unused high bits of the pixel data.
    /// </summary>
    private void CopyPixelData(DrawType drawType, byte[] buffer, int offset, Point[] rowPoints, Point[] columnPoints, int columns, int rows, int rowStride, int pixelStride, ushort group, DicomDataSet overlaySource, DicomDataSet imageSource, int pixelValue, Color color, int layer, int frame)
    {
        DicomDataSet? ds = null;
        var embedded = false;
        var bitPosition = 0;
        byte[]? bytes = null;
        ushort[]? words = null;
        var success = false;

        // Element 0x3000 of the overlay group is looked up in both datasets so that overlay data
        // stored with the image can be used when the overlay source lacks it.
        var overlayData = overlaySource.GetAttribute(group, 0x3000);
        var imageOverlayData = imageSource.GetAttribute(group, 0x3000);

        // Sources are tried in order: packed overlay bits in the overlay source, then packed bits
        // in the image source, then bits embedded in the pixel words. The first one that applies
        // is used.
        if (overlayData.ExistsWithValue)
        {
            success = true;
            // If RawData is not a byte array, bytes becomes null and DrawFrameBitmap returns
            // without drawing.
            bytes = overlayData.RawData as byte[];
            ds = overlaySource;
        }
        else if (imageOverlayData.ExistsWithValue)
        {
            success = true;
            bytes = imageOverlayData.RawData as byte[];
            ds = imageSource;
        }
        else if (ReferenceEquals(imageSource, overlaySource) || overlaySource.GetAttribute(group, 0x1001).ExistsWithValue)
        {
            var bitPositionAttribute = imageSource.GetAttribute(group, 0x0102);
            // The overlay bit position must be at or above BitsStored. For example, with 12 bits
            // stored, position 12 passes and position 11 is rejected.
            if (bitPositionAttribute.ExistsWithValue && bitPositionAttribute.GetFirstUInt16() >= imageSource.BitsStored)
            {
                words = GetPixelsUShort(frame, null);
                success = true;
                ds = imageSource;
                embedded = true;
                bitPosition = ds.GetAttribute(group, 0x0102).GetFirstUInt16();
            }
        }

        if (!success)
        {
            // No usable source was found, so the buffer is left unchanged.
            return;
        }

        // Overlay rows and columns come from the dataset that supplied the bits. The origin,
        // however, is read later from overlaySource.
        int overlayRows = ds!.GetAttribute(group, 0x0010).GetFirstUInt16();
        int overlayColumns = ds.GetAttribute(group, 0x0011).GetFirstUInt16();

        DrawFrameBitmap(drawType, buffer, offset, rowPoints, columnPoints, columns, rows, rowStride, pixelStride, bytes, words, pixelValue, color, embedded, bitPosition, overlayColumns, overlayRows, group, overlaySource);
    }




    private void DrawFrameBitmap(
        DrawType drawType,
        byte[] buffer,
        int offset,
        Point[] rowPoints,
        Point[] columnPoints,
        int columns,
        int rows,
        int rowStride,
        int pixelStride,
        byte[]? overlayBits,
        ushort[]? pixelWords,
        int pixelValue,
        Color color,
        bool embedded,
        int bitPosition,
        int overlayColumns,
        int overlayRows,
        int group,
        DicomDataSet dataSet)
    {
        var left = 0;
        var top = 0;

        // Element 80 (0x0050) holds the origin as row then column, counted from 1. An origin of
        // (1,1) gives left = top = 0. Without a two-value short[] the overlay starts at 0,0.
        if (dataSet[group, 80].Exists && dataSet[group, 80].VM >= 2 && dataSet[group, 80].Value is short[] origin)
        {
            left = origin[1] - 1;
            top = origin[0] - 1;
        }

        // Right and bottom are exclusive. A 512-column overlay at left 0 covers x from 0 to 511.
        var right = left + overlayColumns;
        var bottom = top + overlayRows;
        byte r = 0;
        byte g = 0;
        byte b = 0;
        // pixelValue is split into its high byte (rr) and low byte (gg) for MONO16. For 0x0FFF, gg
        // is 0xFF and rr is 0x0F.
        var rr = (byte)(pixelValue >> 8);
        var gg = (byte)(pixelValue & 255);

        if (drawType == DrawType.RGB || drawType == DrawType.BGR)
        {
            r = color.R;
            g = color.G;
            b = color.B;

            // For BGR output, red and blue are exchanged so that the three bytes are written in B,
            // G, R order.
            if (drawType == DrawType.BGR)
            {
                var swap = r;
                r = b;
                b = swap;
            }
        }

        // Only the array that the chosen mode will read is checked for null.
        if (embedded ? pixelWords == null : overlayBits == null)
        {
            return;
        }

        if (embedded)
        {
            // The row width used for indexing is capped at the image width, because the embedded
            // bits live in the image's own pixel grid.
            overlayColumns = Math.Min(overlayColumns, GetImageSize().Width);

            for (var row = 0; row < rows; row++)
            {
                var position = offset + rowStride * row;

                for (var column = 0; column < columns; column++)
                {
                    // The image-space point is the row's start point plus this column's offset
                    // from the first column point. With rowPoints[row]=(0,5) and columnPoints
                    // (10,0),(11,0), column 1 maps to (11,5).
                    var point = columnPoints[column] + new Size(rowPoints[row]) - new Size(columnPoints[0]);

                    if (point.X >= left && point.X < right && point.Y >= top && point.Y < bottom)
                    {
                        // Row-major index into the pixel words relative to the overlay origin. The
                        // index check that follows guards against overlays larger than the pixel
                        // array.
                        var index = (point.Y - top) * overlayColumns + point.X - left;

                        // Only the single bit at bitPosition of the word is tested. With position
                        // 12, a word of 0x1000 is drawn and 0x0FFF is not.
                        if (index >= 0 && index < pixelWords!.Length && ((pixelWords[index] >> bitPosition) & 1) > 0)
                        {
                            switch (drawType)
                            {
                            case DrawType.RGB:
                            case DrawType.BGR:
                                buffer[position] = r;
                                buffer[position + 1] = g;
                                buffer[position + 2] = b;
                                break;
                            case DrawType.PALETTE8:
                            case DrawType.MONO8:
                                buffer[position] = (byte)pixelValue;
                                break;
                            case DrawType.MONO16:
                                // Low byte first, so each 16-bit sample is written little-endian.
                                buffer[position] = gg;
                                buffer[position + 1] = rr;
                                break;
                            }
                        }
                    }

                    // The buffer position advances for every output pixel, drawn or not. Pixels
                    // outside the overlay keep their existing contents.
                    position += pixelStride;
                }
            }
        }
        else
        {
            for (var row = 0; row < rows; row++)
            {
                var position = offset + rowStride * row;
                // The row offset is computed once per row, since it does not change across the
                // columns.
                var shift = new Size(rowPoints[row]) - new Size(columnPoints[0]);

                for (var column = 0; column < columns; column++)
                {
                    var point = columnPoints[column];
                    var x = point.X + shift.Width;
                    var y = point.Y + shift.Height;

                    if (x >= left && x < right && y >= top && y < bottom)
                    {
                        // Packed bits hold one bit per overlay pixel in row-major order. bitmapPos
                        // 10 reads byte 1 with mask BitMasks[2].
                        var bitmapPos = (y - top) * overlayColumns + x - left;

                        if (bitmapPos >= 0 && bitmapPos / 8 < overlayBits!.Length && (overlayBits[bitmapPos / 8] & BitMasks[bitmapPos & 7]) > 0)
                        {
                            switch (drawType)
                            {
                            case DrawType.RGB:
                            case DrawType.BGR:
                                buffer[position] = r;
                                buffer[position + 1] = g;
                                buffer[position + 2] = b;
                                break;
                            case DrawType.PALETTE8:
                            case DrawType.MONO8:
                                buffer[position] = (byte)pixelValue;
                                break;
                            case DrawType.MONO16:
                                buffer[position] = gg;
                                buffer[position + 1] = rr;
                                break;
                            }
                        }
                    }

                    position += pixelStride;
                }
            }
        }
    }

    /// <summary>
    /// Returns an array of bytes rendered according to the specified content
    /// </summary>
    /// <param name="contentType">The desired content</param>
    /// <param name="request">The request options</param>
    /// <returns>The rendered bytes</returns>
    public byte[] SaveToBytes(string contentType, object? request)
    {
        // The whole output is buffered in memory, then copied out by ToArray before the stream is
        // disposed.
        using (MemoryStream memory = new MemoryStream())
        {
            WriteToStream(contentType, request, memory);
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Writes the specified content to the stream
    /// </summary>
    /// <param name="stream">The stream being written to</param>
    /// <param name="contentType">The desired content</param>
    /// <param name="request">The request options</param>
    public void SaveToStream(Stream stream, string contentType, object? request)
    {
        // Unlike SaveToBytes, the caller's stream is neither created nor disposed here.
        WriteToStream(contentType, request, stream);
    }

    /// <summary>
    /// Writes the image to the named file in the specified format at the specified quality.
    /// </summary>
    /// <param name="path">The file-path</param>
    /// <param name="jpegImageFormat">The image format</param>
    /// <param name="extensions">The encoder quality</param>
    public void SaveImageToFile(string path, ImageFormat jpegImageFormat, int extensions)
    {
        var encoderParameters = new EncoderParameters();
        // The parameterless EncoderParameters holds a single slot. The argument named extensions
        // is used as the quality value.
        encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, extensions);
        // FindCodecInfo picks the encoder for the requested format, which must accept the Quality
        // parameter.
        RenderCurrentFrame().Save(path, DicomDataSet.FindCodecInfo(jpegImageFormat), encoderParameters);
    }

    /// <summary>
    /// Writes the image to the stream in the specified format at the specified quality.
    /// </summary>
    /// <param name="stream">The stream being written to</param>
    /// <param name="jpegImageFormat">The image format</param>
    /// <param name="extensions">The encoder quality</param>
    public void SaveImageToStream(Stream stream, ImageFormat jpegImageFormat, int extensions)
    {
        var encoderParameters = new EncoderParameters();
        // Same encoding as SaveImageToFile, but the output goes to the caller's stream, which is
        // left open.
        encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, extensions);
        RenderCurrentFrame().Save(stream, DicomDataSet.FindCodecInfo(jpegImageFormat), encoderParameters);
    }
}
