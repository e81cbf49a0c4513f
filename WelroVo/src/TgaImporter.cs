/*
 * Decodes an uncompressed or run-length encoded 32-bit TGA image into an 8-bit RGB dataset. It
 * reads the fixed header fields, skips the image ID, writes the image attributes, and then fills
 * one interleaved pixel buffer row by row, dropping the alpha byte.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;

internal class TgaImporter : IImporter
{
    public bool Import(WelroVo.Codecs.ImportArguments args)
    {
        Stream stream = args.SourceStream;
        byte IDLength = (byte)stream.ReadByte();
        byte colorMapType = (byte)stream.ReadByte();
        if (colorMapType > 0) throw new Exception("Colour maps not suported");
        byte imageType = (byte)stream.ReadByte();
        bool rle = (imageType & 8) != 0;
        // Skips the five bytes of the colour map specification, and the next two reads skip the
        // two origin fields.
        stream.Position += 5;
        this.ReadUInt16LE(stream);
        this.ReadUInt16LE(stream);
        ushort width = this.ReadUInt16LE(stream);
        ushort height = this.ReadUInt16LE(stream);
        byte colourDepth = (byte)stream.ReadByte();
        bool topLeft = (stream.ReadByte() & 0x20) != 0;
        stream.Position += IDLength;
        if (colourDepth != 32) throw new Exception("Only 32 bit TGA supported");
        DicomDataSet dataset = args.DataSet;
        dataset.Add(Keyword.Columns, width);
        dataset.Add(Keyword.Rows, height);
        dataset.Add(Keyword.PhotometricInterpretation, "RGB");
        dataset.Add(Keyword.BitsAllocated, 8);
        dataset.Add(Keyword.BitsStored, 8);
        dataset.Add(Keyword.HighBit, 7);
        dataset.Add(Keyword.SamplesPerPixel, 3);
        dataset.Add(Keyword.PlanarConfiguration, 0);
        var data = new byte[width * height * 3];
        int packetLeft = 0;
        bool repeat = false;
        byte c0 = 0, c1 = 0, c2 = 0;
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                // Bottom-up images are flipped. With width 4 and height 3, row 0 column 1 lands at
                // (1 + 2*4)*3 = 27.
                int Offset = (column + ((topLeft ? row : height - row - 1) * width)) * 3;
                bool readPixel = true;
                if (rle)
                {
                    if (packetLeft == 0)
                    {
                        // A header such as 0x83 starts a repeat packet of four pixels: the first
                        // pixel's bytes are read and the next three reuse them, while a raw packet
                        // reads every pixel. Packets carry on across row ends because packetLeft
                        // is kept outside the loops.
                        int header = stream.ReadByte();
                        repeat = (header & 0x80) != 0;
                        packetLeft = (header & 0x7F) + 1;
                    }
                    else readPixel = !repeat;
                    packetLeft--;
                }
                if (readPixel)
                {
                    c0 = (byte)stream.ReadByte();
                    c1 = (byte)stream.ReadByte();
                    c2 = (byte)stream.ReadByte();
                    stream.ReadByte();
                }
                // Pixels are stored blue, green, red, so the order is reversed into RGB.
                data[Offset + 2] = c0;
                data[Offset + 1] = c1;
                data[Offset + 0] = c2;
            }
        }

        dataset.Add(WelroVo.Enums.Keyword.PixelData, data);
        return true;
    }

    public ushort ReadUInt16LE(Stream stream)
    {
        return (ushort)(stream.ReadByte() + (stream.ReadByte() * 256));
    }

    public object LockObject()
    {
        return this;
    }
}
