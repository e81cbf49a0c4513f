/*
 * Binary arithmetic encoder in the JPEG 2000 MQ style. Encode shrinks the interval register A and
 * moves the code register C by the context's estimate Qe, then advances the context's state.
 * RenormE then doubles both registers until A regains bit 15. Each time the counter CT reaches
 * zero, ByteOut moves C's top bits into the buffered byte B, carries into it, and writes the
 * previous byte. InitEnc starts a segment and Flush ends it.
 */
using System.IO;

namespace WelroVo.InternalCodecs.JPEG2000
{
    internal class MQEncoder
    {
        uint A;
        uint C;
        byte B;
        ushort CT;

        /// <summary>
        /// Set by InitEnc so that the first ByteOut only fills B and does not write the
        /// not-yet-filled buffer to stream.
        /// </summary>
        bool firstbyte;
        public Stream stream;

        public MQEncoder(Stream s)
        {
            this.stream = s;
            InitEnc();
        }

        public void InitEnc()
        {
            A = 0x8000;
            C = 0x0000;
            CT = (byte)(B == 0xff ? 13 : 12);
            firstbyte = true;
        }

        public void Encode(MQContext Cx, bool value)
        {
            uint Qe = Cx.Qe;
            bool MPS = Cx.MPS;

            A -= Qe;
            if (value == MPS)
            {
                if ((A & 0x8000) != 0)
                {
                    C += Qe;
                    return;
                }

                // When the MPS part of the interval has become smaller than Qe, the two
                // subintervals are swapped so that the more probable symbol keeps the larger one.
                // The same exchange in reverse is done on the LPS path below.
                if (A < Qe)
                    A = Qe;
                else
                    C += Qe;

                Cx.GotoNMPS();
            }
            else
            {
                if (A < Qe)
                    C += Qe;
                else
                    A = Qe;
                if (Cx.Switch)
                    Cx.MPS = !Cx.MPS;
                Cx.GotoNLPS();
            }
            RenormE();
        }

        public void Encode_Original(MQContext Cx, bool value)
        {
            if (!(value ^ Cx.MPS))
            {
                // MPS path
                A -= Cx.Qe;
                if ((A & 0x8000) != 0)
                {
                    C += Cx.Qe;
                    return;
                }
                if (A < Cx.Qe)
                    A = Cx.Qe;
                else
                    C += Cx.Qe;
                Cx.GotoNMPS();
                RenormE();
                return;
            }

            // LPS path
            A -= Cx.Qe;
            if (A < Cx.Qe)
                C += Cx.Qe;
            else
                A = Cx.Qe;
            if (Cx.Switch)
                Cx.MPS = !Cx.MPS;
            Cx.GotoNLPS();
            RenormE();
        }

        void RenormE()
        {
            do
            {
                A <<= 1;
                C <<= 1;
                CT--;
                if (CT == 0)
                    ByteOut();
            }
            while ((A & 0x8000) == 0);
        }

        void ByteOut()
        {
            bool one = B == 0xff;
            // Bit 27 of C is a carry out of the code register, and it is added into the byte still
            // held in B. If that makes B 0xFF, the carry bit is cleared from C.
            if (!one && C >= 0x8000000)
            {
                B++;
                if (B == 0xff)
                {
                    one = true;
                    C &= 0x7ffffff;
                }
            }

            if (firstbyte)
                firstbyte = false;
            else
                stream.WriteByte(B);

            // After an 0xFF byte, only 7 bits are taken and CT is 7. This leaves a stuffed zero
            // bit, so a later carry cannot turn the pair into a marker code.
            if (one)
            {
                B = (byte)(C >> 20);
                C &= 0xfffff;
                CT = 7;
            }
            else
            {
                B = (byte)(C >> 19);
                C &= 0x7ffff;
                CT = 8;
            }
        }

        public void Flush()
        {
            uint T = C + A;
            C |= 0xffff;

            if (C >= T) C -= 0x8000;
            C <<= CT;
            ByteOut();

            C <<= CT;
            ByteOut();

            if (B != 0xff)
                stream.WriteByte(B);
        }

        public void EncodeNumber(MQContext cx, uint value, int bits)
        {
            // Bits are sent most significant first. For example, value 5 with bits 3 sends true,
            // false, true. With bits 0, nothing is sent.
            uint mask = (uint)1 << bits;
            int x = 0;
            while (true)
            {
                if (x >= bits) break;
                mask >>= 1;

                Encode(cx, (value & mask) != 0);
                x++;
            }
        }

    }
}
