/*
 * Reads an uncompressed or run-length-encoded 32-bit Targa image into a DICOM data set as 8-bit,
 * pixel-interleaved RGB. Import parses the header field by field and rejects colour-mapped or
 * non-32-bit images. It records the image attributes, then decodes pixels into a buffer stored top
 * row first. Each fourth byte is read and dropped.
 */
using System;
using System.IO;
using WelroVo.Enums;

namespace WelroVo.Codecs
{
    internal class TGA : IImporter, ICodecBase {
        public bool Import(ImportArguments args) {
            Stream inStream = args.SourceStream;
            byte IDLength = (byte)inStream.ReadByte();
            if ((byte)inStream.ReadByte() > 0) {
                throw new Exception("Colour maps not suported");
            }

            // Bit 3 of the image type byte marks run-length packets.
            bool rle = (inStream.ReadByte() & 8) != 0;
            // Skips the five colour-map specification bytes.
            inStream.Position += 5;
            ushort xOrigin = ReadShortBE(inStream);
            ushort yOrigin = ReadShortBE(inStream);
            ushort width = ReadShortBE(inStream);
            ushort height = ReadShortBE(inStream);
            byte bitDepth = (byte)inStream.ReadByte();
            // Bit 5 of the descriptor byte says rows start at the top.
            bool topLeft = (inStream.ReadByte() & 0x20) != 0;
            // Skips the image ID field, so the next byte is pixel data.
            inStream.Position += IDLength;
            if (bitDepth != 32) {
                throw new Exception("Only 32 bit TGA supported");
            }
            DicomDataSet ds = args.DataSet;
            ds.Add(Keyword.Columns, width);
            ds.Add(Keyword.Rows, height);
            ds.Add(Keyword.PhotometricInterpretation, "RGB");
            ds.Add(Keyword.BitsAllocated, 8);
            ds.Add(Keyword.BitsStored, 8);
            ds.Add(Keyword.HighBit, 7);
            ds.Add(Keyword.SamplesPerPixel, 3);
            ds.Add(Keyword.PlanarConfiguration, 0);
            var data = new byte[width * height * 3];
            int packetLeft = 0;
            bool repeat = false;
            byte c0 = 0, c1 = 0, c2 = 0;
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    // Bottom-origin files are flipped: with height 4, source row 0 lands in buffer
                    // row 3.
                    int c = (x + (topLeft ? y : height - y - 1) * width) * 3;
                    bool readPixel = true;
                    if (rle) {
                        if (packetLeft == 0) {
                            // A header byte of 0x83 repeats one pixel 4 times; 0x03 means 4
                            // literal pixels follow.
                            int header = inStream.ReadByte();
                            repeat = (header & 0x80) != 0;
                            packetLeft = (header & 0x7F) + 1;
                        }
                        else readPixel = !repeat;
                        packetLeft--;
                    }
                    if (readPixel) {
                        c0 = (byte)inStream.ReadByte();
                        c1 = (byte)inStream.ReadByte();
                        c2 = (byte)inStream.ReadByte();
                        inStream.ReadByte();
                    }
                    // Pixels are stored blue, green, red; swapping the first and third bytes
                    // yields RGB order.
                    data[c + 2] = c0;
                    data[c + 1] = c1;
                    data[c] = c2;
                }
            }
            ds.Add(Keyword.PixelData, data);
            return true;
        }

        /// <summary>
        /// The first byte is the low one: bytes 0x20 0x01 give 288.
        /// </summary>
        public ushort ReadShortBE(Stream stream) { return (ushort)(stream.ReadByte() + stream.ReadByte() * 256u); }

        public object LockObject() {
            throw new NotSupportedException();
        }
    }
}
