/*
 * Decodes and encodes the DICOM RLE layout: a 64-byte header holding a segment count and up to 15
 * segment offsets, followed by PackBits-style segments, one per byte of a sample in each plane.
 * Decompress reads the whole source into memory and fills a byte buffer by writing each segment to
 * every step-th byte. It then copies that buffer into ushort or int destinations. Compress splits
 * samples into bytes and encodes each row with a small run/literal state machine, recording
 * segment offsets in the header as it goes. Both methods handle interleaved and planar layouts
 * through a stride and a plane offset.
 */
using System;
using System.IO;

namespace WelroVo.Codecs
{

  /// <summary>
  /// RLE codec working on one frame at a time.
  ///
  /// Compress and Decompress take objects because we can handle several array
  /// types.
  /// </summary>
  internal class Rle : SimpleCodec
  {
    internal Rle() : base(32, false)
    {

    }

    /// <summary>
    /// States of the encoder's per-row machine: NONE before a row's first byte, RUN while counting
    /// repeats, LIT while gathering differing bytes.
    /// </summary>
    private enum mode
    {
      RUN = 0,
      LIT = 1,
      NONE = 2
    };

    // ----------------------------------------------------------------------------
    // Decompress
    // ----------------------------------------------------------------------------
    public override void Decompress(DecompressionArguments args)
    {
      byte[] input;
      if (args.SourceStream is MemoryStream memoryStream)
      {
        // A MemoryStream is copied whole with ToArray, whatever its Position.
        input = memoryStream.ToArray();
      }
      else
      {
        // Other streams are rewound and read with one Read call sized to the stream length.
        input = Utils.NewByte(args.SourceStream.Length);
        args.SourceStream.Position = 0;
        args.SourceStream.Read(input, 0, (int)args.SourceStream.Length);
      }

      byte[] output;
      // Byte destinations are decoded into directly; any other destination gets a scratch buffer
      // of 2 or 4 bytes per element, which is copied back at the end.
      if (args.DestinationArray is byte[] destinationBytes)
        output = destinationBytes;
      else if (args.DestinationArray is ushort[])
        output = Utils.NewByte(args.DestinationArray.Length * 2);
      else
        output = Utils.NewByte(args.DestinationArray.Length * 4);

      // Bytes per sample, rounded up: 8 bits gives 1, 12 or 16 gives 2, 32 gives 4.
      uint slicePixelSize = (uint)((args.BitsAllocated + 7) / 8);
      uint segmentCount = input.Length >= 4 ? BitConverter.ToUInt32(input, 0) : 0;
      // Bytes in one plane, e.g. 512x512 at 16 bits gives 524288.
      uint PlaneSize = (uint)(args.Size.Width * args.Size.Height * (long)slicePixelSize);

      if (segmentCount > 15 || input.Length < (segmentCount + 1L) * 4)
        throw new DicomException(DicomError.Invalid, "RLE segment count");

      // Normally there is one segment per byte of a sample in each plane. The one accepted
      // exception is a single segment for 2-byte samples, which is decoded as a single byte stream
      // over the whole plane.
      if (segmentCount != args.Planes * (long)slicePixelSize)
      {
        if (segmentCount != 1 || slicePixelSize != 2)
          throw new DicomException(DicomError.Invalid, "RLE segment count");
        slicePixelSize = 1;
        PlaneSize *= 2;
      }

      // E.g. 8-bit RGB gives 3 segments and 3 planes, and 16-bit grey gives 2 segments and 1
      // plane.
      uint planeCount = segmentCount / slicePixelSize;
      // Bytes per sample as the segments hold them, so a single 16-bit segment fills every byte.
      uint sampleBytes = slicePixelSize;

      uint step;
      uint planeOffset;
      // Interleaved: a segment's bytes are one pixel apart and each plane starts sampleBytes
      // further in. Planar: bytes are one sample apart and planes follow each other PlaneSize
      // apart.
      if (args.Planarconfig == 0)
      {
        step = (uint)(args.Planes * (long)sampleBytes);
        planeOffset = sampleBytes;
      }
      else
      {
        step = slicePixelSize;
        planeOffset = PlaneSize;
      }

      // E.g. interleaved 8-bit RGB at 10x10: PlaneSize 100, step 3 and length 300, so a segment
      // writes 100 bytes at positions 0, 3, ..., 297.
      uint segmentLength = PlaneSize * step / slicePixelSize;

      for (var plane = 0; plane < planeCount; plane++)
      {
        for (var segment = 0; segment < slicePixelSize; segment++)
        {
          uint position = 0;
          // Segment 0 writes the sample's last byte, so for 16-bit data segment 0 fills offset 1
          // and segment 1 fills offset 0.
          var offset = (int)(plane * planeOffset + slicePixelSize - segment - 1L);
          // Offset entries follow the count, so segment n of plane p is header entry
          // p*slicePixelSize+n+1.
          var SourceIndex = BitConverter.ToUInt32(input, (int)(plane * slicePixelSize + segment + 1L) * 4);

          while (position < segmentLength && offset + (long)position < output.Length && SourceIndex < input.Length)
          {
            // As a signed byte, 0..127 copies control+1 literal bytes, -1..-127 repeats the next
            // byte, and -128 matches neither branch and is skipped.
            var control = (sbyte)input[SourceIndex++];
            if (control >= 0)
            {
              // literal run of control + 1 bytes
              for (var r = 0; r <= control; r++)
              {
                if (position < segmentLength && offset + (long)position < output.Length && SourceIndex < input.Length)
                {
                  output[offset + position] = input[SourceIndex++];
                  position += step;
                }
              }
            }
            else if (control >= -127)
            {
              // repeated byte, -control + 1 times
              var count = -control;
              // A repeat control at the very end of the input has no value byte, so this segment
              // stops.
              if (SourceIndex >= input.Length)
                break;
              var value = input[SourceIndex++];
              for (var r = 0; r <= count; r++)
              {
                if (position < segmentLength && offset + (long)position < output.Length)
                {
                  output[offset + position] = value;
                  position += step;
                }
              }
            }
          }
        }
      }

      // The raw byte copy means each element takes its bytes in the platform's byte order.
      if (!(args.DestinationArray is byte[]))
        Buffer.BlockCopy(output, 0, args.DestinationArray, 0, output.Length);
    }

