/*
 * Turns stored pixel data into what the renderer draws and measures. TraceLinePixels maps one
 * rendered row and one rendered column back into the source image through the rendering transform
 * and clamps them to the image edges. It turns those points into buffer offsets and keeps the
 * result in a shared cache keyed by geometry and transform. DrawImage and DrawImageWithOffset work
 * out a draw type and strides from the sample format and hand a raw array to RenderPixels.
 * GetFloatPixels decodes a frame, then masks and biases each stored value before applying a
 * modality lookup table or a linear rescale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

#nullable disable

internal partial class ImageRenderer : IDisposable
{
    /// <summary>Builds, or takes from the cache, the buffer offsets and image coordinates of the pixels under one rendered row and one rendered column.</summary>
    /// <param name="columnOffsets">Receives the buffer offsets along the column, relative to the first row offset.</param>
    /// <param name="rowOffsets">Receives the buffer offsets along the row.</param>
    /// <param name="columnPoints">Receives the image coordinates along the column.</param>
    /// <param name="rowPoints">Receives the image coordinates along the row.</param>
    /// <param name="left">The rendered image top left corner X.</param>
    /// <param name="top">The rendered image top left corner Y.</param>
    /// <param name="pixelStride">Buffer step per image pixel.</param>
    /// <param name="rowStride">Buffer step per image row.</param>
    /// <param name="width">Width of rendered image.</param>
    /// <param name="height">Height of rendered image.</param>
    /// <param name="transform">Rendering transform in effect.</param>
    /// <param name="cacheFlag">Flag that is part of the cache key.</param>
    /// <param name="imageSize">Image size used to clamp the coordinates.</param>
    private void TraceLinePixels(out int[] columnOffsets, out int[] rowOffsets, out Point[] columnPoints, out Point[] rowPoints, int left, int top, int pixelStride, int rowStride, int width, int height, Matrix transform, bool cacheFlag, Size imageSize)
    {
        // The lock is held across both the search and the Add, so other callers locking the same
        // list cannot see this key between the lookup and the insert.
        lock (CacheEntries)
        {
            // The transform is not part of this string and is compared separately with Equals; for
            // example left 10, top 5, strides 2 and 1024, size 300x200 and flag true give
            // "10/5/2/1024/300/200/True".
            var key = $"{left}/{top}/{pixelStride}/{rowStride}/{width}/{height}/{cacheFlag}";

            if (CacheEntries != null)
            {
                // These are cleared first; a hit overwrites all four out values and returns at
                // once.
                columnOffsets = null;
                rowOffsets = null;

                foreach (CacheEntry entry in CacheEntries)
                {
                    if (entry.Key2 == key && entry.Transform.Equals(transform))
                    {
                        columnOffsets = entry.Pixels2;
                        rowOffsets = entry.Depths;
                        columnPoints = entry.Outline;
                        rowPoints = entry.Positions;
                        // A hit records the time of its last use on the entry.
                        entry.Timestamp = DateTime.Now;
                        return;
                    }
                }
            }

            // On a miss, new arrays are built, one entry per rendered column in the row arrays and
            // one per rendered row in the column arrays.
            columnOffsets = DicomMediaUtilities.CreateInt32Array(height);
            rowOffsets = DicomMediaUtilities.CreateInt32Array(width);
            columnPoints = new Point[height];
            rowPoints = new Point[width];

            // Each rendered x along the top row, at y equal to top, is mapped through the
            // transform into image space.
            var rowPositions = new PointF[width];
            for (int i = 0; i < width; i++)
            {
                rowPositions[i].X = i + left;
                rowPositions[i].Y = top;
            }

            Utils.EfficientTransformPoints(transform, rowPositions);
            int imageHeight = imageSize.Height;
            int imageWidth = imageSize.Width;

            // Points are truncated and then clamped into the image, so rendered pixels outside it
            // repeat edge pixels; with imageWidth 512, a transformed X of 530.7 becomes 530 and
            // then 511.
            for (int i = 0; i < width; i++)
            {
                Point point = Point.Truncate(rowPositions[i]);

                if (point.X < 0)
                {
                    point.X = 0;
                }
                else if (point.X >= imageWidth)
                {
                    point.X = imageWidth - 1;
                }

                if (point.Y < 0)
                {
                    point.Y = 0;
                }
                else if (point.Y >= imageHeight)
                {
                    point.Y = imageHeight - 1;
                }

                rowPoints[i] = point;
                // For a point (3, 2) with pixelStride 2 and rowStride 1024, the offset is 6 + 2048
                // = 2054.
                rowOffsets[i] = point.X * pixelStride + point.Y * rowStride;
            }

            // The column runs down the left edge, at x equal to left, for each rendered y.
            var columnPositions = new PointF[height];
            for (int i = 0; i < height; i++)
            {
                columnPositions[i].Y = i + top;
                columnPositions[i].X = left;
            }

            Utils.EfficientTransformPoints(transform, columnPositions);

            for (int i = 0; i < height; i++)
            {
                Point point = DicomMediaUtilities.TruncatePoint(columnPositions[i]);

                if (point.X < 0)
                {
                    point.X = 0;
                }
                else if (point.X >= imageWidth)
                {
                    point.X = imageWidth - 1;
                }

                if (point.Y < 0)
                {
                    point.Y = 0;
                }
                else if (point.Y >= imageHeight)
                {
                    point.Y = imageHeight - 1;
                }

                // Subtracting rowOffsets[0] stores each column entry as a displacement from the
                // first row pixel. An absolute offset of 5120 with rowOffsets[0] of 2054 is stored
                // as 3066.
                columnOffsets[i] = point.X * pixelStride + point.Y * rowStride - rowOffsets[0];
                columnPoints[i] = point;
            }

            // The cache entry and the caller share the same arrays.
            var newEntry = new CacheEntry
            {
                Depths = rowOffsets,
                Pixels2 = columnOffsets,
                Key2 = key,
                Timestamp = DateTime.Now,
                Transform = transform,
                Outline = columnPoints,
                Positions = rowPoints
            };
            CacheEntries.Add(newEntry);
        }
    }

    public virtual Size GetDisplaySize()
    {
        // The size comes from a transform built with no stretch and the current pan.
        Matrix matrix = ComputeTransform(GetImageSize(), true, StretchModes.NoStretch, null, null, GetPan(), false);
        return GetRenderedSize(matrix);
    }

    public void DrawImage(Array pixels, bool isColour, int bitsPerSample)
    {
        DrawImageWithOffset(pixels, isColour, bitsPerSample, CurrentFrame);
    }

    public void DrawImageWithOffset(Array pixels, bool isColour, int bitsPerSample, int frame)
    {
        Matrix matrix = GetDefaultMatrix(true);
        Rectangle bounds = GetBounds(matrix);
        // Bits are rounded up to whole bytes: 8 bits give 1 byte, 12 give 2 and 16 give 2.
        int bytesPerSample = (bitsPerSample + 7) / 8;

        DrawType drawType;
        // Colour is drawn as RGB only for one byte samples; any wider sample is drawn as MONO16
        // even when isColour is true.
        if (bytesPerSample == 1)
        {
            drawType = isColour ? DrawType.RGB : DrawType.MONO8;
        }
        else
        {
            drawType = DrawType.MONO16;
        }

        // With 8 bit colour and bounds 400 wide, bytesPerPixel is 3 and rowStride is 1200.
        int samplesPerPixel = (isColour && bytesPerSample == 1) ? 3 : 1;
        int bytesPerPixel = bytesPerSample * samplesPerPixel;
        int rowStride = bytesPerPixel * bounds.Width;

        // The two casts leave whichever typed view does not match the array as null, so only one
        // of the byte and ushort arguments carries data.
        RenderPixels(pixels as byte[], pixels as ushort[], bounds, drawType, matrix, bounds, rowStride, bytesPerPixel, bitsPerSample, (IList<Color>)null, true, PixelBufferKind.Second, frame, false, false, false);
    }

    public float[] GetFloatPixels(int frame, bool applyModality)
    {
        return GetRescaledValues(GetPixelArray(frame), frame, applyModality);
    }

    public Array GetPixelArray(int frame)
    {
        return DataSet.Pixels.DispatchFrame(frame, DataSet, (PixelRequest)null, true).GetArray();
    }

    internal float[] GetRescaledValues(Array pixels, int frame, bool applyModality)
    {
        var mapper = new LookupMapper();
        bool signed = GetPixelRepresentation > 0;
        // The mask keeps the low BitsStored bits, 0xFFF for 12 bits, and is all ones at 32 bits or
        // more. The bias for signed data is 2048 at 12 bits.
        mapper.Mask = DataSet.BitsStored >= 32 ? -1 : (1 << DataSet.BitsStored) - 1;
        mapper.Bias = signed ? 1 << DataSet.BitsStored - 1 : 0;
        mapper.Table = new WindowLevelMapper();
        DicomDataSet presentationState = SelectPresentationState(frame);

        int[] values;
        // Arrays that are not byte, ushort or uint leave values null.
        if (pixels is byte[])
        {
            values = Array.ConvertAll<byte, int>(pixels as byte[], mapper.MapByte);
        }
        else if (pixels is ushort[])
        {
            values = Array.ConvertAll<ushort, int>(pixels as ushort[], mapper.MapUShort);
        }
        else if (pixels is uint[])
        {
            values = Array.ConvertAll<uint, int>(pixels as uint[], mapper.MapUInt);
        }
        else
        {
            values = null;
        }

        float[] result;
        // The table comes from the presentation state when that feature is on, else from the data
        // set's modality LUT when there is no primary table, else from the primary table.
        if (applyModality)
        {
            bool loaded;
            if (presentationState != null && HasFeature(PresentationStateFeatures.ModalityTransform))
            {
                loaded = mapper.Table.TryLoadFromDataSet(presentationState, Keyword.ModalityLUTSequence, GetWindowIndex());
            }
            else if (PrimaryLookupTable == null)
            {
                loaded = mapper.Table.TryLoadFromDataSet(DataSet, Keyword.ModalityLUTSequence, GetWindowIndex());
            }
            else
            {
                loaded = mapper.Table.LoadLookupTable(PrimaryLookupTable);
            }

            if (loaded)
            {
                result = Array.ConvertAll<int, float>(values, mapper.MapIndexToValue);
            }
            else
            {
                // When no table loads, each value goes through the rescale slope and intercept
                // read for this frame.
                var scale = new LinearScale();
                DataSet.GetRescaleSlopeIntercept(out scale.Slope, out scale.Intercept, false, frame);
                result = Array.ConvertAll<int, float>(values, scale.Apply);
            }
        }
        else
        {
            // Without the modality step, values are converted straight to float through a delegate
            // that is created once and kept in a static field.
            result = Array.ConvertAll<int, float>(values, DelegateCache.ToFloatConverter ??= new Converter<int, float>(DelegateCache.Instance.ToFloat));
        }

        return result;
    }
}
