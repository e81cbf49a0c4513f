using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.UIDs;
using System;
using System.Collections.Generic;
using System.IO;

namespace WelroVo.InternalCodecs.JPEG2000
{
    internal partial class J2K
    {
        #region Methods

        /// <summary>
        /// The number of decomposition levels for component i, as set in the tile's active COD/COC.
        /// </summary>
        public static int NL(Tile tile, int i)
        {
            return tile.ActiveCOX[i].Levels;
        }


        public long Position { get{return stream.Position;} set{stream.Position=value;}}
        internal void Backspace()
        {
            // Moving back a byte needs a seekable stream. PeekByte depends on this.
            stream.Position--;
        }

        public List<CodeBlock> CodeBlocks = new List<CodeBlock>();
        public List<TerminationPoint> TerminationPoints = new List<TerminationPoint>();

        public J2K(Stream inp, StreamType st, DicomDataSet parent)
        {
            SetStream(inp);
            type = st;
            Parent = parent;
        }

        public J2K(CompressionArguments args)
        {
            Parent = args.DataSet;
            P = Parent.BitsStored;
            // Options must be set before SetupFromDataSet, because the COD and QCD setup reads the
            // field rather than the parameter.
            Options = MakeOptions(args, args.OutputTransferSyntax, args.Quality);
            SetupFromDataSet(args.DataSet, Options);
            // A lossless output syntax always turns Lossy off, whatever options were passed in.
            if (args.OutputTransferSyntax == TransferSyntaxes.JPEG2000Lossless) Options.Lossy = false;
            CurrentTile = new Tile(this, 0, siz);
            CurrentTile.sot = new SOT_Data(this);
            // 8 bits left means the write buffer byte is empty.
            BitsLeft = 8;
            stream = args.DestinationStream;
            ComponentSetup();
            // ComponentSetup allocates a new Tiles array, so this assignment must come after it or
            // it would be overwritten.
            Tiles[0] = CurrentTile;
        }

        internal static Jpeg2000CompressionOptions MakeOptions(DicomCodecBaseArguments args, string OutputTransferSyntax, object quality)
        {
            // A copy is returned so that later changes, such as forcing lossless, never alter the
            // caller's object.
            if (quality is Jpeg2000CompressionOptions)
                return (quality as Jpeg2000CompressionOptions).Clone() as Jpeg2000CompressionOptions;

            var options = new Jpeg2000CompressionOptions();
            options.Transform = Enums.WaveletTransform.Reversible;
            options.Lossy = OutputTransferSyntax == TransferSyntaxes.JPEG2000Lossy;
            double d;
            // Quality is parsed from its text in the current culture. The rate is its inverse: 10
            // gives 0.1, and 0 gives positive infinity.
            if (quality != null && double.TryParse(quality.ToString(), out d))
                options.Rate = 1 / d;
            else options.Rate = 0.1;
            return options;
        }

        internal void SetupFromDataSet(DicomDataSet dataset, Jpeg2000CompressionOptions options)
        {
            siz = new SIZ_Data();
            siz.FromDataSet(dataset, this, options);

            com = new COM_Data("Compressed by WelroVo " + DicomGlobal.FileVersion);

            cod = new COX_Data(MarkerType.COD);
            cod.FromDataSet(dataset, Options);
            qcd = new QCX_Data(MarkerType.QCD);
            qcd.FromDataSet(this, dataset, Options);
        }
        /// <summary>
        /// One routine serves both directions. Any Direction other than READ writes.
        /// </summary>
        public void ExchangeByte(ref byte val, Direction d)
        {
            switch (d)
            {
                case Direction.READ:
                    val = ReadByte();
                    return;
            }
            WriteByte(val);
        }

        public byte ReadByte()
        {
            // At end of stream Stream.ReadByte returns -1, which this cast turns into 0xFF.
            return (byte)stream.ReadByte();
        }

