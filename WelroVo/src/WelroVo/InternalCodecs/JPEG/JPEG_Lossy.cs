using System;
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using JpegLibrary;

namespace WelroVo.InternalCodecs.JPEG
{
    /// <summary>
    /// DCT JPEG, baseline (8-bit, SOF0) and extended (8 or 12-bit, SOF1). The markers before the
    /// scan are read by JPEG_Base; the DCT, quantisation, sampling and Huffman coding of the scan
    /// are done by the JpegLibrary package. Colour data is stored as YCbCr with 2:1 horizontal
    /// chroma sampling (YBR_FULL_422) and handed over as RGB.
    /// </summary>
    internal class JPEG_Lossy : JPEG_Base
    {
        private readonly long startPosition;

        /// <summary>
        /// True writes baseline (SOF0), false extended (SOF1).
        /// </summary>
        internal bool Baseline = true;

        /// <summary>
        /// True builds Huffman tables from the image statistics instead of the standard tables.
        /// </summary>
        internal bool Optimising;

        public JPEG_Lossy(Stream inputStream, Array OutputArray, string PI, ReadBehaviours ReadBehaviour) : base(inputStream, OutputArray, ReadBehaviour)
        {
            startPosition = inputStream.Position;
            this.PI = PI;
        }

        public JPEG_Lossy(Array InputArray, Stream outputStream, WriteBehaviours WriteBehaviour) : base(InputArray, outputStream, WriteBehaviour)
        {
        }

        protected override JpegMarker[] ExpectedSOF => new[] { JpegMarker.M_SOF0, JpegMarker.M_SOF1, JpegMarker.M_SOF2 };

        /// <summary>
        /// Called by Read at the first scan: the whole stream is decoded, and reading stops.
        /// </summary>
        protected override void ReadDataStream()
        {
            inputReader.Position = startPosition;
            byte[] data = new byte[inputReader.Length - startPosition];
            inputReader.ReadExactly(data, 0, data.Length);

            JpegDecoder decoder = new JpegDecoder();
            decoder.SetInput(data);
            decoder.Identify();
            SampleWriter writer = new SampleWriter(decoder.Width, decoder.Height, decoder.NumberOfComponents);
            decoder.SetOutputWriter(writer);
            decoder.Decode();

            // Without an Adobe marker saying RGB, or component ids R, G, B, three components are YCbCr.
            bool ycc = Nf == 3 && !(AdobeMarker && RgbIn) && !(C[0] == 'R' && C[1] == 'G' && C[2] == 'B');
            int max = (1 << decoder.Precision) - 1;
            short[] samples = writer.Samples;
            int n = writer.Components;
            for (int i = 0; i < samples.Length; i += n)
            {
                if (ycc)
                {
                    int half = 1 << (decoder.Precision - 1);
                    double y = samples[i], cb = samples[i + 1] - half, cr = samples[i + 2] - half;
                    Store(i, Clamp(y + 1.402 * cr, max));
                    Store(i + 1, Clamp(y - 0.344136 * cb - 0.714136 * cr, max));
                    Store(i + 2, Clamp(y + 1.772 * cb, max));
                }
                else
                    for (int c = 0; c < n; c++)
                        Store(i + c, Clamp(samples[i + c], max));
            }
            if (ycc)
                PI = "RGB";
            finished = true;
        }

        private static int Clamp(double value, int max)
        {
            return Math.Max(0, Math.Min(max, (int)Math.Round(value)));
        }

        private void Store(int index, int value)
        {
            if (OutputByteArray != null)
            {
                if (index < OutputByteArray.Length)
                    OutputByteArray[index] = (byte)value;
            }
            else if (index < OutputShortArray.Length)
                OutputShortArray[index] = (ushort)value;
        }

        protected override void WriteDataStream(byte c)
        {
        }