    // ----------------------------------------------------------------------------
    // Compress
    // ----------------------------------------------------------------------------
    public override void Compress(CompressionArguments args)
    {
      // Segments per plane, one per byte of a sample; e.g. 16-bit gives 2.
      var segment = (uint)(args.BitsAllocated + 7) / 8;

      byte[] source;
      // Samples are encoded as bytes; anything other than byte[] or ushort[] is treated as int[].
      switch (args.SourceArray)
      {
        case byte[] b:
          source = b;
          break;
        case ushort[] u:
          source = Utils.ConvertUshortArrayToByteArray(u);
          break;
        default:
          source = Utils.ConvertUintArrayToByteArray(args.SourceArray as int[]);
          break;
      }

      // Worst case is two bytes a sample (a lone sample at a row end costs a control byte too),
      // plus the 64-byte header.
      var dest = Utils.RentByteArray((uint)(64 + source.Length * 2));
      var width = args.Size.Width;
      var height = args.Size.Height;
      var DestIndex = 64;
      // The pooled buffer may hold old data; offsets of unused segments must be 0.
      Array.Clear(dest, 0, 64);
      // Header count: planes times bytes per sample, e.g. 3 for 8-bit RGB.
      BitConverter.GetBytes((uint)args.Planes * segment).CopyTo(dest, 0);

      uint stride;
      uint planeStride;
      // The layout rules match Decompress: interleaved bytes are stride apart with planes segment
      // bytes apart, and planar planes are width*height*segment apart.
      if (args.Planarconfig == 0)
      {
        stride = (uint)(args.Planes * (long)segment);
        planeStride = segment;
      }
      else
      {
        stride = segment;
        planeStride = (uint)(width * height * segment);
      }

      for (uint plane = 0; plane < args.Planes; plane++)
      {
        for (uint segmentIndex = 0; segmentIndex < segment; segmentIndex++)
        {
          // segmentIndex 0 starts at the sample's last byte, matching the order Decompress writes
          // back.
          var SourceIndex = plane * planeStride + segment - segmentIndex - 1;
          BitConverter.GetBytes(DestIndex).CopyTo(dest, ((int)(plane * segment + segmentIndex) + 1) * 4);

          // Each row is encoded on its own with fresh state, so no packet crosses a row boundary.
          for (var row = 0; row < height; row++)
          {
            byte last = 0;
            int run = 0;
            mode state = mode.NONE;

            for (var column = 0; column < width; column++)
            {
              var val = source[(int)SourceIndex];
              SourceIndex += stride;

              switch (state)
              {
                case mode.NONE:
                  run = 1;
                  state = mode.RUN;
                  break;
                case mode.RUN:
                  // A repeat extends the run up to 128 bytes, the most control -127 can encode.
                  if (last == val && run <= 127)
                  {
                    run++;
                  }
                  else if (run == 1)
                  {
                    // A differing byte after a single byte turns it into a two-byte literal.
                    state = mode.LIT;
                    run++;
                  }
                  else
                  {
                    // E.g. run 5 is written as control -4 and the byte, and val starts a new run
                    // of 1.
                    dest[DestIndex++] = (byte)(-(run - 1));
                    dest[DestIndex++] = last;
                    run = 1;
                  }
                  break;
                case mode.LIT:
                  // A literal ends when the new byte equals the previous one, so the pair can
                  // start a run, or when it already holds 127 bytes.
                  if (last == val || run > 126)
                  {
                    int count;
                    int next;
                    // E.g. A B C then C: run is 3, so A B are written with control 1 and the pair
                    // C C becomes a run of 2.
                    if (run <= 126)
                    {
                      count = run - 1;
                      next = 2;
                    }
                    else
                    {
                      count = run;
                      next = 1;
                    }
                    state = mode.RUN;
                    dest[DestIndex++] = (byte)(count - 1);
                    if (stride == 1)
                    {
                      // SourceIndex is already past val, so the literal starts run+1 samples back.
                      Array.Copy(source, (int)(SourceIndex - run - 1), dest, DestIndex, count);
                    }
                    else
                    {
                      for (var k = 0; k < count; k++)
                        dest[DestIndex + k] = source[SourceIndex + (k - run - 1) * stride];
                    }
                    DestIndex += count;
                    run = next;
                  }
                  else
                  {
                    run++;
                  }
                  break;
                default:
                  break;
              }
              last = val;
            }

            // The pending packet is flushed at row end; SourceIndex is past the last byte, so a
            // literal starts run samples back.
            switch (state)
            {
              case mode.RUN:
                dest[DestIndex++] = (byte)(-(run - 1));
                dest[DestIndex++] = last;
                break;
              case mode.LIT:
                dest[DestIndex++] = (byte)(run - 1);
                if (stride == 1)
                {
                  Array.Copy(source, (int)(SourceIndex - run), dest, DestIndex, run);
                }
                else
                {
                  for (var k = 0; k < run; k++)
                    dest[DestIndex + k] = source[SourceIndex + (k - run) * stride];
                }
                DestIndex += run;
                break;
              default:
                break;
            }
          }
        }
      }

      // Pads the data to an even length with a 128 byte, which Decompress skips as a no-op
      // control.
      if (DestIndex % 2 != 0)
        dest[DestIndex++] = 128;

      args.DestinationStream.Write(dest, 0, DestIndex);

      // The pooled buffer is returned only after its bytes have been written out.
      Utils.ReturnArray<byte>(dest);
    }
  }
}
