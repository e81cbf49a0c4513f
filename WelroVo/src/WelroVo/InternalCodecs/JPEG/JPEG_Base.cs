/*
 * Parses and writes the marker-segment structure of JPEG-family streams, and leaves the coding of
 * each scan's pixels to subclasses through ReadDataStream and WriteDataStream. On the read side,
 * Read scans the input for marker codes and passes each one to a virtual handler that fills the
 * frame, scan, quantization and Huffman fields. A start-of-scan then primes a 32-bit bit register,
 * which the Get*HuffValue helpers and UsedBits consume. On the write side, the Write* and Put*
 * helpers build segments and entropy-coded bits in a pooled 65535-byte buffer, which is flushed to
 * a BinaryWriter when it fills and by WriteEOI. The constructor that is called fixes the
 * direction, and the bit register and its counters serve both directions.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;

namespace WelroVo.InternalCodecs.JPEG
{
    /// <summary>
    /// Holds the state of one coding pass: the parsed header values and either a bit reader or a
    /// byte writer. Disposing it returns the pooled write buffer and releases the streams.
    /// </summary>
    internal abstract class JPEG_Base : IDisposable
    {
        private readonly BinaryWriter _outputWriter;
        /// <summary>
        /// Rented from the shared ArrayPool in the writing constructor, filled by
        /// AppendToWriteBuffer up to _writeBuffPos, and returned in Dispose.
        /// </summary>
        private readonly byte[] _writeBuffer;
        private readonly WriteBehaviours WriteBehaviour;
        /// <summary>
        /// Four slots indexed by the table number Th from a DHT segment; a later table with the
        /// same number replaces the earlier one.
        /// </summary>
        protected HuffmanTable[] ACHuffmanTables = new HuffmanTable[4];
        protected bool AdobeMarker;
        protected byte[] C;
        /// <summary>
        /// Read-side fill counter: the number of valid bits at the top of buffer is 24 minus this
        /// value, so 24 with an empty buffer means nothing is loaded yet.
        /// </summary>
        protected int bufferbitsin = 24;
        /// <summary>
        /// Bit register used by both directions: decoding reads codes from its top 16 to 24 bits,
        /// and encoding packs bits from the top down and emits whole bytes.
        /// </summary>
        protected uint buffer;
        /// <summary>
        /// Write-side count of bits packed into buffer but not yet emitted; after each Put call it
        /// is below 8.
        /// </summary>
        protected int bufferbitsout;
        public StringCollection comments = new StringCollection();
        /// <summary>
        /// Set by ReadAPP14 when the byte at offset 11 of a matching APP14 payload is zero.
        /// </summary>
        protected bool RgbIn;
        protected HuffmanTable[] DCHuffmanTables = new HuffmanTable[4];
        /// <summary>
        /// Horizontal sampling factors per component, taken from the high nibble of each frame
        /// component byte; HMax holds their maximum.
        /// </summary>
        protected byte[] H;
        internal JpegMarker FrameType;
        /// <summary>
        /// Component selectors of the current scan; Td and Ta hold the DC and AC table numbers in
        /// the same order.
        /// </summary>
        protected byte[] Cs;

        /// <summary>
        /// Ends the Read loop; set by EOI, or when a decoded scan covers every frame component.
        /// </summary>
        protected bool finished;
        protected byte HMax;
        protected byte[] InputByteArray;
        protected Stream inputReader;
        protected ushort[] InputShortArray;
        protected bool JfifMarker;
        protected int MCUCount;
        internal byte Ns;
        internal byte Ss;
        internal byte Se;
        internal byte Ah;
        internal byte Al;
        protected byte[] OutputByteArray;
        protected ushort[] OutputShortArray;

        protected byte P;
        internal string PI;
        protected QuantizationTable[] QuantizationTables = new QuantizationTable[4];
        internal byte Nf;
        protected bool reset;

        /// <summary>
        /// Restart interval from the DRI segment; zero until one is read.
        /// </summary>
        protected ushort Ri;
        internal ushort Y;
        internal ushort X;
        protected byte[] Tq;
        protected byte[] V;
        protected byte VMax;
        protected byte[] Td;
        protected byte[] Ta;

        /// <summary>
        /// Count of bytes pending in _writeBuffer since the last flush, not the total written.
        /// </summary>
        private int _writeBuffPos;

        /// <summary>
        /// Sets up decoding. Output goes to OutputByteArray when the array is byte[], otherwise to
        /// OutputShortArray, which stays null for any other element type. No write buffer is
        /// rented.
        /// </summary>
        protected JPEG_Base(Stream inputStream, Array outputArray, ReadBehaviours ReadBehaviour)
        {
            inputReader = inputStream;
            if (outputArray is byte[] outputByteArray) OutputByteArray = outputByteArray;
            else OutputShortArray = outputArray as ushort[];
        }

        /// <summary>
        /// Sets up encoding: rents the write buffer, wraps the output stream, and picks the byte or
        /// ushort input array the same way the reading constructor picks its output.
        /// </summary>
        protected JPEG_Base(Array inputArray, Stream outputStream, WriteBehaviours WriteBehaviour)
        {
            _writeBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(65535);
            _writeBuffPos = 0;
            _outputWriter = new BinaryWriter(outputStream);
            if (inputArray is byte[] inputByteArray) InputByteArray = inputByteArray;
            else InputShortArray = inputArray as ushort[];
            this.WriteBehaviour = WriteBehaviour;
        }

        /// <summary>
        /// Decodes the entropy-coded data of one scan after ReadSOS has primed the bit buffer; Read
        /// calls it for each scan unless only the header is wanted.
        /// </summary>
        protected abstract void ReadDataStream();
        protected abstract void WriteDataStream(byte c);

        /// <summary>
        /// The default handlers for these markers throw NotImplementedException, so a stream that
        /// contains such a marker stops Read unless a subclass overrides the handler.
        /// </summary>
        protected virtual void ReadJPG()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadDAC()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// RST0 is passed over silently, unlike RST1 to RST7.
        /// </summary>
        protected virtual void ReadRST0()
        {
        }

        protected virtual void ReadRST1()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadRST2()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadRST3()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadRST4()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadRST5()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadRST6()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadRST7()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadDNL()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadDHP()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadEXP()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadAPP15()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadJPG0()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadJPG13()
        {
            throw new NotImplementedException();
        }

        protected virtual void ReadTEM()
        {
        }

        /// <summary>
        /// Handles every APPn segment except APP14. It reads the declared payload (the length minus
        /// the two length bytes), possibly shortened by CheckMarkerSegment, and sets JfifMarker
        /// only when the payload has at least six bytes and starts with the four-byte signature
        /// tested below.
        /// </summary>
        protected virtual void ReadAPP0(JpegMarker marker)
        {
            var BytesToRead = (ushort) (ReadUShort() - 2);
            BytesToRead = CheckMarkerSegment(inputReader, BytesToRead);
            var app0 = new byte[BytesToRead];
            // The stream advances only by the possibly shortened length, so when tolerance is on,
            // a marker found inside the segment is read next.
            inputReader.Read(app0, 0, BytesToRead);

            if (app0.Length < 6)
                return;

            if (app0[0] == 0x4A && app0[1] == 0x46 && app0[2] == 0x49 && app0[3] == 0x46)
                JfifMarker = true;
        }

        /// <summary>
        /// When the registry word TolerateFaultyJpegMarkers is at least 1, looks through the
        /// declared segment for 0xFF followed by a code accepted by nextIsMarker, and returns the
        /// offset of that 0xFF as the new length. For example, a declared length of 16 with 0xFF
        /// 0xDA at offsets 10 and 11 yields 10. The stream position is restored before returning;
        /// with the setting off, nothing is read.
        /// </summary>
        private ushort CheckMarkerSegment(Stream inputReader, ushort BytesToRead)
        {
            if (DicomGlobal.GetRegWord("TolerateFaultyJpegMarkers", 0) < 1)
                return BytesToRead;

            var length = BytesToRead;
            var initialPos = inputReader.Position;
            var temp = new byte[BytesToRead];
            inputReader.Read(temp, 0, BytesToRead);

            for (ushort i = 0; i < BytesToRead; i++)
            {
                if (temp[i] != 0xFF)
                    continue;

                byte b;
                // A segment shorter than two bytes that contains 0xFF peeks at the following
                // stream byte and reports a length of zero if that byte is a listed marker code.
                if (BytesToRead < 2)
                {
                    b = (byte) inputReader.ReadByte();
                    if (nextIsMarker(b))
                        return 0;
                }
                else
                {
                    // For the last payload byte, the follower is read from the stream; the
                    // position reset below undoes this extra read.
                    b = i + 1 < BytesToRead ? temp[i + 1] : (byte) inputReader.ReadByte();
                    if (nextIsMarker(b))
                    {
                        length = i;
                        break;
                    }
                }
            }

            inputReader.Position = initialPos;
            return length;
        }

        /// <summary>
        /// Accepts only six codes, which are SOI, APP1, SOF0, DQT, DHT and SOS by their JpegMarker
        /// values.
        /// </summary>
        private bool nextIsMarker(byte next)
        {
            if (next == 0xD8) return true;
            if (next == 0xE1) return true;
            if (next == 0xC0) return true;
            if (next == 0xDB) return true;
            if (next == 0xC4) return true;
            return next == 0xDA;
        }

        /// <summary>
        /// Reads an APP14 payload and sets AdobeMarker only when the payload has at least 12 bytes
        /// and starts with the five-byte signature tested below; RgbIn is then true when byte 11 is
        /// zero. A length below 2 returns without reading the payload.
        /// </summary>
        protected virtual void ReadAPP14()
        {
            var length = ReadUShort();
            if (length < 2)
                return;
            var app14 = new byte[length - 2];
            inputReader.Read(app14, 0, length - 2);

            if (app14.Length < 12)
                return;
            if (app14[0] != 0x41 || app14[1] != 0x64 || app14[2] != 0x6F || app14[3] != 0x62 || app14[4] != 0x65)
                return;

            RgbIn = app14[11] == 0x00;
            AdobeMarker = true;
        }

        protected virtual void ReadSOI()
        {
        }

        protected virtual void ReadLse()
        {
        }

        protected virtual void ReadEOI()
        {
            finished = true;
        }

        /// <summary>
        /// Reads tables until the stream reaches the segment end computed before the loop, so
        /// several tables in one segment each go to the slot named by their low nibble.
        /// </summary>
        protected virtual void ReadDQT()
        {
            var Lq = ReadUShort();
            var end = inputReader.Position + Lq - 2;

            while (inputReader.Position < end)
            {
                var PqTq = inputReader.ReadByte();

                // The high nibble is the precision passed to QuantizationTable and the low nibble
                // is the slot; for example, 0x13 gives precision 1 and slot 3.
                var Pq = (byte) (PqTq >> 4);
                var Tq = (byte) (PqTq & 0x0F);

                // PqTq is negative when ReadByte has hit the end of the stream; slots above 3 are
                // rejected as well.
                if (PqTq < 0 || Tq >= QuantizationTables.Length)
                    throw new InvalidDataException("Invalid JPEG quantization table segment");

                var ThisTable = new QuantizationTable(inputReader, Pq);
                QuantizationTables[Tq] = ThisTable;
            }
        }

        /// <summary>
        /// Skips the two-byte length without checking it, then reads the restart interval.
        /// </summary>
        protected virtual void ReadDRI()
        {
            ReadUShort();
            Ri = ReadUShort();
        }

        /// <summary>
        /// Parses a scan header into Ns, Cs, Td, Ta, Ss, Se, Ah and Al and primes the bit buffer.
        /// Returns false, with the stream just past the length field, when CheckMarkerSegment
        /// shortens the segment to zero.
        /// </summary>
        protected virtual bool ReadSOS()
        {
            int i;

            var L = ReadUShort();
            L = CheckMarkerSegment(inputReader, L);
            if (L == 0)
                return false;

            Ns = (byte) inputReader.ReadByte();

            Cs = Utils.NewByte(Ns);
            Td = Utils.NewByte(Ns);
            Ta = Utils.NewByte(Ns);

            for (i = 0; i < Ns; i++)
            {
                Cs[i] = (byte) inputReader.ReadByte();
                var tdta = (byte) inputReader.ReadByte();
                // Each table byte packs the DC table number in the high nibble and the AC table
                // number in the low nibble; for example, 0x11 selects DC 1 and AC 1.
                Td[i] = (byte) (tdta >> 4);
                Ta[i] = (byte) (tdta & 0x0F);
            }

            Ss = (byte) inputReader.ReadByte();
            Se = (byte) inputReader.ReadByte();
            var aha = (byte) inputReader.ReadByte();
            Ah = (byte) (aha >> 4);
            Al = (byte) (aha & 0x0F);
            // Must follow the last header byte, because it loads the first three bytes of
            // entropy-coded data into buffer.
            FlushBufferIn();

            return true;
        }

        /// <summary>
        /// Reads a frame header into P, Y, X, Nf and the per-component C, H, V and Tq arrays,
        /// tracks the largest sampling factors, and derives PI for three-component frames. The
        /// marker is checked against ExpectedSOF unless the registry word SkipSOFMarkerCheck is
        /// nonzero.
        /// </summary>
        protected virtual void ReadSOF(JpegMarker type)
        {
            int i;

            if (DicomGlobal.GetRegWord("SkipSOFMarkerCheck", 0) == 0)
                ValidateSOFMarker(type);

            FrameType = type;
            // The segment length is skipped; Nf alone decides how many component bytes follow.
            ReadUShort();
            P = (byte) inputReader.ReadByte();
            Y = ReadUShort();
            X = ReadUShort();
            Nf = (byte) inputReader.ReadByte();

            C = Utils.NewByte(Nf);
            H = Utils.NewByte(Nf);
            V = Utils.NewByte(Nf);
            Tq = Utils.NewByte(Nf);

            HMax = 0;
            VMax = 0;

            for (i = 0; i < Nf; i++)
            {
                C[i] = (byte) inputReader.ReadByte();
                var hv = (byte) inputReader.ReadByte();
                H[i] = (byte) (hv >> 4);
                V[i] = (byte) (hv & 0x0F);
                Tq[i] = (byte) inputReader.ReadByte();
                HMax = Math.Max(HMax, H[i]);
                VMax = Math.Max(VMax, V[i]);
            }

            // Only three-component frames get a PI. For other counts, and for three-component
            // layouts not matched below, PI keeps whatever value it already had.
            if (H.Length != 3 || V.Length != 3)
                return;

            // All three components sampled 1x1.
            if (H[0] == 1 && H[1] == 1 && H[2] == 1 & V[0] == 1 && V[1] == 1 && V[2] == 1)
            {
                PI = "YBR_FULL";
                return;
            }

            // First component sampled 2 horizontally and 1 vertically, the others 1x1.
            if (H[0] == 2 && H[1] == 1 && H[2] == 1 & V[0] == 1 && V[1] == 1 && V[2] == 1)
            {
                PI = "YBR_FULL_422";
                return;
            }

            // First component sampled 2x2, the others 1x1.
            if (H[0] == 2 && H[1] == 1 && H[2] == 1 & V[0] == 2 && V[1] == 1 && V[2] == 1)
                PI = "YBR_PARTIAL_420";
        }

        /// <summary>
        /// Throws DicomException 732 carrying the marker value when the subclass's ExpectedSOF does
        /// not list the frame type.
        /// </summary>
        protected virtual void ValidateSOFMarker(JpegMarker FoundSOF)
        {
            if (!ExpectedSOF.Contains(FoundSOF))
                throw new DicomException(732, (long)FoundSOF);
        }

        protected abstract JpegMarker[] ExpectedSOF { get; }

        /// <summary>
        /// Stores the ASCII comment text; WriteSOIAndComments writes the same collection back out.
        /// </summary>
        protected virtual void ReadCOM()
        {
            string s;

            s = GetString();
            comments.Add(s);
        }

        protected virtual void ReadDHT()
        {
            var Lh = ReadUShort();

            var final = inputReader.Position + Lh - 2;

            while (inputReader.Position < final)
            {
                var TcTh = (byte) inputReader.ReadByte();
                // Tc 0 selects a DC table and any other value an AC table; Th is the slot, which
                // must be below 4.
                var Tc = TcTh >> 4;
                var Th = TcTh & 0x0F;

                if (Th >= DCHuffmanTables.Length || Th >= ACHuffmanTables.Length)
                    throw new DicomException(740);

                // Li has 17 entries with index 0 left zero, so Li[k] is the number of codes of
                // length k, the layout that FromSignature and WriteDHT use.
                var Li = Utils.NewByte(17);

                inputReader.Read(Li, 1, 16);
                var Lmv = 0;

                for (var I = 1; I <= 16; I++)
                    Lmv += Li[I];

                // The 17 stands for the class byte plus the sixteen counts. For example, counts
                // summing to 200 in a segment of length 100 give 217 > 98 and throw.
                if (Li.Length + Lmv > Lh - 2)
                    throw new DicomException(740);

                var Vij = Utils.NewByte(Lmv);
                inputReader.Read(Vij, 0, Lmv);

                SetHuffmanTable(Tc == 0, Th, Li, Vij);

                if (Tc == 0)
                    DCHuffmanTables[Th] = HuffmanTable.FromSignature(Li, Vij, false);
                else
                    ACHuffmanTables[Th] = HuffmanTable.FromSignature(Li, Vij, true);
            }
        }

        /// <summary>
        /// The third argument to FromSignature is true for AC tables.
        /// </summary>
        public void SetHuffmanTable(bool isDC, int Th, byte[] Bits, byte[] Values)
        {
            var huff = HuffmanTable.FromSignature(Bits, Values, !isDC);
            if (isDC)
                DCHuffmanTables[Th] = huff;
            else
                ACHuffmanTables[Th] = huff;
        }

        /// <summary>
        /// Big-endian, high byte first; for example, the bytes 0x01 0x2C give 300.
        /// </summary>
        protected ushort ReadUShort()
        {
            return (ushort) (inputReader.ReadByte() * 256 + inputReader.ReadByte());
        }

        /// <summary>
        /// Decodes the segment payload, which is the length minus the two length bytes, as ASCII.
        /// </summary>
        private string GetString()
        {
            ushort l;

             l = (ushort) (ReadUShort() - 2);
            var b = new byte[l];
            inputReader.Read(b, 0, l);
            return Encoding.ASCII.GetString(b);
        }

        /// <summary>
        /// Finds the first frame marker in an in-memory JPEG. It skips the two leading bytes, then
        /// hops from segment to segment by their big-endian lengths; for example, FF D8 FF E0 00 10
        /// moves from offset 2 to 2 + 16 + 2 = 20. Returns null when the data runs out, when a
        /// segment does not start with 0xFF, or when the walk reaches the last four bytes.
        /// </summary>
        public static JpegMarker? GuessType(byte[] data)
        {
            if (data.Length < 2) return null;
            var i = 2;
            // Unlike Read, this list includes SOF2 and leaves out SOC and SOF55.
            var markers = new[] {
                JpegMarker.M_SOF0, JpegMarker.M_SOF1, JpegMarker.M_SOF2,
                JpegMarker.M_SOF3, JpegMarker.M_SOF5, JpegMarker.M_SOF6,
                JpegMarker.M_SOF7, JpegMarker.M_SOF9, JpegMarker.M_SOF10,
                JpegMarker.M_SOF11, JpegMarker.M_SOF13, JpegMarker.M_SOF14,
                JpegMarker.M_SOF15
            };
            while (true)
            {
                if (i + 1 >= data.Length) return null;
                if (data[i] != 0xff) return null;
                var marker = (JpegMarker)data[i + 1];
                if (markers.Contains(marker)) return marker;
                if (i + 3 >= data.Length) return null;
                // The segment length covers its own two bytes but not the 0xFF and the marker
                // code, hence the extra 2.
                i += (data[i + 2] << 8) + data[i + 3] + 2;
                if (i <= 2) return null;
                if (i >= data.Length - 4) return null;
            }
        }

        /// <summary>
        /// Reads marker codes and dispatches them until EOI or a complete scan sets finished, then
        /// returns true. Returns false at once on SOF2. With HeaderOnly, returns true right after
        /// the first scan header, with the bit buffer primed. Throws EndOfStreamException when the
        /// input ends first.
        /// </summary>
        public bool Read(bool HeaderOnly)
        {
            byte current;
            JpegMarker marker;

            while (true)
            {
                // Skips any run of 0xFF bytes, so the next other byte is taken as the marker code;
                // a code that matches no case below is passed over.
                do
                {
                    var next = inputReader.ReadByte();
                    if (next == -1)
                        throw new EndOfStreamException();
                    current = (byte) next;
                } while (current == 0xFF);

                marker = (JpegMarker) current;

                switch (marker)
                {
                    case JpegMarker.M_TEM:
                        ReadTEM();
                        break;
                    // SOC, from the JPEG 2000 codestream set, and SOF55 go through the same
                    // frame-header reader.
                    case JpegMarker.M_SOC:
                    case JpegMarker.M_SOF0:
                    case JpegMarker.M_SOF1:
                    case JpegMarker.M_SOF3:
                    case JpegMarker.M_SOF5:
                    case JpegMarker.M_SOF6:
                    case JpegMarker.M_SOF7:
                    case JpegMarker.M_SOF9:
                    case JpegMarker.M_SOF10:
                    case JpegMarker.M_SOF11:
                    case JpegMarker.M_SOF13:
                    case JpegMarker.M_SOF14:
                    case JpegMarker.M_SOF15:
                    case JpegMarker.M_SOF55:
                        ReadSOF(marker);
                        break;
                    case JpegMarker.M_SOF2:
                        return false;
                    case JpegMarker.M_DHT:
                        ReadDHT();
                        break;
                    case JpegMarker.M_JPG:
                        ReadJPG();
                        break;
                    case JpegMarker.M_DAC:
                        ReadDAC();
                        break;
                    case JpegMarker.M_RST0:
                        ReadRST0();
                        break;
                    case JpegMarker.M_RST1:
                        ReadRST1();
                        break;
                    case JpegMarker.M_RST2:
                        ReadRST2();
                        break;
                    case JpegMarker.M_RST3:
                        ReadRST3();
                        break;
                    case JpegMarker.M_RST4:
                        ReadRST4();
                        break;
                    case JpegMarker.M_RST5:
                        ReadRST5();
                        break;
                    case JpegMarker.M_RST6:
                        ReadRST6();
                        break;
                    case JpegMarker.M_RST7:
                        ReadRST7();
                        break;
                    case JpegMarker.M_SOI:
                        ReadSOI();
                        break;
                    case JpegMarker.M_EOC:
                        ReadEOI();
                        break;
                    case JpegMarker.M_SOS:
                        if (ReadSOS())
                        {
                            if (HeaderOnly)
                                return true;
                            ReadDataStream();
                            // A scan that lists fewer components than the frame leaves finished
                            // unset, so the loop goes on to the next scan.
                            if (Ns == Nf)
                                finished = true;
                        }
                        break;
                    case JpegMarker.M_DQT:
                        ReadDQT();
                        break;
                    case JpegMarker.M_DNL:
                        ReadDNL();
                        break;
                    case JpegMarker.M_DRI:
                        ReadDRI();
                        break;
                    case JpegMarker.M_DHP:
                        ReadDHP();
                        break;
                    case JpegMarker.M_EXP:
                        ReadEXP();
                        break;
                    case JpegMarker.M_APP0:
                    // All APPn markers except APP14 share the generic reader, which only looks for
                    // the signature that sets JfifMarker.
                    case JpegMarker.M_APP1:
                    case JpegMarker.M_APP2:
                    case JpegMarker.M_APP3:
                    case JpegMarker.M_APP4:
                    case JpegMarker.M_APP5:
                    case JpegMarker.M_APP6:
                    case JpegMarker.M_APP7:
                    case JpegMarker.M_APP8:
                    case JpegMarker.M_APP9:
                    case JpegMarker.M_APP10:
                    case JpegMarker.M_APP11:
                    case JpegMarker.M_APP12:
                    case JpegMarker.M_APP13:
                    case JpegMarker.M_APP15:
                        ReadAPP0(marker);
                        break;
                    case JpegMarker.M_APP14:
                        ReadAPP14();
                        break;
                    case JpegMarker.M_JPG0:
                        ReadJPG0();
                        break;
                    case JpegMarker.M_LSE:
                        ReadLse();
                        break;
                    case JpegMarker.M_JPG13:
                        ReadJPG13();
                        break;
                    case JpegMarker.M_COM:
                        ReadCOM();
                        break;
                }

                if (finished)
                    return true;
            }
        }

        /// <summary>
        /// Widens a byte difference to 16 bits and fills the high byte with ones above 128; for
        /// example, 200 becomes 0xFFC8, which is coded as -56. The value 128 itself stays positive.
        /// </summary>
        protected void PutDCHuffValue(HuffmanTable H, byte diff)
        {
            ushort DiffPlus128 = diff;
            if (DiffPlus128 > 128)
                DiffPlus128 |= 0xFF00;

            PutDCHuffValue(H, DiffPlus128);
        }

        /// <summary>
        /// Writes the Huffman code for size category s, then s extra bits. Values above 32768,
        /// which are negative as two's complement, are first reduced by ExtendDiff[s]; category 16
        /// has no extra bits.
        /// </summary>
        protected void PutDCHuffValue(HuffmanTable H, ushort diff)
        {
            byte s;
            ushort n;
            byte m;

            // numBits maps the value to its size category, which also indexes the code array
            // ehufco and the code-length array ehufsi.
            s = HuffmanTable.numBits[diff];
            n = H.ehufco[s];
            m = H.ehufsi[s];
            PutACBits(n, m);

            if (s == 16)
                return;

            if (diff > 32768)
                diff -= HuffmanTable.ExtendDiff[s];

            PutDCBits(diff, s);
        }

        /// <summary>
        /// The symbol packs the zero run before the coefficient in the high nibble and its size in
        /// the low nibble; for example, a run of 2 with size 3 uses symbol 0x23, followed by 3
        /// value bits.
        /// </summary>
        protected void PutACHuffValue(HuffmanTable H, ushort diff, byte blanks)
        {
            byte tempSize, info;
            ushort huffBits;
            byte huffSize;

            tempSize = HuffmanTable.numBits[diff];
            info = (byte) (tempSize + (blanks << 4));
            huffBits = H.ehufco[info];
            huffSize = H.ehufsi[info];
            PutACBits(huffBits, huffSize);

            if (diff > 32768)
                diff -= HuffmanTable.ExtendDiff[tempSize];

            PutACBits(diff, tempSize);
        }

        /// <summary>
        /// Uses the top 16 bits of buffer as a direct table index. When the code and value fit in
        /// those 16 bits, the precomputed result is returned; otherwise LongHuffmanCode extracts
        /// the value.
        /// </summary>
        protected ushort GetDCHuffValue(HuffmanTable H)
        {
            var i = buffer >> 16;
            var codeanddatalength = H.codeanddatalength[i];
            if (codeanddatalength <= 16)
            {
                UsedBits(codeanddatalength);
                return H.result[i];
            }
            return LongHuffmanCode(H, (ushort) i, codeanddatalength);
        }

        /// <summary>
        /// Relies on code plus value bits never exceeding 16, since there is no long-code branch.
        /// </summary>
        protected ushort GetDCHuffValueFast(HuffmanTable H)
        {
            var i = buffer >> 16;
            UsedBits(H.codeanddatalength[i]);
            return H.result[i];
        }

        /// <summary>
        /// Handles DC codes whose code and value together exceed 16 bits. Up to 24 bits are already
        /// loaded by UsedBits, so the value is read directly; longer codes first consume the code
        /// part so the buffer refills.
        /// </summary>
        private ushort LongHuffmanCode(HuffmanTable H, ushort t, byte codeanddata)
        {
            ushort diff, diff2;
            byte category;
            int w;

            category = H.category[t];

            if (codeanddata <= 24)
            {
                // Binds as buffer >> (32 - codeanddata), which right-aligns the value's last bit.
                // The mask keeps the category bits, and values below ExtendLimit are adjusted by
                // ExtendDiff.
                diff = (ushort) ((buffer >> 32 - codeanddata) & HuffmanTable.DCBitMask[category]);
                if (diff < HuffmanTable.ExtendLimit[category])
                    diff += HuffmanTable.ExtendDiff[category];
                UsedBits(codeanddata);
                return diff;
            }

            // For example, codeanddata 26 with category 11 consumes 14 bits here, then takes the
            // value from the next 12.
            w = codeanddata - category - 1;
            UsedBits(w);
            diff2 = (ushort) ((buffer >> 32 - category - 1) & HuffmanTable.DCBitMask[category]);
            if (diff2 < HuffmanTable.ExtendLimit[category])
                diff2 += HuffmanTable.ExtendDiff[category];
            UsedBits(category + 1);
            return diff2;
        }

        /// <summary>
        /// Decodes one AC symbol from the top 16 bits of buffer. The category table packs the zero
        /// run, returned in r, and the value size; the value follows the code bits. For example, a
        /// 4-bit code for symbol 0x23 sets r to 2, shifts right by 25, keeps 3 bits and consumes 7.
        /// </summary>
        protected short GetACHuffValue(HuffmanTable H, out byte r)
        {
            ushort jm;
            byte jBits, hBits;
            ushort wBits;

            jm = (ushort) (buffer >> 16);
            jBits = H.codelength[jm];
            hBits = H.datalength[jm];

            var hBitsj = H.category[jm];
            r = (byte) (hBitsj >> 4);
            hBits = (byte) (hBitsj & 0x0F);
            wBits = (ushort) (buffer >> 32 - jBits - hBits);

            var hValue = (ushort) (wBits & HuffmanTable.ACBitMask[hBits]);

            if (hValue < HuffmanTable.ExtendLimit[hBits])
                hValue += HuffmanTable.ExtendDiff[hBits];

            UsedBits(jBits + hBits);
            return (short) hValue;
        }

        /// <summary>
        /// Packs the data bits right after those already pending and emits each completed byte from
        /// the top. A 0x00 is inserted after each emitted 0xFF so the output cannot be read as a
        /// marker. For example, with 3 bits pending and 7 new bits, data shifts left by 22, one
        /// byte is emitted and 2 bits stay pending.
        /// </summary>
        protected void PutDCBits(ushort data, byte bits)
        {
            byte temp;
            buffer |= ((uint) data & (uint) HuffmanTable.DCBitMask[bits]) << 32 - bufferbitsout - bits;
            bufferbitsout += bits;

            while (bufferbitsout >= 8)
            {
                temp = (byte) (buffer >> 24);
                AppendToWriteBuffer(temp);
                if (temp == 0xFF)
                    AppendToWriteBuffer((byte) 0);
                buffer <<= 8;
                bufferbitsout -= 8;
            }
        }

        /// <summary>
        /// Same packing as PutDCBits, except that ACBitMask trims the data.
        /// </summary>
        protected void PutACBits(ushort data, byte bits)
        {
            byte temp;
            buffer |= ((uint) data & (uint) HuffmanTable.ACBitMask[bits]) << 32 - bufferbitsout - bits;
            bufferbitsout += bits;

            while (bufferbitsout >= 8)
            {
                temp = (byte) (buffer >> 24);
                AppendToWriteBuffer(temp);
                if (temp == 0xFF)
                    AppendToWriteBuffer((byte) 0);
                buffer <<= 8;
                bufferbitsout -= 8;
            }
        }

        /// <summary>
        /// Completes a partial last byte with the low bits of padding; for example, with 5 bits
        /// pending, 3 padding bits are added and the byte is emitted.
        /// </summary>
        protected void FlushOutput(ushort padding)
        {
            if (bufferbitsout <= 0)
                return;

            var unusedBits = (byte)(8 - bufferbitsout);
            PutACBits(padding, unusedBits);
        }

        /// <summary>
        /// Discards n bits from the top of buffer and refills below them until at least 24 valid
        /// bits are loaded. For example, after 5 of 24 bits are consumed, bufferbitsin is 5; one
        /// byte is added shifted left by 5 and the counter drops to -3, leaving 27 valid bits.
        /// </summary>
        internal virtual void UsedBits(int n)
        {
            buffer <<= n;
            bufferbitsin += n;

            while (bufferbitsin > 0)
            {
                var nextByte = inputReader.ReadByte();
                // 0xFF followed by 0x00 is stuffing and yields 0xFF as data. Any other follower
                // means a marker: the stream steps back onto it and zero bits are fed instead, and
                // this repeats on every refill until the marker is read past.
                if (nextByte == 0xFF && inputReader.ReadByte() != 0)
                {
                    inputReader.Position -= 2;
                    nextByte = 0;
                }
                buffer += (uint) (nextByte << bufferbitsin);
                bufferbitsin -= 8;
            }
        }

        /// <summary>
        /// Steps over the two bytes of a restart marker, then restarts the bit buffer as at the
        /// start of a scan.
        /// </summary>
        protected void HandleRST(int n)
        {
            inputReader.ReadByte();                    // Restart marker
            inputReader.ReadByte();
            FlushBufferIn();
        }

        /// <summary>
        /// Drops any leftover bits and loads three fresh bytes into the top of buffer.
        /// </summary>
        protected void FlushBufferIn()
        {
            bufferbitsin = 24; //(just insert 0 bits into the buffer)
            buffer = 0;   //(clear it first)
            UsedBits(0);    //(fill it up as far as possible)
        }

        /// <summary>
        /// Counts the size category that PutDCHuffValue would code for this value.
        /// </summary>
        protected void CountDCHuffValue(int[] DCCounts, ushort diff)
        {
            byte s;

            s = HuffmanTable.numBits[diff];
            DCCounts[s]++;
        }

        /// <summary>
        /// Counts the AC symbol that PutACHuffValue would write; for example, a run of 2 with size
        /// 3 increments ACCounts[0x23].
        /// </summary>
        protected void CountACHuffValue(int[] ACCounts, ushort diff, byte blanks)
        {
            byte tempSize;

            tempSize = (byte) (HuffmanTable.numBits[diff] + (blanks << 4));
            ACCounts[tempSize]++;
        }

        protected void WriteByte(byte b)
        {
            AppendToWriteBuffer(b);
        }

        protected void WriteShort(ushort u)
        {
            AppendToWriteBuffer((byte)(u >> 8));
            AppendToWriteBuffer((byte)(u & 0xFF));
        }

        /// <summary>
        /// Writes 0xFF and the marker code, followed by a two-byte length unless Len is zero, which
        /// is how SOI and EOI go out without one.
        /// </summary>
        protected void SendMarker(JpegMarker type, int Len)
        {
            WriteByte(0xFF);
            WriteByte((byte) type);

            if (Len == 0)
                return;

            WriteShort((ushort) Len);
        }

        private void WriteSOI()
        {
            SendMarker(JpegMarker.M_SOI, 0);
        }

        private void WriteCOM(string s)
        {
            var b = Encoding.ASCII.GetBytes(s);
            // The length field counts its own two bytes plus the string's character count.
            var Len = (ushort)(2 + (ushort)s.Length);

            SendMarker(JpegMarker.M_COM, Len);

            AppendToWriteBuffer(b, 0, b.Length);
        }

        /// <summary>
        /// The length 8 + 3 * Nf covers the two length bytes, P, Y, X and Nf, plus three bytes per
        /// component, so three components give 17.
        /// </summary>
        protected virtual void WriteSOF()
        {
            int i;

            SendMarker(FrameType, (ushort) (8 + Nf * 3));

            WriteByte(P);
            WriteShort(Y);
            WriteShort(X);

            WriteByte(Nf);

            for (i = 0; i < Nf; i++)
            {
                WriteByte(C[i]);
                WriteByte((byte) ((H[i] << 4) + V[i]));
                WriteByte(Tq[i]);
            }
        }

        /// <summary>
        /// Writes a scan header for the components at indexes c1 through c2 of Cs, Td and Ta. The
        /// base length of 6 is the two length bytes, the count byte, and the Ss, Se and Ah/Al
        /// bytes, plus two per component, so c1 = c2 = 0 gives 8.
        /// </summary>
        protected virtual void WriteSOS(byte c1, byte c2)
        {
            int i;

            SendMarker(JpegMarker.M_SOS, 6 + (c2 - c1 + 1) * 2);

            //Number components
            WriteByte((byte) (c2 - c1 + 1));

            for (i = c1; i <= c2; i++)
            {
                WriteByte(Cs[i]);
                WriteByte((byte) ((Td[i] << 4) + Ta[i]));
            }

            WriteByte(Ss);
            WriteByte(Se);
            WriteByte((byte) ((Ah << 4) + Al));
        }

        /// <summary>
        /// Writes every present quantization table in one segment. Each table takes one selector
        /// byte plus 64 entries, stored as single bytes when Pq is 0 and big-endian pairs
        /// otherwise, so it adds 65 or 129 to the length.
        /// </summary>
        protected virtual void WriteDQT()
        {
            ushort Lq = 2;
            var Qs = QuantizationTables;

            for (var t = 0; t < Qs.Length; t++)
            {
                var Q = Qs[t];
                if (Q != null)
                    Lq += (ushort) (65 + 64 * Q.Pq);
            }

            SendMarker(JpegMarker.M_DQT, Lq);

            for (var i = 0; i < 4; i++)
            {
                var Table1 = QuantizationTables[i];
                if (Table1 == null)
                    continue;

                // Precision goes in the high nibble and the slot in the low nibble, the layout
                // that ReadDQT splits.
                var PqTq = (byte) ((Table1.Pq << 4) + i);
                WriteByte(PqTq);

                if (Table1.Pq == 0)
                {
                    var table8 = Utils.NewByte(64);
                    for (var j = 0; j < 64; j++)
                        table8[j] = (byte) Table1.Q[j];
                    AppendToWriteBuffer(table8, 0, 64);
                }
                else
                {
                    var table16 = Utils.NewByte(128);
                    for (var p = 0; p < 64; p++)
                    {
                        table16[p * 2] = (byte) (Table1.Q[p] >> 8);
                        table16[p * 2 + 1] = (byte) (Table1.Q[p] & 0xFF);
                    }
                    AppendToWriteBuffer(table16, 0, 128);
                }
            }
        }

        /// <summary>
        /// Writes every present Huffman table in one segment; each adds a class byte, sixteen
        /// counts and BitCount value bytes to the length.
        /// </summary>
        protected virtual void WriteDHT()
        {
            HuffmanTable huff;
            var length = 2;
            byte i;

            for (i = 0; i < 4; i++)
            {
                huff = DCHuffmanTables[i];
                if (huff != null)
                    length += 17 + huff.BitCount();

                huff = ACHuffmanTables[i];
                if (huff != null)
                    length += 17 + huff.BitCount();
            }

            SendMarker(JpegMarker.M_DHT, length);

            for (i = 0; i < 4; i++)
            {
                huff = DCHuffmanTables[i];
                if (huff != null)
                {
                    WriteByte(i);
                    AppendToWriteBuffer(huff.Bits, 1, 16);
                    AppendToWriteBuffer(huff.Values, 0, huff.BitCount());
                }

                huff = ACHuffmanTables[i];
                if (huff != null)
                {
                    // AC tables carry class 1 in the high nibble, hence 16 + i; DC tables carry
                    // class 0.
                    WriteByte((byte) (16 + i));
                    // Index 0 of Bits is skipped because the counts for lengths 1 to 16 sit at
                    // indexes 1 to 16.
                    AppendToWriteBuffer(huff.Bits, 1, 16);
                    AppendToWriteBuffer(huff.Values, 0, huff.BitCount());
                }
            }
        }

        /// <summary>
        /// Takes the size, component count and precision from the data set; the component count
        /// goes into both Nf and Ns. Lossless and JPEG-LS coders keep the stored bit depth, while
        /// the others round to 8 or 12, so BitsStored 10 gives 12.
        /// </summary>
        public void FromDataSet(DicomDataSet data)
        {
            var sz = data.Size;

            X = (ushort)sz.Width;
            Y = (ushort)sz.Height;

            Ns = Nf = (byte)data.Planes;

            if (this is JPEG_Lossless || this is JPEG_LS)
                P = (byte)data.BitsStored;
            else
                P = (byte)(data.BitsStored > 8 ? 12 : 8);
        }

        protected void WriteSOIAndComments()
        {
            WriteSOI();

            // Comments are skipped entirely when the write behaviour omits them.
            if (WriteBehaviour.OmitJpegComments)
                return;

            foreach (var commentText in comments)
                WriteCOM(commentText);
        }

        /// <summary>
        /// Adds a single 0xFF before EOI when pad is set and the number of bytes pending since the
        /// last flush is odd, then flushes. Dispose does not flush, so pending bytes reach the
        /// stream through this call.
        /// </summary>
        protected void WriteEOI(bool pad)
        {
            if (pad && (_writeBuffPos & 1) == 1)
                WriteByte(0xFF);

            SendMarker(JpegMarker.M_EOC, 0);
            FlushWriteBuffer();
        }


        protected void AppendToWriteBuffer(byte b)
        {
            // Flushes once 65534 bytes are pending, so the write that follows starts a fresh
            // buffer.
            if (_writeBuffPos + 1 >= 65535)
                FlushWriteBuffer();

            _writeBuffer[_writeBuffPos++] = b;
        }

        /// <summary>
        /// Copies bytesToCopy bytes starting at bytesToSkip, or fewer when the array is shorter.
        /// </summary>
        private void AppendToWriteBuffer(byte[] bytes, int bytesToSkip, int bytesToCopy)
        {
            if (bytesToSkip > 0)
                bytes = bytes.Skip(bytesToSkip).ToArray();

            AppendToWriteBuffer(bytes.Length > bytesToCopy ? bytes.Take(bytesToCopy).ToArray() : bytes);
        }

        private void AppendToWriteBuffer(byte[] bytes)
        {
            int maxToCopy;
            var offset = 0;
            var remaining = bytes.Length;

            while (remaining > 0)
            {
                // Copies in chunks of at most 65535 bytes and flushes first whenever a chunk would
                // reach the 65535 mark; a rented buffer is at least that long.
                maxToCopy = Math.Min(remaining, 65535);

                if (_writeBuffPos + maxToCopy >= 65535)
                    FlushWriteBuffer();

                Array.Copy(bytes, offset, _writeBuffer, _writeBuffPos, maxToCopy);
                _writeBuffPos += maxToCopy;
                offset += maxToCopy;
                remaining -= maxToCopy;
            }
        }

        private void FlushWriteBuffer()
        {
            if (_writeBuffPos > 0)
                _outputWriter.Write(_writeBuffer, 0, _writeBuffPos);

            _writeBuffPos = 0;
        }

        /// <summary>
        /// Returns the pooled buffer and disposes the input stream and the writer, which also
        /// closes the output stream; pending bytes are not flushed here.
        /// </summary>
        public void Dispose()
        {
            if (_writeBuffer != null && _writeBuffer.Any())
                System.Buffers.ArrayPool<byte>.Shared.Return(_writeBuffer);

            inputReader?.Dispose();
            _outputWriter?.Dispose();
        }

        /// <summary>
        /// Second-byte marker codes for JPEG, JPEG-LS (SOF55, LSE) and JPEG 2000 codestream
        /// markers. M_EOC and M_EOI share 0xd9, and M_ERROR lies outside the byte range that Read
        /// can produce.
        /// </summary>
        internal enum JpegMarker
        {
            M_SOC = 0x4f,
            M_SOT = 0x90,
            M_SOD = 0x93,

            M_EOC = 0xd9,

            M_SIZ = 0x51,
            M_COD = 0x52,
            M_COC = 0x53,

            M_RGN = 0x5e,
            M_QCD = 0x5c,
            M_QCC = 0x5d,
            M_POD = 0x5f,
            M_TLM = 0x55,
            M_PLM = 0x57,
            M_PLT = 0x58,
            M_PPM = 0x60,
            M_PPT = 0x61,
            M_SOP = 0x91,
            M_EPH = 0x92,
            M_CME = 0x64,

            M_SOF0 = 0xc0,
            M_SOF1 = 0xc1,
            M_SOF2 = 0xc2,
            M_SOF3 = 0xc3,
            M_SOF5 = 0xc5,
            M_SOF6 = 0xc6,
            M_SOF7 = 0xc7,
            M_JPG = 0xc8,
            M_SOF9 = 0xc9,
            M_SOF10 = 0xca,
            M_SOF11 = 0xcb,
            M_SOF13 = 0xcd,
            M_SOF14 = 0xce,
            M_SOF15 = 0xcf,

            M_DHT = 0xc4,

            M_DAC = 0xcc,

            M_RST0 = 0xd0,
            M_RST1 = 0xd1,
            M_RST2 = 0xd2,
            M_RST3 = 0xd3,
            M_RST4 = 0xd4,
            M_RST5 = 0xd5,
            M_RST6 = 0xd6,
            M_RST7 = 0xd7,

            M_SOI = 0xd8,
            M_EOI = 0xd9,
            M_SOS = 0xda,
            M_DQT = 0xdb,
            M_DNL = 0xdc,
            M_DRI = 0xdd,
            M_DHP = 0xde,
            M_EXP = 0xdf,

            M_APP0 = 0xe0,
            M_APP1 = 0xe1,
            M_APP2 = 0xe2,
            M_APP3 = 0xe3,
            M_APP4 = 0xe4,
            M_APP5 = 0xe5,
            M_APP6 = 0xe6,
            M_APP7 = 0xe7,
            M_APP8 = 0xe8,
            M_APP9 = 0xe9,
            M_APP10 = 0xea,
            M_APP11 = 0xeb,
            M_APP12 = 0xec,
            M_APP13 = 0xed,
            M_APP14 = 0xee,
            M_APP15 = 0xef,

            M_JPG0 = 0xf0,

            M_JPG13 = 0xfd,
            M_COM = 0xfe,
            M_SOF55 = 0xf7,
            M_LSE = 0xf8,

            M_TEM = 0x01,
            M_ERROR = 0x100
        }

        private delegate byte ReadByteDelegate();
    }
}
