/*
 * Imports a raw grey-level image whose ASCII header line, ended by a line feed, gives the format
 * tags, sign, bit depth, width and height. The header becomes monochrome image attributes in the
 * data set. The following bytes are read as pixel data only when ImportPixelData is set, and
 * 2-byte samples are byte-swapped.
 */
using System;
using System.IO;
using System.Text;
using WelroVo.Enums;

namespace WelroVo.Codecs
{
  internal class PGC : IImporter, ICodecBase
  {

    public object LockObject() => this;

    public bool Import(ImportArguments args)
    {
      StringBuilder sb = new StringBuilder();

      int b;
      // Reading one byte at a time up to the line feed leaves the stream at the first pixel byte.
      // Reaching the end of the stream first throws.
      while ((b = args.SourceStream.ReadByte()) != 0x0A)
      {
        if (b < 0)
          throw new EndOfStreamException();
        sb.Append(Encoding.ASCII.GetString(new byte[] { (byte)b }));
      }

      string[] ss = sb.ToString().Split(new char[] { ' ', '\t' });
      int i = 0;

      if (ss[i++] != "PG")
        throw new DicomException(522);

      if (ss[i++] != "ML")
        throw new DicomException(523);

      bool Signed = false;
      // A '+' or an empty token, which consecutive separators produce, is skipped once before an
      // optional '-' that marks signed data.
      if (ss[i] == "+")
        i++;
      else if (ss[i] == "")
        i++;

      if (ss[i] == "-")
      {
        Signed = true;
        i++;
      }

      int Bits = int.Parse(ss[i++]);
      // A negative bit count also marks signed data. int.MinValue is rejected because negating it
      // overflows.
      if (Bits < 0)
      {
        if (Bits == int.MinValue)
          throw new InvalidDataException();
        Bits = -Bits;
        Signed = true;
      }
      if (Bits < 1 || Bits > 32)
        throw new InvalidDataException();

      int Width, Height;
      Width = int.Parse(ss[i++]);
      Height = int.Parse(ss[i++]);
      if (Width < 0 || Height < 0)
        throw new InvalidDataException();

      args.DataSet.Add(Keyword.SamplesPerPixel, 1);
      args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
      args.DataSet.Add(Keyword.Rows, Height);
      args.DataSet.Add(Keyword.Columns, Width);
      // Bits 12 gives n 2, BitsAllocated 16, HighBit 11, WindowWidth 4095 and, when unsigned,
      // WindowCenter 2048.
      int n = (Bits + 7) / 8;
      args.DataSet.Add(Keyword.BitsAllocated, n * 8);
      args.DataSet.Add(Keyword.BitsStored, Bits);
      args.DataSet.Add(Keyword.HighBit, Bits - 1);
      args.DataSet.Add(Keyword.PixelRepresentation, Signed ? 1 : 0);
      args.DataSet.Add(Keyword.WindowWidth, (1 << Bits) - 1);
      args.DataSet.Add(Keyword.WindowCenter, Signed ? 0 : 1 << (Bits - 1));

      if (args.ImportPixelData)
      {
        // The size is computed as a long so that large dimensions cannot wrap. The limit leaves
        // room for rounding up to an even length.
        long RequiredBytes = (long)Width * Height * n;
        if (RequiredBytes > int.MaxValue - 1)
          throw new InvalidDataException();
        if (args.SourceStream.CanSeek && RequiredBytes > args.SourceStream.Length - args.SourceStream.Position)
          throw new EndOfStreamException();
        int TotalBytes = (int)RequiredBytes;
        // The buffer gets an even length for DICOM, so 5 bytes become 6 with a zero pad.
        byte[] px = Utils.NewByte((TotalBytes + 1) & ~1);

        int Offset = 0;
        // Read may return fewer bytes than asked, so the loop repeats until the buffer is filled.
        while (Offset < TotalBytes)
        {
          int r = args.SourceStream.Read(px, Offset, TotalBytes - Offset);
          if (r <= 0)
            throw new EndOfStreamException();
          Offset += r;
        }

        if (n == 2)
        {
          // Swaps the two bytes of each 16-bit sample; other widths are stored as read.
          for (int j = 0; j < (TotalBytes / 2); j++)
          {
            byte t = px[j * 2];
            px[j * 2] = px[j * 2 + 1];
            px[j * 2 + 1] = t;
          }
        }

        args.DataSet.Add(Keyword.PixelData, px);
      }

      return true;
    }
  }
}