        public void WriteByte(byte val)
        {
            stream.WriteByte(val);
        }

        public byte[] ReadBytes(int n)
        {
            var Buffer = Utils.NewByte(n);
            // Partly read bits and any pending stuffed bit are dropped, so the bytes start on a
            // byte boundary.
            JumpToNextByte(true);
            // Stream.Read may return fewer than n bytes; any bytes not read are left in the buffer
            // as allocated.
            stream.Read(Buffer, 0, n);
            return Buffer;
        }

        public void ReadBytesIntoBuffer(byte[] bs, int n)
        {
            JumpToNextByte(true);
            stream.Read(bs, 0, n);
        }

        public void WriteBytes(byte[] val, int n)
        {
            stream.Write(val, 0, n);
        }

        public void ExchangeBytes(ref byte[] val, int len, Direction d)
        {
            switch (d)
            {
                case Direction.READ:
                    val = ReadBytes(len);
                    return;
            }
            WriteBytes(val, len);
        }

        public void ExchangeShort(ref ushort val, Direction d)
        {
            switch (d)
            {
                case Direction.READ:
                    val = ReadShort();
                    return;
            }
            WriteShort(val);
        }

        public void ExchangeShortAsByte(ref ushort val, Direction d)
        {
            switch (d)
            {
                case Direction.READ:
                    // Only one byte goes on the wire, so writing keeps the low 8 bits: 300 becomes
                    // 44.
                    val = ReadByte();
                    return;
            }
            WriteByte((byte)val);
        }

        public ushort ReadShort()
        {
            // Big-endian: 0x12 then 0x34 gives 0x1234.
            return (ushort)(stream.ReadByte() * 0x100 + stream.ReadByte());
        }

        public void WriteShort(ushort val)
        {
            WriteShort(stream, val);
        }

        public void WriteShort(Stream s, ushort val)
        {
            s.WriteByte((byte)(val >> 8));
            s.WriteByte((byte)(val & 0xFF));
        }

        public uint ReadInt()
        {
            // Big-endian. The int product wraps when the first byte is 0x80 or more, and in an
            // unchecked context the cast to uint restores the value.
            return (uint)(stream.ReadByte() * 0x1000000 + stream.ReadByte() * 0x10000 + stream.ReadByte() * 0x100 + stream.ReadByte());
        }

        public void ExchangeInt(ref uint val, Direction d)
        {
            switch (d)
            {
                case Direction.READ:
                    val = ReadInt();
                    return;
            }
            WriteInt(val);
        }

        public void WriteInt(uint val)
        {
            WriteInt(stream, val);
        }

        public void WriteInt(Stream s, uint val)
        {
            s.WriteByte((byte)(val >> 24));
            s.WriteByte((byte)(val >> 0x10));
            s.WriteByte((byte)(val >> 8));
            s.WriteByte((byte)(val & 0xFF));
        }

        public void Write4CC(Stream s, string c)
        {
            // Exactly 4 bytes are written. Longer codes are cut short, and shorter ones make Write
            // throw.
            s.Write(System.Text.Encoding.ASCII.GetBytes(c), 0, 4);
        }

        internal byte PeekByte()
        {
            var b = ReadByte();
            Backspace();
            return b;
        }

        private void ProcessInternalMarker(MarkerType marker)
        {
            ushort L;
            // The SOP segment is skipped as its length field followed by its sequence number.
            if (marker == MarkerType.SOP)
            {
                ReadShort();
                ReadShort();
                return;
            }
            // Markers 0x30 to 0x3F carry no length field, so nothing follows them to skip.
            if ((int)marker >= 0x30 && (int)marker <= 0x3F)
                return;
            L = ReadShort();
            // The length counts its own 2 bytes, so 2 means an empty body.
            if (L < 2)
                throw new InvalidDataException("Invalid JPEG 2000 marker segment length");
            ReadBytes(L - 2);
        }

