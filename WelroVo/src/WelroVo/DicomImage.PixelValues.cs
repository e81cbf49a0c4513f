using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Internal;
using WelroVo.Enums;
using System.Runtime.CompilerServices;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        void CreateRowColLookups(out int[] rowlookup, out int[] collookup, out Point[] rowlocation, out Point[] collocation, int startcol, int startrow, int colstep, int rowstep, int xn, int yn, Matrix mi, bool ForOverlay, Size sz1)
        {
            PointF[] d1;
            int e1, f1;
            PointF[] g;
            // The lock covers both the lookup and the insertion. Without it, concurrent renders
            // could both miss and add duplicate entries, or enumerate the list while it is being
            // changed.
            lock (RowColCacheList)
            {
                // The cache key covers every integer argument and ForOverlay, but not the matrix
                // or sz1. The matrix is compared separately below, while sz1 takes no part in
                // matching.
                String sig = startcol + "/" + startrow + "/" + colstep + "/" + rowstep + "/" + xn + "/" + yn + "/" + ForOverlay;
                RowColCache cache;

                collookup = null;
                rowlookup = null;
                foreach (var cache1 in RowColCacheList)
                {
                    if (cache1.indexstring == sig)
                    {
                        // A matching key alone is not enough. The transform must also be equal, or
                        // the cached offsets would point at the wrong source pixels.
                        if (cache1.matrix.Equals(mi))
                        {
                            rowlookup = cache1.rows;
                            collookup = cache1.columns;
                            rowlocation = cache1.rowlocation;
                            collocation = cache1.collocation;
                            // Refreshing lastused on a hit records recent use for this entry.
                            cache1.lastused = DateTime.Now;
                            return;
                        }
                    }
                }
                rowlookup = Utils.NewInt(yn);
                collookup = Utils.NewInt(xn);
                rowlocation = new Point[yn];
                collocation = new Point[xn];

                d1 = new PointF[xn];
                // Only the first output row is transformed for columns. This assumes that, under
                // the affine matrix, stepping one column moves the source position by the same
                // amount on every row.
                for (int k1 = 0; k1 < xn; k1++)
                {
                    d1[k1].X = k1 + startcol;
                    d1[k1].Y = startrow;
                }
                Utils.EfficientTransformPoints(mi, d1);
                e1 = sz1.Height;
                f1 = sz1.Width;
                // Each transformed point is clamped to the source bounds. Points outside the image
                // repeat the edge pixel rather than indexing outside the pixel buffer.
                for (int l1 = 0; l1 < xn; l1++)
                {
                    Point m1 = Point.Truncate(d1[l1]);
                    if (m1.X < 0)
                    {
                        m1.X = 0;
                    }
                    else if (m1.X >= f1)
                    {
                        m1.X = f1 - 1;
                    }
                    if (m1.Y < 0)
                    {
                        m1.Y = 0;
                    }
                    else if (m1.Y >= e1)
                    {
                        m1.Y = e1 - 1;
                    }
                    collocation[l1] = m1;
                    // This is a linear index into the source buffer. For example, with colstep 1,
                    // rowstep 512 and point (3,2), the index is 3 + 1024 = 1027.
                    collookup[l1] = m1.X * colstep + m1.Y * rowstep;
                }
                g = new PointF[yn];
                // Rows are transformed down the first output column, so each row offset describes
                // where that row starts.
                for (int n1 = 0; n1 < yn; n1++)
                {
                    g[n1].Y = n1 + startrow;
                    g[n1].X = startcol;
                }
                Utils.EfficientTransformPoints(mi, g);
                for (int o1 = 0; o1 < yn; o1++)
                {
                    Point pi1 = Utils.Truncate(g[o1]);
                    if (pi1.X < 0)
                    {
                        pi1.X = 0;
                    }
                    else if (pi1.X >= f1)
                    {
                        pi1.X = f1 - 1;
                    }
                    if (pi1.Y < 0)
                    {
                        pi1.Y = 0;
                    }
                    else if (pi1.Y >= e1)
                    {
                        pi1.Y = e1 - 1;
                    }
                    // Row offsets exclude collookup[0], so a pixel's source index is
                    // rowlookup[row] + collookup[col]. For example, if collookup[0] is 10 and this
                    // row's corner maps to 250, rowlookup holds 240, and adding collookup[0] back
                    // gives 250.
                    rowlookup[o1] = pi1.X * colstep + pi1.Y * rowstep - collookup[0];
                    rowlocation[o1] = pi1;
                }
                cache = new RowColCache();
                cache.columns = collookup;
                cache.rows = rowlookup;
                cache.indexstring = sig;
                cache.lastused = DateTime.Now;
                cache.matrix = mi;
                cache.rowlocation = rowlocation;
                cache.collocation = collocation;
                RowColCacheList.Add(cache);
            }
        }

        public virtual Size RenderedSize
        {
            get
            {
                Matrix matrix = CoreMatrix(Size, true, StretchModes.NoStretch, null, null, Scroll, false);
                return DisplaySize(matrix);
            }
        }

        public void RenderToArray(Array destination, bool Colour, int BitsPerSample)
        {
            RenderToArray(destination, Colour, BitsPerSample, Frame);
        }

        public void RenderToArray(Array destination, bool Colour, int BitsPerSample, int frame)
        {
            // The whole displayed area is rendered, so the destination must hold at least
            // area.Height rows of o5 elements each.
            Matrix matrix = Matrix(true);
            Rectangle area = DisplayArea(matrix);
            // Bits are rounded up to whole bytes. For example, 12 bits gives t = 2, so 16-bit mono
            // is used, and colour is ignored for sizes above 8 bits.
            int t = (BitsPerSample + 7) / 8;
            DrawType drawtype;
            if (t == 1)
            {
                if (Colour)
                {
                    drawtype = DrawType.RGB;
                }
                else
                {
                    drawtype = DrawType.MONO8;
                }
            }
            else
            {
                drawtype = DrawType.MONO16;
            }
            int n3 = (Colour && t == 1) ? 3 : 1;
            int n4 = t * n3;
            // o5 is the row stride in elements. For example, colour at 8 bits with width 100 gives
            // 3 * 100 = 300.
            int o5 = n4 * area.Width;
            // Only byte[] or ushort[] are passed on. Any other array type reaches Render as two
            // nulls.
            Render(destination as byte[], destination as ushort[], area, drawtype, matrix, area, o5, n4, BitsPerSample, null, true, DicomImage.RenderUsage.PRINT, frame, false, false, false);
        }

        /// <summary>
        /// This method returns the pixel values for the specified frame.
        /// </summary>
        /// <param name="frame">Specifies the values for which frame are wanted, for a multi-frame image</param>
        /// <param name="modalityTransform">Specifies whether a modality transform is wanted of not. <see cref="UsePSFeature"/></param>
        public float[] PixelValuesByFrame(int frame, bool modalityTransform)
        {
            float[] results;
            Array content = PixelValuesByFrameGeneric(frame, modalityTransform);
            // The length is taken from dimension 0 only. foreach walks every element, so this
            // relies on the content being one-dimensional.
            results = new float[content.GetLength(0)];
            int b = 0;
            foreach (object o in content)
            {
                results[b++] = Convert.ToSingle(o);
            }
            return results;
        }

        /// <summary>
        /// This method returns the pixel values for the specified frame in an array whose type corresponds
        /// to that indicated by the attributes of the data set the image was constructed with. For example, 
        /// if the bits allocated is 16 bits signed, then the array returned will be a short array.
        /// </summary>
        /// <param name="frame">Specifies the values for which frame are wanted, for a multi-frame image</param>
        /// <param name="modalityTransform">Specifies whether a modality transform is wanted of not. <see cref="UsePSFeature"/></param>
        /// <returns>An array of the pixel value of the image including any applicable transforms such as a modality lut</returns>
        public System.Array PixelValuesByFrameGeneric(int frame, bool modalityTransform)
        {
            Array raw = RawPixelValuesByFrame(frame);
            return PixelsToValuesGeneric(raw, frame, modalityTransform);
        }

        /// <summary>
        ///  This method returns the raw pixel values for the specified frame in an array whose type corresponds
        ///  to that indicated by the attributes of the data set the image was constructed with. For example, 
        ///  if the bits allocated is 16 bits signed, then the array returned will be a short array.
        /// </summary>
        /// <param name="Frame">The frame index to be returned</param>
        public System.Array RawPixelValuesByFrame(int Frame)
        {
            return DataSet.Pixels.UncompressedAddressAsDefined(Frame, DataSet, null, true).Data;
        }

        internal System.Array PixelsToValuesGeneric(System.Array input, int frame1, bool scale)
        {
            System.Array output1 = null;
            Array result1 = null;
            ci data = new ci();
            data.scale = scale;
            bool flag = this.PixelRepresentation > 0;
            // For example, with BitsStored 12, mask1 is 0xFFF and mask2 is the sign bit 0x800,
            // used only when PixelRepresentation is signed.
            data.mask1 = this.DataSet.BitsStored >= 32 ? -1 : (1 << this.DataSet.BitsStored) - 1;
            data.mask2 = flag ? (1 << this.DataSet.BitsStored - 1) : 0;
            data.spmod = new CLut();
            DicomDataSet dicomDataSet = this.UsedPresentationState(frame1);
            try
            {
                // The modality LUT source is chosen in a fixed priority: first the presentation
                // state when its modality feature applies, then an explicit LUT, then the image's
                // own data set.
                if (dicomDataSet != null && this.UsePSFeature(PresentationStateFeatures.ModalityTransform))
                {
                    data.useLut = data.spmod.FromLUT(dicomDataSet, Keyword.ModalityLUTSequence, this.ModalityLUT);
                }
                else
                {
                    if (this.ExplicitModalityLUT != null)
                    {
                        data.useLut = data.spmod.FromExplicitLUT(this.ExplicitModalityLUT);
                    }
                    else
                    {
                        data.useLut = data.spmod.FromLUT(this.DataSet, Keyword.ModalityLUTSequence, this.ModalityLUT);
                    }
                }
                DataSet.GetSlopeAndOffset(out data.slope, out data.offset, false, frame1);
                output1 = null;
                // Unsigned raw data is returned as signed output for 16 and 32 bits, while bytes
                // stay as bytes. For any other array type, null is returned.
                if (input as byte[] != null)
                {
                    output1 = Array.ConvertAll<byte, byte>(input as byte[], new Converter<byte, byte>(data.ru));
                }
                else
                {
                    if (input as ushort[] != null)
                    {
                        output1 = Array.ConvertAll<ushort, short>(input as ushort[], new Converter<ushort, short>(data.rv));
                    }
                    else
                    {
                        if (input as uint[] != null)
                        {
                            output1 = Array.ConvertAll<uint, int>(input as uint[], new Converter<uint, int>(data.rw));
                        }
                    }
                }
                result1 = output1;
            }
            finally
            {
                // The presentation state data set is disposed here even when building the LUT or
                // converting the pixels throws.
                if (dicomDataSet != null)
                {
                    dicomDataSet.Dispose();
                }
            }
            return result1;
        }
    }
}
