/*
 * Reads or writes a progression-order-change marker segment, with both directions sharing one
 * Exchange routine so they walk the same fields in the same order. Write emits the marker code
 * first, while Read starts at the length field. The segment length sets how many entries follow,
 * and the SIZ component count sets whether component indices take one byte or two.
 */
#region Using


#endregion

namespace WelroVo.InternalCodecs.JPEG2000
{
    internal class POC_Data
    {
        public ushort[] CEpoc;
        public ushort[] CSpoc;

        /// <summary>
        /// Set on every Exchange call, so the last J2K passed in is the one used.
        /// </summary>
        private J2K j2k;
        public ushort Lpoc;
        public ushort[] LYEpoc;
        public byte[] Ppoc;
        public byte[] REpoc;
        public byte[] RSpoc;

        public void Read(J2K j)
        {
            Exchange(j, J2K.Direction.READ);
        }

        public void Write(J2K j)
        {
            j.WriteMarker(MarkerType.POC);
            Exchange(j, J2K.Direction.WRITE);
        }

        public void Exchange(J2K j, J2K.Direction d)
        {
            int count;
            int i;
            int sizePOCelem;
            j2k = j;
            int x;

            j2k.ExchangeShort(ref Lpoc, d);

            // The length field counts its own two bytes, so these are subtracted before dividing
            // by the entry size.
            x = Lpoc - 2;
            // Each entry is three 1-byte fields, one 2-byte field and two component indices. That
            // makes 7 bytes, or 9 when the indices widen to two bytes. For example, Lpoc 16 with
            // fewer than 257 components gives (16-2)/7 = 2 entries.
            if (j.siz.Csiz < 257)
            {
                sizePOCelem = 7;
            }
            else
            {
                sizePOCelem = 9;
            }
            count = x / sizePOCelem;

            // Arrays are only allocated when reading, so before a write the caller must fill all
            // six arrays with at least count entries.
            if (d == J2K.Direction.READ)
            {
                RSpoc = Utils.NewByte(count);
                CSpoc = Utils.NewUshort(count);
                LYEpoc = Utils.NewUshort(count);
                REpoc = Utils.NewByte(count);
                CEpoc = Utils.NewUshort(count);
                Ppoc = Utils.NewByte(count);
            }

            for (i = 0; i < count; i++)
            {
                j2k.ExchangeByte(ref RSpoc[i], d);

                if (j.siz.Csiz < 257)
                {
                    j2k.ExchangeShortAsByte(ref CSpoc[i], d);
                }
                else
                {
                    j2k.ExchangeShort(ref CSpoc[i], d);
                }

                j2k.ExchangeShort(ref LYEpoc[i], d);
                j2k.ExchangeByte(ref REpoc[i], d);

                if (j.siz.Csiz < 257)
                {
                    j2k.ExchangeShortAsByte(ref CEpoc[i], d);
                }
                else
                {
                    j2k.ExchangeShort(ref CEpoc[i], d);
                }

                j2k.ExchangeByte(ref Ppoc[i], d);
            }
        }
    }
}