        public void Flush()
        {
            // At 0 bits left the byte has already been written by PutBit.
            if (BitsLeft != 8 && BitsLeft != 0)
                WriteByte(CurrentByte);
            BitsLeft = 8;
            CurrentByte = 0;
        }

        public void PutBit(bool bit)
        {
            PutBit((byte)(bit ? 1 : 0));
        }

        public void PutBit(byte v)
        {
            BitsLeft--;
            CurrentByte = (byte)(CurrentByte | ((v & 1) << BitsLeft));
            if (BitsLeft == 0)
            {
                WriteByte(CurrentByte);
                // After a written 0xFF the next byte holds only 7 data bits, so its top bit is 0
                // and the pair cannot read as a marker.
                if (CurrentByte != 255)
                    BitsLeft = 8;
                else BitsLeft = 7;
                CurrentByte = 0;
            }
        }

        public bool EOF { get { return Position >= stream.Length; } }

        public byte GetBit()
        {
            byte v = 0;
            if (BitsLeft == 0)
            {
                CurrentByte = ReadByte();
                BitsLeft = 8;
                // The previous byte was 0xFF, so the first bit of this byte is a stuffed 0 and is
                // skipped.
                if (BitStuffed)
                {
                    GetBit();
                    BitStuffed = false;
                }
                if (CurrentByte == 0xFF)
                {
                    v = PeekByte();
                    // 0xFF followed by a byte with its top bit set is a marker, not data. The
                    // marker is consumed and reading continues after it.
                    if ((v & 0x80) != 0)
                    {
                        ReadByte();
                        ProcessInternalMarker((MarkerType)v);
                        BitsLeft = 0;
                        if (!EOF)
                            return GetBit();
                    }
                    else
                        BitStuffed = true;
                }
            }
            BitsLeft--;
            return (byte)((CurrentByte & (1 << BitsLeft)) != 0 ? 1 : 0);
        }

        public int GetNumber(int bits)
        {
            long i = 0;
            for (int b = 0; b < bits; b++)
            {
                // Bits are taken most significant first: 1, 0, 1 read with bits = 3 gives 5.
                i = (i << 1) + GetBit();
            }

            return (int)i;
        }

        public void PutNumber(int val, int bits)
        {
            // The mask is 1 << (bits - 1): 3 bits gives 4. Bits of val above that width are never
            // written.
            uint v = (uint)(1 << bits - 1);
            for (int b = 0; b < bits; b++)
            {
                PutBit((val & v) > 0);
                val <<= 1;
            }
        }

        public void JumpToNextByte(bool Reading)
        {
            if (Reading)
            {
                if (BitStuffed)
                    GetBit();
                BitsLeft = 0;
                BitStuffed = false;
            }
            else Flush();
        }

        public int CountBits(byte terminator)
        {
            int c = 0;
            // This is a unary count of bits read before the terminator, which is also consumed.
            // With terminator 0, the bits 1, 1, 0 give 2.
            while (GetBit() != terminator)
            {
                if (BitsLeft <= 0 && EOF)
                    throw new EndOfStreamException();
                c++;
            }
            return c;
        }

        public void PutCount(int value, byte terminator)
        {
            int c = 0;
            while (c < value)
            {
                // The writing side of CountBits: value copies of the opposite bit, then the
                // terminator.
                PutBit((byte)(1 - terminator));
                c++;
            }
            PutBit(terminator);
        }

        private void ComponentSetup()
        {
            // Per-component COC and QCC entries stay null until a component-specific marker fills
            // them.
            qcc = new QCX_Data[Csiz];
            coc = new COX_Data[Csiz];

            uint NumTiles = siz.NumXtiles * siz.NumYtiles;
            Tiles = new Tile[NumTiles];
            for (int i = 0; i < NumTiles; i++)
            {
                Tiles[i] = new Tile(this, i, siz);
            }
        }

        #endregion
    }
}