        /// <summary>
        /// Writes the image. q scales the standard quantisation tables in percent (100 = the tables
        /// as given in ISO 10918-1 Annex K, 10 = a tenth of them).
        /// </summary>
        public void Write(int q)
        {
            int count = X * Y * Nf;
            short[] samples = new short[count];
            for (int i = 0; i < count; i++)
                samples[i] = (short)(InputByteArray != null ? InputByteArray[i] : InputShortArray[i]);
            if (Nf == 3)
            {
                // RGB to YCbCr (ITU-R BT.601, full range), centred on half the range.
                int half = 1 << (P - 1);
                for (int i = 0; i < count; i += 3)
                {
                    double r = samples[i], g = samples[i + 1], b = samples[i + 2];
                    samples[i] = (short)Math.Round(0.299 * r + 0.587 * g + 0.114 * b);
                    samples[i + 1] = (short)Math.Round(-0.168736 * r - 0.331264 * g + 0.5 * b + half);
                    samples[i + 2] = (short)Math.Round(0.5 * r - 0.418688 * g - 0.081312 * b + half);
                }
            }

            // The inverse of the scaling JpegLossyCodec made from the quality (IJG quality rule).
            int quality = Math.Max(1, Math.Min(100, q < 100 ? (200 - q) / 2 : 5000 / Math.Max(q, 1)));
            JpegEncoder encoder = new JpegEncoder();
            encoder.MostOptimalCoding = Optimising || P > 8;
            encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(JpegStandardQuantizationTable.GetLuminanceTable(JpegElementPrecision.Precision8Bit, 0), quality));
            encoder.SetHuffmanTable(true, 0);
            encoder.SetHuffmanTable(false, 0);
            if (Nf == 3)
            {
                encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(JpegStandardQuantizationTable.GetChrominanceTable(JpegElementPrecision.Precision8Bit, 1), quality));
                encoder.SetHuffmanTable(true, 1);
                encoder.SetHuffmanTable(false, 1);
                encoder.AddComponent(1, 0, 0, 0, 2, 1);
                encoder.AddComponent(2, 1, 1, 1, 1, 1);
                encoder.AddComponent(3, 1, 1, 1, 1, 1);
            }
            else
                for (int c = 0; c < Nf; c++)
                    encoder.AddComponent((byte)(c + 1), 0, 0, 0, 1, 1);
            // The package codes 8-bit samples; 12-bit samples are centred on 2048 instead of 128.
            encoder.SetInputReader(new SampleReader(X, Y, Nf, samples, P > 8 ? 128 - 2048 : 0));
            ArrayBufferWriter<byte> output = new ArrayBufferWriter<byte>();
            encoder.SetOutput(output);
            encoder.Encode();
            byte[] coded = output.WrittenSpan.ToArray();

            // The frame header says extended and gives the precision.
            for (int i = 2; i + 4 < coded.Length; i++)
                if (coded[i] == 0xFF && coded[i + 1] == (byte)JpegMarker.M_SOF0)
                {
                    if (!Baseline)
                        coded[i + 1] = (byte)JpegMarker.M_SOF1;
                    coded[i + 4] = P;
                    break;
                }

            WriteSOIAndComments();
            // The package's own SOI and EOI are left out: SOI is written above, EOI below.
            for (int i = 2; i < coded.Length - 2; i++)
                AppendToWriteBuffer(coded[i]);
            WriteEOI(true);
        }

        private sealed class SampleWriter : JpegBlockOutputWriter
        {
            internal readonly int Width, Height, Components;
            internal readonly short[] Samples;

            internal SampleWriter(int width, int height, int components)
            {
                Width = width;
                Height = height;
                Components = components;
                Samples = new short[width * height * components];
            }

            public override void WriteBlock(ref short blockRef, int componentIndex, int x, int y)
            {
                for (int j = 0; j < 8 && y + j < Height; j++)
                    for (int i = 0; i < 8 && x + i < Width; i++)
                        Samples[((y + j) * Width + x + i) * Components + componentIndex] = Unsafe.Add(ref blockRef, j * 8 + i);
            }
        }

        private sealed class SampleReader : JpegBlockInputReader
        {
            private readonly int width, height, components, shift;
            private readonly short[] samples;

            internal SampleReader(int width, int height, int components, short[] samples, int shift)
            {
                this.width = width;
                this.height = height;
                this.components = components;
                this.samples = samples;
                this.shift = shift;
            }

            public override int Width => width;

            public override int Height => height;

            public override void ReadBlock(ref short blockRef, int componentIndex, int x, int y)
            {
                // Blocks running past the edge repeat the last row and column.
                for (int j = 0; j < 8; j++)
                    for (int i = 0; i < 8; i++)
                    {
                        int xx = Math.Min(x + i, width - 1), yy = Math.Min(y + j, height - 1);
                        Unsafe.Add(ref blockRef, j * 8 + i) = (short)(samples[(yy * width + xx) * components + componentIndex] + shift);
                    }
            }
        }
    }
}
