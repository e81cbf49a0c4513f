using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.CompilerServices;
using WelroVo.Internal;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {

        /// <summary>
        /// Make 16-bit palettes for the photometric interpretation PALETTE_COLOR
        /// </summary>
        internal void Make16BitPalettes(out UInt16[] redpal, out UInt16[] greenpal, out UInt16[] bluepal)
        {
            DicomAttribute att = DataSet.Element(Enums.Keyword.RedPaletteColorLookupTableDescriptor); //get the descriptor
            UInt16 tr = 0;                                                                              //bits below 16 used by the entries, later the left shift
            int n;                                                                                      //number of entries in the output palettes
            int base1;                                                                                  //first value mapped by the palette
            int last;                                                                                   //value after the last one mapped by the palette
            int j;                                                                                      //bits per entry
            int k;                                                                                      //number of entries
            UInt16[] rp16, gp16, bp16;
            // The output palette covers every stored value. That is 256 entries for 9 or fewer
            // bits allocated and 65536 otherwise. With 9 bits allocated, stored values above 255
            // fall outside the palette.
            if (DataSet.BitsAllocated <= 9) n = 256;
            else
                n = 65536;
            if (att.ExistsWithValue)             //if the descriptor exists then get data
            {
                ushort[] att16 = Utils.ConvertByteArrayToUshortArray(att.ByteArrayData);
                j = att16[2];
                k = att16[0];
                // In the descriptor, a count of 0 stands for 65536 entries, because 65536 cannot
                // be held in 16 bits.
                if (k == 0) k = 65536;
                if (DataSet.Element(Enums.Keyword.RedPaletteColorLookupTableData).ExistsWithValue)
                {
                    int valueLength = DataSet.Element(Enums.Keyword.RedPaletteColorLookupTableData).ByteArrayData.Length;
                    // When the data holds two bytes per entry, the entries are treated as 16-bit
                    // whatever bit depth the descriptor gives, so 8-bit values stored in words are
                    // not read byte by byte.
                    if (valueLength >= (2 * k))
                    {
                        j = 16;
                    }
                }
                // Only tr == 8 selects the one-byte copy below. Any other bit depth reads the data
                // as 16-bit words.
                tr = (UInt16)(16 - j);
                base1 = att16[1];
                last = base1 + k;

            }
            else
            {
                // With no descriptor, the palette maps values from 0 up to n. last is then clipped
                // to the entries actually present.
                base1 = 0;

                last = n;
            }
            if (DataSet.Element(Enums.Keyword.RedPaletteColorLookupTableData).ExistsWithValue)
            {
                if (tr == 8)                       //8-bit entries, one byte each
                {
                    byte[] rp = DataSet.Element(Enums.Keyword.RedPaletteColorLookupTableData).ByteArrayData; //look at the red palette data
                    byte[] gp = DataSet.Element(Enums.Keyword.GreenPaletteColorLookupTableData).ByteArrayData;//look at the green palette data
                    byte[] bp = DataSet.Element(Enums.Keyword.BluePaletteColorLookupTableData).ByteArrayData; //look at the blue palette data
                    // The byte path always fills exactly 256 entries, and any entries the source
                    // does not cover stay 0.
                    rp16 = Utils.NewUshort(256);
                    gp16 = Utils.NewUshort(256);
                    bp16 = Utils.NewUshort(256);
                    int i = 0;
                    // The copy stops at the shortest source array, so a short colour table leaves
                    // the rest of the array at zero instead of reading past its end.
                    while (i < 256 && i < rp.Length && i < gp.Length && i < bp.Length)
                    {
                        rp16[i] = rp[i];                   //convert data for palette
                        gp16[i] = gp[i];
                        bp16[i] = bp[i];
                        i++;
                    }
                }
                else
                {
                    rp16 = Utils.ConvertByteArrayToUshortArray(DataSet.Element(Enums.Keyword.RedPaletteColorLookupTableData).ByteArrayData);
                    gp16 = Utils.ConvertByteArrayToUshortArray(DataSet.Element(Enums.Keyword.GreenPaletteColorLookupTableData).ByteArrayData);
                    bp16 = Utils.ConvertByteArrayToUshortArray(DataSet.Element(Enums.Keyword.BluePaletteColorLookupTableData).ByteArrayData);
                }
            }
            else if (DataSet.Element(Enums.Keyword.LargeRedPaletteColorLookupTableData).ExistsWithValue)  //large palette data
            {
                rp16 = Utils.ConvertByteArrayToUshortArray(DataSet.Element(Enums.Keyword.LargeRedPaletteColorLookupTableData).ByteArrayData);
                gp16 = Utils.ConvertByteArrayToUshortArray(DataSet.Element(Enums.Keyword.LargeGreenPaletteColorLookupTableData).ByteArrayData);
                bp16 = Utils.ConvertByteArrayToUshortArray(DataSet.Element(Enums.Keyword.LargeBluePaletteColorLookupTableData).ByteArrayData);
            }
            else
            {
                // A palette needs normal, large or segmented table data. If none of these exists,
                // the palette is rejected.
                if (!DataSet.Element(Enums.Keyword.SegmentedRedPaletteColorLookupTableData).ExistsWithValue) throw new DicomException((IO.CAssociationBase)null, 475);
                rp16 = MakeSegmented(Enums.Keyword.RedPaletteColorLookupTableDescriptor, Enums.Keyword.SegmentedRedPaletteColorLookupTableData);
                gp16 = MakeSegmented(Enums.Keyword.GreenPaletteColorLookupTableDescriptor, Enums.Keyword.SegmentedGreenPaletteColorLookupTableData);
                bp16 = MakeSegmented(Enums.Keyword.BluePaletteColorLookupTableDescriptor, Enums.Keyword.SegmentedBluePaletteColorLookupTableData);
            }
            // Every palette is read up to the shortest of the three tables, so one short colour
            // table limits all three, and an empty table fails here and not later inside the copy
            // loops.
            int available = Math.Min(rp16.Length, Math.Min(gp16.Length, bp16.Length));
            if (available == 0) throw new DicomException((IO.CAssociationBase)null, 475);
            // The clipping order matters. base1 is held to the palette size first, so the loop
            // below the first mapped value cannot write past n. Then last is limited to the
            // entries present, and after that to n.
            if (base1 > n) base1 = n;
            // Take a descriptor with first value 100 and 4096 entries, and tables that hold only
            // 1000 entries. last becomes 1100, and values from 1100 up to n take the final entry.
            if (last > base1 + available) last = base1 + available;   //clip to the entries present
            if (last > n) last = n;                     //clip to the palette size
            redpal = Utils.NewUshort(n);   //create three palettes
            greenpal = Utils.NewUshort(n);
            bluepal = Utils.NewUshort(n);
            // The shift is worked out again from the largest entry of the three tables. The
            // descriptor-based value of tr set above only chooses between the byte path and the
            // word path.
            Utils.MinAndMax(rp16, out _, out int pvalue, false, 0, 65535, false);    //max value in red palette gives the left shift
            Utils.MinAndMax(gp16, out _, out int gvalue, false, 0, 65535, false);
            Utils.MinAndMax(bp16, out _, out int bvalue, false, 0, 65535, false);
            pvalue = Math.Max(pvalue, Math.Max(gvalue, bvalue));
            tr = 16;
            // This stops at the smallest power of two that is greater than pvalue, and tr becomes 16
            // minus that power. A largest entry of 255 gives 1 << 8 > 255, so tr = 8 and 255
            // becomes 65280. A largest entry of 4095 gives tr = 4. A largest entry of 1 gives
            // tr = 15, and a largest entry of 0 leaves tr at 16, so every entry stays 0.
            while (1 << (16 - tr) <= pvalue)            //keep reducing the shift until the max value fits
            {
                tr--;
            }
            int m = 0;
            // Values below the first mapped value repeat the first entry.
            while (m < base1)            //below the first mapped value use the first entry
            {
                redpal[m] = (ushort)(rp16[0] << tr);
                greenpal[m] = (ushort)(gp16[0] << tr);
                bluepal[m] = (ushort)(bp16[0] << tr);
                m++;
            }
            m = base1;
            while (m < last)             //from base we set palettes to the data values
            {
                // Entry m - base1 maps stored value m. For example, with base1 = 100, value 100
                // takes entry 0.
                redpal[m] = (ushort)(rp16[m - base1] << tr);
                greenpal[m] = (ushort)(gp16[m - base1] << tr);
                bluepal[m] = (ushort)(bp16[m - base1] << tr);
                m++;
            }
            m = last;
            while (m < n)                //to end of palette use the last entry
            {
                // The top of the palette repeats the last entry that is actually present. This
                // index is correct only because last was clipped to base1 + available above.
                redpal[m] = (ushort)(rp16[last - base1 - 1] << tr);
                greenpal[m] = (ushort)(gp16[last - base1 - 1] << tr);
                bluepal[m] = (ushort)(bp16[last - base1 - 1] << tr);
                m++;
            }
        }

        /// <param name="minvalue">the minimum value of the series</param>
        /// <param name="maxvalue">the maximum value of the series</param>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        internal int[] InternalHistogram(int minvalue, int maxvalue, int binwidth, PixelRequest pr)
        {
            return DataSet.InternalHistogram(minvalue, maxvalue, binwidth, DataSet, pr);
        }



        /// <summary>Calculate the histogram of an image given bounds and the bin size</summary>
        /// <param name="MinValue"> the lowest valud to include</param>
        /// <param name="MaxValue">The highest value to include</param>
        /// <param name="BinSize">the size of the bins</param>
        /// <returns> an array of integers</returns>
        public int[] Histogram(int MinValue, int MaxValue, int BinSize)
        {
            // The histogram is taken over the full area, synchronously, at the current Zoom.
            PixelRequest pr = new PixelRequest(PixelRequest.FullArea, Zoom, Enums.RequestType.Synchronous, 1, 1);



            return DataSet.InternalHistogramGuts(MinValue, MaxValue, BinSize, DataSet, pr);
        }

        /// <summary> Returns the minimum and maximum values from the image</summary>
        /// <param name="Min">The minimum value</param>
        /// <param name="Max">The maximum value</param>
        /// <param name="Centile">The centile value when scaling, use 0 for min, and max,0.5 for the IDL ztool centile value</param>
        /// <param name="Scale">Return scaled by the LUT and rescaled by slope and intercept. Same as Scale and ScaleLUT</param>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
        {
            DataSet.GetMinAndMax(out Min, out Max, Centile, Scale);



        }
        /// <summary> Returns the minimum and maximum values from the image</summary>
        /// <param name="Min">The minimum value</param>
        /// <param name="Max">The maximum value</param>
        /// <param name="Centile">The centile value when scaling, use 0 for min, and max,0.5 for the IDL ztool centile value</param>
        /// <param name="ScaleLUT">scale the minmax through the lut</param>
        /// <param name="ScaleRescale">rescale the min max with the intercept and slope</param>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
        {
            DataSet.GetMinAndMax(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);

        }

        /// <summary> Return or set the pixel data object</summary>
        public object Pixels
        {
            get => DataSet[Enums.Keyword.PixelData].ValueInContext(DataSet);
            set => DataSet.Add(Enums.Keyword.PixelData, value);
        }


        /// <summary>Get the raw pixeldata array (surpresses unpacking)</summary>
        public Array RawPixels
        {
            get => DataSet.RawPixels;
            set => DataSet.RawPixels = value;
        }

        /// <summary>Decompressed all the frAMES</summary>
        public void DecompressAll()
        {
            // Decompression happens only when pixel data is present, and it is skipped without
            // error otherwise.
            if (DataSet.Pixels != null)
            {
                DataSet.Pixels.DecompressAll(DataSet);
            }
        }

        /// <summary>
        /// Called when the underlying data has been modified in some way that makes it incompatible with its current compressed
        /// transfer syntax. Will change the image's TS to uncompressed explicit LE and unpack the data
        /// </summary>
        public void ChangeToDecompressed()
        {

            DataSet.ChangeToDecompressed();



        }


        /// <summary>Choice of modality lut</summary>
        public short ModalityLUT
        {
            get => m_modalityLUT;
            set => m_modalityLUT = value;
        }
        /// <summary>Choice of VOI lut</summary>
        public short VoiLUT
        {
            get => m_vOILUT;
            set => m_vOILUT = value;
        }

        /// <summary>Returns the index of the voi lut in use</summary>
        public short VoiLUTInUse
        {
            get
            {
                // The loop body always returns, so this acts as a single check. The chosen VOI LUT
                // index is reported only while that sequence item exists, and the value falls back
                // to 0 otherwise.
                while (DataSet.SequenceItem(Enums.Keyword.VOILUTSequence, VoiLUT) != null)
                {
                    return VoiLUT;
                }
                return 0;
            }
        }

        /// <summary>Gets and sets default VOI sequence value</summary>
        public static short DefaultVoiLUT
        {
            // This default is static, so it is shared by every image and not held per instance.
            get => qr;
            set => qr = value;
        }

        /// <summary>Gets and sets default Modality lut selection</summary>
        public static short DefaultModalityLUT
        {
            get => qs;
            set => qs = value;
        }
        /// <summary>Gets and sets default presentation lut selection</summary>
        public static short DefaultPresentationLUT
        {
            get => qt;
            set => qt = value;
        }



        /// <summary>Gets and sets the presentation lut selection</summary>
        public short PresentationLUT
        {
            get => m_presentationLUT;
            set => m_presentationLUT = value;
        }



        /// <summary>Get/set width multiplier</summary>
        public float WidthMultiplier
        {
            get => m_WidthMultiplier;
            set
            {

                if (m_WidthMultiplier != value)
                {
                    m_WidthMultiplier = value;
                }
            }
        }
        /// <summary>Get/set the level shift</summary>
        public float LevelShift
        {
            get => m_LevelShift;
            set
            {
                if (m_LevelShift != value)
                {
                    m_LevelShift = value;
                }

            }
        }

        /// <summary>Return or set the level</summary>
        public float Level
        {
            get
            {
                // Reading Level before it has been set loads the default windows first. After
                // that, m_level1 is returned.
                if (!WindowLevelSet)
                {
                    SetDefaultWindows(true);
                }
                return m_level1;
            }
            set
            {
                // Setting Level marks it as set even when the value does not change, so defaults
                // will not replace it later.
                WindowLevelSet = true;
                if (m_level1 != value)
                {
                    m_level1 = value;
                }
            }
        }

        public bool ShowLabels
        {
            get => m_showLabels;
            set
            {
                if (m_showLabels != value)
                {
                    m_showLabels = value;
                }
            }
        }

        /// <summary>Return or set the width</summary>
        public float Width
        {
            get
            {
                // Reading Width before it has been set loads the default windows first.
                if (!WindowWidthSet)
                {
                    SetDefaultWindows(true);
                }
                return m_width1;
            }
            set
            {
                // Setting Width marks it as set even when the value does not change, so defaults
                // will not replace it later.
                WindowWidthSet = true;
                if (m_width1 != value)
                {
                    m_width1 = value;
                }
            }
        }


        /// <summary>Returns the bitmap width and height</summary>
        public Size Size => DataSet.Size;

    }



}
