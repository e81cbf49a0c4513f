/*
 * Reads an attribute's raw byte buffer `data` as typed numbers through BitConverter, decodes it as
 * text, and sets up an element's tag and VR. Each array getter divides the buffer length by the
 * value width and fills an array by calling the matching per-index reader. That reader returns
 * zero when the buffer is null or shorter than one value. The LoadElement overloads initialise the
 * attribute, store group and element, and look up the VR, with special handling for the pixel-data
 * tag.
 */
using System;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Builds 32-bit values from pairs of 16-bit words, with the first word as the high half; a
        /// null buffer yields an empty array.
        /// </summary>
        internal uint[] GetUInt32Array()
        {
            uint[] at;

            if (this.data == null)
            {
                return DicomMediaUtilities.CreateUInt32Array(0L);
            }

            // Integer division drops trailing bytes, so a 10-byte buffer gives 2 values.
            int Sz = this.data.Length / 4;
            at = DicomMediaUtilities.CreateUInt32Array(Sz);

            for (int i = 0; i < Sz; i++)
            {
                at[i] = GetWordPairUInt32(i);
            }

            return at;
        }

        internal uint GetWordPairUInt32(int el)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 4)
            {
                return 0;
            }

            // The word at el*4 is shifted into the high 16 bits and the word at el*4+2 is added as
            // the low half; words 0x0028 and 0x0010 give 0x00280010. The length check only covers
            // the first value, so an index past the buffer reaches BitConverter, which throws.
            return ((uint)BitConverter.ToUInt16(this.data, el * 4) << 16) + BitConverter.ToUInt16(this.data, el * 4 + 2);
        }

        internal ushort GetFirstUInt16()
        {
            return GetUInt16At(0);
        }

        /// <summary>
        /// el counts 2-byte values, so the byte offset is el*2; a buffer under 2 bytes returns 0.
        /// </summary>
        internal ushort GetUInt16At(int el)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 2)
            {
                return 0;
            }

            return BitConverter.ToUInt16(this.data, el * 2);
        }

        /// <summary>
        /// Unlike GetUInt32Array, each 4-byte group is read as one whole 32-bit value rather than
        /// as a word pair.
        /// </summary>
        internal uint[] GetUInt32Values()
        {
            uint[] C0;

            int Sz = this.data.Length / 4;

            C0 = DicomMediaUtilities.CreateUInt32Array(Sz);

            for (int i = 0; i < Sz; i++)
            {
                C0[i] = GetUInt32At(i);
            }

            return C0;
        }

        internal uint GetUInt32At(int el)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 4)
            {
                return 0;
            }

            return BitConverter.ToUInt32(this.data, el * 4);
        }

        internal uint GetFirstUInt32()
        {
            return GetUInt32At(0);
        }

        internal short[] GetInt16Values()
        {
            short[] C0;

            // Two bytes per value, so a 7-byte buffer yields 3 values.
            int Sz = this.data.Length / 2;

            C0 = DicomMediaUtilities.CreateInt16Array(Sz);

            for (int i = 0; i < Sz; i++)
            {
                C0[i] = GetInt16At(i);
            }

            return C0;
        }

        internal short GetInt16At(int el)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 2)
            {
                return 0;
            }

            return BitConverter.ToInt16(this.data, el * 2);
        }

        internal short GetFirstInt16()
        {
            return GetInt16At(0);
        }

        internal int[] GetInt32Values()
        {
            int[] C0;

            int Sz = this.data.Length / 4;

            C0 = DicomMediaUtilities.CreateInt32Array(Sz);

            for (int i = 0; i < Sz; i++)
            {
                C0[i] = GetInt32At(i);
            }

            return C0;
        }

        internal int GetInt32At(int el)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 4)
            {
                return 0;
            }

            return BitConverter.ToInt32(this.data, el * 4);
        }

        internal int GetFirstInt32()
        {
            return GetInt32At(0);
        }

        internal float[] GetSingleValues()
        {
            float[] C0;

            int Sz = this.data.Length / 4;

            C0 = DicomMediaUtilities.CreateSingleArray(Sz);

            for (int i = 0; i < Sz; i++)
            {
                C0[i] = GetSingleAt(i);
            }

            return C0;
        }

        internal float GetSingleAt(int el)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 4)
            {
                return 0;
            }

            return BitConverter.ToSingle(this.data, el * 4);
        }

        internal float GetFirstSingle()
        {
            return GetSingleAt(0);
        }

        internal double[] GetDoubleValues()
        {
            double[] C0;

            // Eight bytes per double; remaining bytes beyond a multiple of 8 are ignored.
            int Sz = this.data.Length / 8;

            C0 = new double[Sz];

            for (int i = 0; i < Sz; i++)
            {
                C0[i] = GetDoubleAt(i);
            }

            return C0;
        }

        internal double GetDoubleAt(int el)
        {
            if (this.data == null)
            {
                return 0.0;
            }

            if (this.data.Length < 8)
            {
                return 0.0;
            }

            return BitConverter.ToDouble(this.data, el * 8);
        }

        internal double GetFirstDouble()
        {
            return GetDoubleAt(0);
        }

        /// <summary>
        /// Expects Value to hold a string array; each entry goes through int.Parse, which throws on
        /// text that is not an integer.
        /// </summary>
        internal int[] ParseInt32Values()
        {
            int[] C0;

            string[] st;

            st = this.Value as string[];

            C0 = new int[st.Length];

            for (int i = 0; i < st.Length; i++)
            {
                C0[i] = int.Parse(st[i]);
            }

            return C0;
        }

        /// <summary>
        /// Return Value as String.
        /// </summary>
        internal string GetStringValue(DicomDataSet ds)
        {
            if (this.data == null)
            {
                return "";
            }

            // The VR comes from the dictionary lookup for this tag in the context of ds; if that
            // lookup gives UN while the attribute's own VR2 differs, VR2 is used instead.
            CVRType vr = CDataDict.FindVR(_Group, _Element, ds);

            // 0x554E is "UN"
            if (vr != (ushort)VR2 && vr == (ushort)0x554E) vr = VR2;

            bool numstr = VR2.IsNumericString;

            // The cache is used when no dataset is given or ds is the parent, and for
            // numeric-string VRs whatever ds is; once filled it is returned unchanged on later
            // calls.
            bool sameDataSet = ds == null || ReferenceEquals(ds, ParentDataSet);

            if (sameDataSet || numstr)
            {
                if (cachedText == null)
                {
                    string Out = CharacterSetCodec.DecodeBytes(ds, vr, this.data);
                    // Padding characters in PaddingChars2 are trimmed from the end before caching,
                    // so callers never see trailing pad bytes.
                    cachedText = Out.TrimEnd(PaddingChars2);
                }

                return this.cachedText;
            }

            // For any other dataset the bytes are decoded again with that dataset passed in, and
            // the cache is left as it is.
            return CharacterSetCodec.DecodeBytes(ds, vr, this.data).TrimEnd(PaddingChars2);
        }

        /// <summary>
        /// Internal
        /// </summary>
        private void LoadElement(ushort gr, ushort el, DicomDataSet ds, FrameReader pix)
        {
            // Initialize runs first so the tag and VR set below are not overwritten by it.
            this.Initialize(ds);
            _Group = gr;
            _Element = el;
            VR2 = CDataDict.FindVR(gr, el, ds);

            // Tag (7FE0,0010) is Pixel Data; the frame reader is attached and the value is marked
            // non-empty even though data itself is not filled here.
            if (gr == 0x7fe0 && el == 0x0010)
            {
                pixels = pix;
                IsEmptyValue = false;
            }
        }

        /// <summary>
        /// Internal
        /// </summary>
        private void LoadElement(WelroVo.Enums.Keyword gr, DicomDataSet ds, FrameReader pix)
        {
            // The keyword is split into its group and element numbers and handed to the tag-based
            // overload.
            this.LoadElement(DicomMediaUtilities.GetGroup(gr), DicomMediaUtilities.GetElement(gr), ds, pix);
        }

        /// <summary>
        /// Internal
        /// </summary>
        private void LoadElement(ushort gr, ushort el, DicomDataSet ds)
        {
            this.Initialize(ds);
            _Group = gr;
            _Element = el;
            VR2 = CDataDict.FindVR(gr, el, ds);

            if (gr == 0x7fe0 && el == 0x0010)
            {
                // Without a frame reader, a pixel-data attribute has no reader attached but is
                // still marked non-empty.
                pixels = null;
                IsEmptyValue = false;
            }
        }

        /// <summary>
        /// Internal
        /// </summary>
        private void LoadElement(WelroVo.Enums.Keyword gr, DicomDataSet ds)
        {
            this.LoadElement(DicomMediaUtilities.GetGroup(gr), DicomMediaUtilities.GetElement(gr), ds);
        }

        /// <summary>
        /// Internal
        /// </summary>
        internal void SetUInt32Value(uint V)
        {
            // BitConverter.GetBytes gives the 4 bytes in the machine's byte order, matching how
            // GetUInt32At reads them back.
            this.SetValueBytes(BitConverter.GetBytes(V), false);
        }
    }
}
