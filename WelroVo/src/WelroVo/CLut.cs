/*
 * Builds and manipulates an integer lookup table that maps input pixel values to output values,
 * paired with a linear mapping (output = input × Slope + Offset) held between clip limits. Tables
 * are filled from raw arrays, colour palettes, DICOM LUT sequence items, explicit lookup tables,
 * or bit-extraction rules (CreateBasic). Mapping changes are stacked onto Slope and Offset lazily
 * by LinearTransform, ScaleTo and ReversePolarity. Realise then bakes that mapping into the table.
 * Convolve chains this table through another one. Every MakeSimplePalette call runs Init first,
 * which resets the mapping and clips and drops the cached ushort and byte copies, so callers
 * restore clips afterwards.
 */
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    class CLut
    {
        /// <summary>
        /// Lazily built byte copy of Int_Data; Init clears it whenever the table is replaced.
        /// </summary>
        private byte[] byte_data;
        /// <summary>
        /// Table positions read by GetRange; they are set by the loaders but are not reset by Init.
        /// </summary>
        private int lowinput;
        private int highinput;

        public CLut()
        {
            Init();
        }

        /// <summary>
        /// Lazily built ushort copy of Int_Data, cleared by Init.
        /// </summary>
        ushort[] ushort_data;
        /// <summary>
        /// Output values indexed by (input − Mininput); null means the table is the linear mapping
        /// alone.
        /// </summary>
        int[] int_data;
        int maxindex;
        int minindex;
        int mininput;
        int maxinput;
        double offset;
        double slope;
        double lowclip;
        double highclip;

        internal int[] Int_Data
        {
            get
            {
                return int_data;
            }
            private set { int_data = value; }
        }

        /// <summary>
        /// Returns the cached copy if present, otherwise converts Int_Data once and keeps it; with
        /// no table it returns a fresh empty array and caches nothing.
        /// </summary>
        public ushort[] Ushort_data
        {
            get
            {
                if (ushort_data != null)
                {
                    return ushort_data;
                }
                if (Int_Data == null)
                {
                    return new ushort[0];
                }
                ushort_data = Utils.CopyIntArrayToUShortArray(Int_Data);
                return ushort_data;
            }
        }

        internal byte[] Byte_data
        {
            get
            {
                if (byte_data != null)
                {
                    return byte_data;
                }
                if (Int_Data == null)
                {
                    return new byte[0];
                }
                byte_data = Utils.CopyIntArrayToByteArray(Int_Data);
                return byte_data;
            }
        }

        public int Maxindex
        {
            get
            {
                return maxindex;
            }
            set { maxindex = value; }
        }

        public int Minindex
        {
            get
            {
                return minindex;
            }
            set { minindex = value; }
        }

        public int Mininput
        {
            get
            {
                return mininput;
            }
            set { mininput = value; }
        }

        public int Maxinput
        {
            get
            {
                return maxinput;
            }
            set { maxinput = value; }
        }

        public double Offset
        {
            get
            {
                return offset;
            }
            set { offset = value; }
        }

        public double Slope
        {
            get
            {
                return slope;
            }
            set { slope = value; }
        }

        public double Lowclip
        {
            get
            {
                return lowclip;
            }
            set { lowclip = value; }
        }

        public double Highclip
        {
            get
            {
                return highclip;
            }
            set { highclip = value; }
        }

        /// <summary>
        /// Applies the current linear mapping to the table entries at lowinput and highinput,
        /// giving the output range in float.
        /// </summary>
        internal void GetRange(out float mn, out float mx)
        {
            mn = (float)(Int_Data[lowinput] * Slope + Offset);
            mx = (float)(Int_Data[highinput] * Slope + Offset);
        }

        /// <summary>
        /// Copies the entries p[mnindex..mxindex] into a new table of mxindex − mnindex + 1
        /// entries, for example mnindex 2 and mxindex 5 take p[2] to p[5]; with a null p the table
        /// is left zero-filled at that size.
        /// </summary>
        private void MakeSimplePalette(ushort[] p, int mnindex, int mxindex)
        {
            Init();
            Maxindex = mxindex;
            Minindex = mnindex;
            if (p == null)
            {
                Int_Data = Utils.NewInt(mxindex - mnindex + 1);
                return;
            }
            Int_Data = Utils.NewInt(mxindex - mnindex + 1);
            for (int i = 0; i < mxindex - mnindex + 1; i++)
            {
                Int_Data[i] = p[mnindex + i];
            }
        }

        /// <summary>
        /// Unlike the ushort overload, this keeps the given array itself as the table rather than
        /// copying it.
        /// </summary>
        private void MakeSimplePalette(int[] p, int mnindex, int mxindex)
        {
            Init();
            Maxindex = mxindex;
            Minindex = mnindex;
            if (p == null)
            {

                Int_Data = Utils.NewInt(mxindex - mnindex + 1);
                return;
            }
            Int_Data = p;
        }

        /// <summary>
        /// Takes one channel (0 red, 1 green, 2 blue) of the palette and widens each 8-bit value to
        /// 16 bits by multiplying by 257, so 255 becomes 65535 and 0 stays 0; any other channel
        /// number throws.
        /// </summary>
        private void MakeSimplePalette(IList<Color> p, int colour)
        {
            Init();
            Maxindex = p.Count - 1;
            Minindex = 0;
            Int_Data = Utils.NewInt(Maxindex - Minindex + 1);
            switch (colour)
            {
                case 0:
                    for (int red = 0; red < Maxindex - Minindex + 1; red++)
                    {
                        Int_Data[red] = (ushort)(p[Minindex + red].R * 257);
                    }
                    return;
                case 1:
                    for (int green = 0; green < Maxindex - Minindex + 1; green++)
                    {
                        Int_Data[green] = (ushort)(p[Minindex + green].G * 257);
                    }
                    return;
                case 2:
                    for (int blue = 0; blue < Maxindex - Minindex + 1; blue++)
                    {
                        Int_Data[blue] = (ushort)(p[Minindex + blue].B * 257);
                    }
                    return;
                default:
                    throw new DicomException(474);
            }
        }

        /// <summary>
        /// Drops the table and resets the mapping and clips through Init.
        /// </summary>
        internal void Clear()
        {
            if (Int_Data != null)
            {
                Int_Data = null;
            }
            Init();
        }

        /// <summary>
        /// Resets to the identity mapping with no table. Clips are widened to the full int range,
        /// and both cached copies are dropped. Mininput and Maxinput are left untouched, which lets
        /// loaders set them before calling MakeSimplePalette.
        /// </summary>
        public void Init()
        {
            Offset = 0;
            Slope = 1;
            Lowclip = int.MinValue;
            Highclip = int.MaxValue;
            Minindex = 0;
            Maxindex = 0;
            Int_Data = null;
            ushort_data = null;
            byte_data = null;
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the same table arrays until one of them
        /// is replaced.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone() as CLut;
        }

        /// <summary>
        /// Composes output → Highclip − output through LinearTransform and sets clips to
        /// 0..Highclip, so with Highclip 4095 an output of 0 becomes 4095 and 4095 becomes 0.
        /// </summary>
        public void ReversePolarity()
        {
            LinearTransform(Highclip, -1, 0, Highclip);
        }

        /// <summary>
        /// Only the table and the linear mapping count here; the clip limits are not checked.
        /// </summary>
        public bool IsIdentity()
        {
            if (Int_Data != null)
            {
                return false;
            }
            if (Slope != 1)
            {
                return false;
            }
            return Offset == 0;
        }

        /// <summary>
        /// Divides each table entry by Highclip, so with Highclip 4095 the entry 4095 gives 1.0 and
        /// 0 gives 0.
        /// </summary>
        public float[] ToFloat()
        {
            float[] result = new float[Ushort_data.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (float)(Ushort_data[i] / Highclip);
            }
            return result;
        }

        /// <summary>
        /// Negative minindex is raised to 0, and the table holds array[minindex..maxindex]. Output
        /// clips cover the full unsigned range of valbits bits, for example 0..4095 for 12 bits.
        /// </summary>
        public void FromArray(ushort[] array, int minindex, int maxindex, int valbits)
        {
            int lut_mininput;
            lut_mininput = System.Math.Max(0, minindex);
            MakeSimplePalette(array, lut_mininput, maxindex);
            Mininput = 0;
            Maxinput = maxindex;
            // Must follow MakeSimplePalette, whose Init would otherwise reset these clips.
            Highclip = (1 << valbits) - 1;
            Lowclip = 0;
            lowinput = 0;
            highinput = maxindex - lut_mininput;
        }

        /// <summary>
        /// The palette channel is already widened to 16 bits, so the clips span 0..65535.
        /// </summary>
        public void FromArray(IList<Color> array, int colour)
        {
            int minindex;
            int maxindex;
            minindex = 0;
            maxindex = array.Count - 1;
            MakeSimplePalette(array, colour);
            Mininput = 0;
            Maxinput = maxindex - minindex;
            Highclip = ushort.MaxValue;
            Lowclip = 0;
        }

        /// <summary>
        /// Reads item num of the sequence. Descriptor word 0 is the entry count, word 1 is the
        /// first mapped input, and word 2 is the bit depth. It returns false when the item, either
        /// element, or a three-word descriptor is missing.
        /// </summary>
        public bool FromLUT(DicomDataSet ds, Keyword sequenceKeyword, int num)
        {
            DicomAttribute length;
            DicomAttribute data;
            ushort[] descriptor;
            ushort[] udata;
            short[] sdata;
            bool descriptorSigned;
            bool ss;
            int valcnt;
            int minvalue;
            int maxvalue;
            DicomDataSet lut_item;

            lut_item = ds.SequenceItem(sequenceKeyword, num);
            if (lut_item == null)
            {
                return false;
            }
            length = lut_item.Element(Keyword.LUTDescriptor);
            data = lut_item.Element(Keyword.LUTData);
            if (!length.ExistsWithValue || !data.ExistsWithValue)
            {
                return false;
            }
            descriptor = Utils.ConvertByteArrayToUshortArray(length.ByteArrayData);
            if (descriptor == null || descriptor.Length < 3)
            {
                return false;
            }
            descriptorSigned = length.VR == "SS";
            udata = Utils.ConvertByteArrayToUshortArray(data.ByteArrayData);
            sdata = Utils.ConvertByteArrayToShortArray(data.ByteArrayData);
            ss = data.VR == "SS";
            valcnt = descriptor[0];
            // A count of 0 in the descriptor stands for 65536 entries.
            if (valcnt == 0)
            {
                valcnt = 65536;
            }
            // Trims the count to the 16-bit words actually present, except in the
            // one-byte-per-entry case handled below, which has its own trim.
            if (valcnt > udata.Length && !(data.len == descriptor[0] && descriptor[2] == 8))
            {
                valcnt = udata.Length;
            }
            Mininput = descriptor[1];
            // The first input is read as signed when the descriptor VR is SS or the raw word
            // exceeds 32768; for example, raw 65535 becomes −1.
            if (descriptorSigned | Mininput > 32768)
            {
                Mininput = (short)descriptor[1];
            }
            // For example, first input −1 with 4096 entries maps inputs −1..4094.
            Maxinput = Mininput + valcnt - 1;
            MakeSimplePalette((int[])null, Mininput, Maxinput);
            minvalue = int.MaxValue;
            maxvalue = int.MinValue;

            // The element length equals the entry count and the depth is 8, so entries are single
            // bytes; they are copied raw, and the clips are fixed at 0..255 rather than measured.
            if (data.len == descriptor[0] && descriptor[2] == 8)
            {
                if (valcnt > data.ByteArrayData.Length)
                {
                    valcnt = data.ByteArrayData.Length;
                }
                for (int first = 0; first < valcnt; first++)
                {
                    Int_Data[first] = data.ByteArrayData[first];
                }
                minvalue = 0;
                maxvalue = 255;
            }
            else if (!ss)
            {
                for (int i = 0; i < valcnt; i++)
                {
                    Int_Data[i] = udata[i];
                    if (udata[i] > maxvalue)
                    {
                        maxvalue = udata[i];
                    }
                    if (udata[i] < minvalue)
                    {
                        minvalue = udata[i];
                    }
                }
            }
            else
            {
                // Signed entries keep their bit pattern in the table, so −1 is stored as 65535,
                // while min and max track the signed values, so Lowclip can be negative.
                for (int i = 0; i < valcnt; i++)
                {
                    Int_Data[i] = (ushort)sdata[i];
                    if (sdata[i] > maxvalue)
                    {
                        maxvalue = sdata[i];
                    }
                    if (sdata[i] < minvalue)
                    {
                        minvalue = sdata[i];
                    }
                }
            }

            Highclip = maxvalue;
            Lowclip = minvalue;
            lowinput = 0;
            highinput = valcnt - 1;
            return true;
        }

        /// <summary>
        /// Composes the new mapping over the existing one, so the result is s × (Slope × x +
        /// Offset) + o. The clips are replaced, not combined.
        /// </summary>
        internal void LinearTransform(double o, double s, double low, double high)
        {
            Offset = Offset * s + o;
            Slope *= s;
            Lowclip = low;
            Highclip = high;
        }

        /// <summary>
        /// Maps the current clip range linearly onto mn..mx; for example, clips 0..4095 scaled to
        /// 0..255 give k = 255/4095 and offset 0, so 4095 maps to 255.
        /// </summary>
        public void ScaleTo(int mn, int mx)
        {
            double k = (mx - mn) / (Highclip - Lowclip);
            LinearTransform(mn - Lowclip * k, k, mn, mx);
        }

        /// <summary>
        /// Replaces each entry of this table with the value conv gives for it. Inputs below conv's
        /// range take conv's first entry, and inputs above it take the last. The result is a plain
        /// table with conv's clips.
        /// </summary>
        public void Convolve(CLut conv)
        {
            uint destsize;
            int[] dest;
            int ival;
            int pos;

            if (conv.IsIdentity())
            {
                return;
            }
            // Works on a clone so the caller's conv keeps its lazy form; Realise gives the clone a
            // new table rather than writing into a shared one.
            if (conv.Int_Data == null)
            {
                conv = (CLut)conv.Clone();
                conv.Realise();
            }
            destsize = (uint)(Maxinput - Mininput + 1);
            dest = Utils.NewInt(destsize);
            // Bakes any pending mapping first, so the table-less branch below only runs when this
            // table is an identity.
            if (Slope != 1 || Offset != 0)
            {
                Realise();
            }

            if (Int_Data == null)
            {
                for (uint j = 0; j < destsize; j++)
                {
                    // With an identity mapping this is just the input minus conv.Mininput; for
                    // example, Mininput 0 and conv.Mininput 10 give position −5 for j = 5, which
                    // takes conv's first entry.
                    pos = (int)((j + Mininput) * Slope + Offset) - conv.Mininput;
                    if (pos < 0)
                    {
                        dest[(int)j] = conv.Int_Data[0];
                    }
                    else if (pos < conv.Int_Data.Length)
                    {
                        dest[(int)j] = conv.Int_Data[pos];
                    }
                    else
                    {
                        dest[(int)j] = conv.Int_Data[conv.Int_Data.Length - 1];
                    }
                }
            }
            else
            {
                for (uint i = 0; i < destsize; i++)
                {
                    ival = Int_Data[(int)i];
                    if (ival < conv.Mininput)
                    {
                        dest[(int)i] = conv.Int_Data[0];
                    }
                    else if (ival <= conv.Maxinput)
                    {
                        dest[(int)i] = conv.Int_Data[ival - conv.Mininput];
                    }
                    else
                    {
                        dest[(int)i] = conv.Int_Data[conv.Maxinput - conv.Mininput];
                    }
                }
            }

            MakeSimplePalette(dest, Mininput, Maxinput);
            Slope = 1;
            Offset = 0;
            Highclip = conv.Highclip;
            Lowclip = conv.Lowclip;
        }

        /// <summary>
        /// Replaces the table with the outputs of the current mapping and then resets Slope and
        /// Offset to the identity, keeping the clip limits. Without a table it first finds which
        /// inputs the mapping sends inside the clips.
        /// </summary>
        internal void Realise()
        {
            int mnindex;
            int cnt;
            int[] data;
            double s;
            double o;
            double high;
            double low;
            int ihigh;
            int ilow;
            int first;
            int last;
            double position;
            double tmp;
            double savedHigh;
            double savedLow;

            mnindex = Mininput;
            cnt = Maxinput - Mininput + 1;
            data = Utils.NewInt(Maxinput - Mininput + 1);
            s = Slope;
            o = Offset;
            // Inverts the mapping at each clip; for example, Slope 2, Offset 10 and clips 20..100
            // give inputs 5..45. A negative slope reverses them, hence the swap.
            low = (Lowclip - o) / s;
            high = (Highclip - o) / s;
            if (low > high)
            {
                tmp = high;
                high = low;
                low = tmp;
            }

            // Adding 0.9999 before truncating rounds a positive fractional lower bound up, so the
            // first input kept inside the clips is used. Both bounds are then held within
            // Mininput..Maxinput + 1.
            ilow = (int)(low + 0.9999);
            ihigh = (int)high;
            if (ilow < mnindex)
            {
                ilow = mnindex;
            }
            if (ihigh < mnindex)
            {
                ihigh = mnindex;
            }
            if (ilow > Maxinput + 1)
            {
                ilow = Maxinput + 1;
            }
            if (ihigh > Maxinput + 1)
            {
                ihigh = Maxinput + 1;
            }

            // With a negative slope, low inputs produce the high clip, so the fill values for each
            // end are swapped.
            first = (int)(Slope > 0 ? Lowclip : Highclip);
            last = (int)(Slope > 0 ? Highclip : Lowclip);

            if (Int_Data == null)
            {
                for (int i = mnindex; i < ilow; i++)
                {
                    data[i - Mininput] = (ushort)first;
                }
                for (int i = ihigh; i <= Maxinput; i++)
                {
                    data[i - Mininput] = (ushort)last;
                }
                for (int i = ilow; i < ihigh; i++)
                {
                    data[i - Mininput] = (ushort)(i * s + o);
                }
            }
            else
            {
                // With a table present, each stored entry is mapped and clamped to the clips
                // instead.
                for (int j = Minindex; j <= Maxindex; j++)
                {
                    position = Int_Data[j - Minindex] * s + o;
                    if (position < Lowclip)
                    {
                        position = Lowclip;
                    }
                    if (position > Highclip)
                    {
                        position = Highclip;
                    }
                    data[j - Minindex] = (int)position;
                }
            }

            // MakeSimplePalette calls Init, which would reset the clips, so they are saved and
            // restored around it.
            savedHigh = Highclip;
            savedLow = Lowclip;
            MakeSimplePalette(data, Mininput, Maxinput);
            Slope = 1;
            Offset = 0;
            Highclip = savedHigh;
            Lowclip = savedLow;
        }

        /// <summary>
        /// Builds a table that pulls the stored bits out of each raw input. A table is built only
        /// when the value depth differs from the stored depth or the data is signed; otherwise it
        /// stays table-less. Shifting left by 31 − highbit puts the high bit at bit 31, the mask
        /// keeps the top storedbits bits, and the right shift brings them down.
        /// </summary>
        public void CreateBasic(int mninput, int mxinput, int valbits, bool sign, int storedbits, int highbit)
        {
            int shift;
            int mask;
            int shift2;

            Clear();
            Mininput = mninput;
            Maxinput = mxinput;
            lowinput = 0;
            highinput = Maxinput;
            if (valbits == storedbits && !sign)
            {
                return;
            }

            MakeSimplePalette((int[])null, Mininput, Maxinput);
            shift = 32 - storedbits;
            mask = (1 << storedbits) - 1 << shift;
            shift2 = 32 - highbit - 1;

            if (!sign)
            {
                for (uint i = 0; i <= Maxinput - Mininput; i++)
                {
                    // The unsigned right shift zero-fills; for example, with 12 stored bits and
                    // highbit 11, input 0x1ABC becomes 0xABC because the bit above the high bit is
                    // dropped.
                    Int_Data[(int)i] = (int)((uint)((long)i + Mininput << shift2 & mask) >> shift);
                }
                lowinput = 0;
                highinput = (1 << highbit + 1) - 1;
            }
            else
            {
                for (int i = Mininput; i <= Maxinput; i++)
                {
                    // The int right shift copies the sign bit; for example, with 12 stored bits
                    // and highbit 11, input 0x800 becomes −2048.
                    Int_Data[i - Mininput] = (i << shift2 & mask) >> shift;
                }
                lowinput = 1 << highbit;
                highinput = (1 << highbit) - 1;
            }
        }

        /// <summary>
        /// Follows the same rules as FromLUT for an in-memory table. Data is read as short[] when
        /// it is one, and as ushort[] otherwise. The first mapped input is MinValue, and the clips
        /// are the smallest and largest entries.
        /// </summary>
        internal bool FromExplicitLUT(LookupTable Source)
        {
            int cnt;
            ushort[] us;
            short[] vs;
            bool ss;
            int minvalue;
            int maxvalue;

            us = Source.Data as ushort[];
            vs = Source.Data as short[];
            ss = Source.Data.GetType() == typeof(short[]);
            cnt = Source.Data.GetLength(0);
            Mininput = Source.MinValue;
            Maxinput = Mininput + cnt - 1;
            MakeSimplePalette((ushort[])null, Mininput, Maxinput);
            minvalue = int.MaxValue;
            maxvalue = int.MinValue;

            if (!ss)
            {
                for (int p = 0; p < cnt; p++)
                {
                    Int_Data[p] = us[p];
                    if (us[p] > maxvalue)
                    {
                        maxvalue = us[p];
                    }
                    if (us[p] < minvalue)
                    {
                        minvalue = us[p];
                    }
                }
            }
            else
            {
                for (int p = 0; p < cnt; p++)
                {
                    Int_Data[p] = (ushort)vs[p];
                    if (vs[p] > maxvalue)
                    {
                        maxvalue = vs[p];
                    }
                    if (vs[p] < minvalue)
                    {
                        minvalue = vs[p];
                    }
                }
            }

            Highclip = maxvalue;
            Lowclip = minvalue;
            lowinput = 0;
            highinput = cnt - 1;
            return true;
        }
    }

}
