/*
 * Decodes and encodes lossless (SOF3) JPEG scans on top of JPEG_Base, which supplies the header
 * fields, Huffman tables, bit input and output, and the sample arrays used here. Decoding runs
 * ReadDataStream, then ReadScan, then one DecodeOneRowByte or DecodeOneRowWord call per row. Each
 * sample is a Huffman-coded difference added to a prediction built from its left, upper and
 * upper-left neighbours according to Psv, and restart markers are handled between rows. Encoding
 * runs Write, which fills the component arrays in Setup, writes the markers and then calls
 * EncodeOneRowByte or EncodeOneRowWord per row; FindBestPsv can pick the predictor beforehand by
 * pricing each one through CountDataStream. ReadWrapper may decode a 16-bit image twice, once with
 * signed predictors, and keep the result with the narrower sample range.
 */
using System;
using System.Text;

namespace WelroVo.InternalCodecs.JPEG
{
  class JPEG_Lossless : JPEG_Base
  {

    /// <summary>
    /// When true, Psv reports predictors 5 to 7 as 15 to 17, which DecodeOneRowWord evaluates with
    /// neighbours read as signed 16-bit values; ReadWrapper sets it before its second decoding
    /// pass.
    /// </summary>
    internal bool SignedPsv = false;

    /// <summary>
    /// Reading constructor: the stream holds the JPEG data and decoded samples go into OutputArray.
    /// </summary>
    public JPEG_Lossless(System.IO.Stream inputStream, Array OutputArray, ReadBehaviours ReadBehaviour) : base(inputStream, OutputArray, ReadBehaviour)
    {
    }


    /// <summary>
    /// Writing constructor: samples come from InputArray and the encoded JPEG goes to outputStream.
    /// </summary>
    public JPEG_Lossless(Array InputArray, System.IO.Stream outputStream, WriteBehaviours WriteBehaviour) : base(InputArray, outputStream, WriteBehaviour)
    {
    }


    #region Properties

    /// <summary>
    /// Predictor selection value, kept in the scan's Ss field. The getter adds 10 for predictors 5
    /// and up once SignedPsv is set, so Ss 6 reads as 16 while Ss 3 stays 3. The setter stores the
    /// value as given, so writing back 15 to 17 would put it in Ss and the getter would add 10
    /// again.
    /// </summary>
    public byte Psv
    {
      get
      {
        return (byte)(Ss + ((SignedPsv && Ss >= 5) ? 10 : 0));
      }

      set
      {
        Ss = value;
      }
    }


    /// <summary>
    /// Only the lossless Huffman frame marker SOF3 is accepted by this class.
    /// </summary>
    protected override JpegMarker[] ExpectedSOF
    {
      get
      {
        return new JpegMarker[1] { JpegMarker.M_SOF3 };
      }
    }

    #endregion

    #region Read Functions

    /// <summary>
    /// Entry point for decoding. With CheckForBadCompression on and no signed pass yet, a predictor
    /// of 5 to 7 and a precision above 8 bits, it decodes twice, unsigned and signed, and keeps
    /// whichever output has the smaller sample range; that path always returns true. Otherwise it
    /// returns the result of a single Read(false).
    /// </summary>
    public Boolean ReadWrapper()
    {
      if (WelroVo.Codecs.JpegLossless.CheckForBadCompression && !SignedPsv)
      {
        // Psv and P are tested after this pass, and the stream is rewound so the next read starts
        // from its first byte.
        Read(true);
        inputReader.Position = 0;

        if (Psv >= 5 && P > 8)
        {
          // First full decode with the unsigned predictors; its range (max minus min) becomes the
          // baseline.
          Read(false);
          int max = FindMinAndMax();
          inputReader.Position = 0;

          // The finished flag is cleared so Read runs again, and setting SignedPsv makes Psv
          // report 15 to 17 for the second pass.
          finished = false;
          SignedPsv = true;
          // OUTPUT keeps the unsigned result; the signed pass decodes into a fresh array of the
          // same length so the two can be compared.
          ushort[] OUTPUT = OutputShortArray;
          OutputShortArray = new ushort[OUTPUT.Length];

          Read(false);

          // The signed result replaces the first only if its range is strictly smaller; BlockCopy
          // counts bytes, two per ushort. OUTPUT then holds the kept result.
          if (FindMinAndMax() < max)
            Buffer.BlockCopy(OutputShortArray, 0, OUTPUT, 0, OutputShortArray.Length * 2);

          return true;
        }
      }

      return Read(false);
    }


    /// <summary>
    /// Returns the spread of OutputShortArray, max minus min: samples 100, 4000 and 250 give 3900.
    /// </summary>
    private int FindMinAndMax()
    {
      int max = Int32.MinValue;
      int min = Int32.MaxValue;

      ushort[] array = OutputShortArray;
      int i = 0;
      while (i < array.Length)
      {
        var temp = array[i];
        max = Math.Max(max, (int)temp);
        min = Math.Min(min, (int)temp);
        i++;
      }

      return max - min;
    }

    #endregion

    #region Write Functions

    /// <summary>
    /// Setup runs first so the frame and scan component arrays are filled before any marker is
    /// written; the scan then covers components 0 to Ns-1 in a single interleaved pass.
    /// </summary>
    public void Write()
    {
      Setup();
      WriteSOIAndComments();

      WriteSOF();

      WriteDHT();

      WriteSOS(0, (byte)(Ns - 1));
      WriteDataStream(0);
      WriteEOI(true);
    }

    /// <summary>
    /// Encodes all samples row by row. Samples are interleaved, so one row holds IP = Ns * X
    /// values; hInterval Ns steps to the same component of the left pixel and vInterval IP to the
    /// pixel above. The first row uses predictor 1 and starts each component from 1 &lt;&lt; (P -
    /// 1), 128 for P = 8; later rows use Psv and start from the first pixel of the row above.
    /// </summary>
    protected override void WriteDataStream(byte c)
    {
      int NN = Ns;
      int IP = Ns * X;

      ushort[] present = Utils.NewUshort(Ns);
      // Indexed by scan component; each gets the DC Huffman table its Td entry names.
      HuffmanTable[] table = new HuffmanTable[4];

      for (int i = 0; i < Ns; i++)
      {
        table[i] = DCHuffmanTables[Td[i]];
        present[i] = (ushort)(1 << (P - 1));
      }

      // 16-bit input is used when InputShortArray is set, otherwise the 8-bit InputByteArray.
      if (InputShortArray != null)
      {
        EncodeOneRowWord(table, IP, 0, NN, IP, 1, present);

        for (int y = 1; y < Y; y++)
        {
          // The first pixel of a row is predicted from the pixel directly above it, the first Ns
          // samples of the previous row.
          for (int z = 0; z < Ns; z++)
            present[z] = InputShortArray[((y - 1) * IP) + z];

          EncodeOneRowWord(table, IP, y * IP, NN, IP, Psv, present);
        }
      }
      else
      {
        EncodeOneRowByte(table, IP, 0, NN, IP, 1, present);

        for (int y = 1; y < Y; y++)
        {
          for (int z = 0; z < Ns; z++)
            present[z] = InputByteArray[((y - 1) * IP) + z];

          EncodeOneRowByte(table, IP, y * IP, NN, IP, Psv, present);
        }
      }

      FlushOutput(65535);
    }


    /// <summary>
    /// Walks the samples exactly as WriteDataStream does, but instead of emitting codes it counts,
    /// per component, how often each difference category given by HuffmanTable.numBits occurs under
    /// predictor countpsv. Differences are wrapped to 16 bits before lookup. Each histogram has 257
    /// entries, of which FindBestPsv reads 0 to 16.
    /// </summary>
    internal int[][] CountDataStream(byte countpsv)
    {
      int NN = Ns;
      int IP = Ns * X;

      ushort[] present = Utils.NewUshort(Ns);
      int[][] diffs = new int[Ns][];

      for (int z = 0; z < Ns; z++)
      {
        diffs[z] = Utils.NewInt(257L);
        present[z] = (ushort)(1 << (P - 1));
      }

      if (InputShortArray != null)
      {
        CountOneRowWord(diffs, IP, 0, NN, IP, 1, present);

        for (int y = 1; y < Y; y++)
        {
          for (int z = 0; z < Ns; z++)
            present[z] = InputShortArray[((y - 1) * IP) + z];

          CountOneRowWord(diffs, IP, y * IP, NN, IP, countpsv, present);
        }
      }
      else
      {
        CountOneRowByte(diffs, IP, 0, NN, IP, 1, present);

        for (int y = 1; y < Y; y++)
        {
          for (int z = 0; z < Ns; z++)
            present[z] = InputByteArray[((y - 1) * IP) + z];

          CountOneRowByte(diffs, IP, y * IP, NN, IP, countpsv, present);
        }
      }
      return diffs;
    }

    /// <summary>
    /// Builds a default lossless layout: each frame component gets an id equal to its index, 1x1
    /// sampling and quantisation table 0, and scan slot j refers to component j with DC table j and
    /// AC table 0, for j up to Nf.
    /// </summary>
    protected void Setup()
    {
      FrameType = JpegMarker.M_SOF3;

      C = Utils.NewByte(Nf);
      H = Utils.NewByte(Nf);
      V = Utils.NewByte(Nf);
      Tq = Utils.NewByte(Nf);

      for (byte i = 0; i < Nf; i++)
      {
        C[i] = i;
        H[i] = 1;
        V[i] = 1;
        Tq[i] = 0;
      }

      Cs = Utils.NewByte(Ns);
      Td = Utils.NewByte(Ns);
      Ta = Utils.NewByte(Ns);

      for (byte j = 0; j < Nf; j++)
      {
        Cs[j] = j;
        Td[j] = j;
        Ta[j] = 0;
      }
    }

    /// <summary>
    /// Picks the predictor among 1 to 4 giving the smallest estimated scan size. For each it counts
    /// difference categories, builds an optimised Huffman table from the counts and sums count ×
    /// (code length + category), since a category-n difference takes its code plus n extra bits.
    /// Example: 100 differences of category 3 with a 4-bit code cost 100 × 7 = 700 bits.
    /// </summary>
    public byte FindBestPsv()
    {

      int Small = Int32.MaxValue;
      byte psv = 0;
      // This local hides the Psv property, so the scan's Ss is left alone while predictors are
      // tried.
      byte Psv = 1;
      while (Psv <= 4)
      {
        int i;
        int j = 0;
        int[][] Diffs = CountDataStream(Psv);

        for (i = 0; i < Ns; i++)
        {
          byte[] lengths;
          byte[] huffval;
          // Diffs[i] is read again below for the cost sum, so a copy is handed to the optimiser.
          HuffmanTable.HuffmanTableOptimise((int[])Diffs[i].Clone(), out lengths, out huffval);
          // temp[n] serves below as the code length for category n.
          byte[] temp = HuffmanTable.MakeLengthTable(lengths, huffval);

          for (int n = 0; n <= 16; n++)
            j += Diffs[i][n] * (temp[n] + n);
        }

        // Strict comparison: on equal cost the earlier, smaller predictor is kept.
        if (Small > j)
        {
          Small = j;
          psv = Psv;
        }

        Psv++;
      }

      return psv;
    }


    #endregion

    #region Read Functions

    /// <summary>
    /// Decodes one scan into the output arrays. When the scan holds every frame component in frame
    /// order, or the frame has one component, samples go straight to the output; otherwise they are
    /// decoded into a temporary Ns-interleaved buffer and then moved to their frame positions. A
    /// nonzero point transform Al is undone at the end by shifting samples left.
    /// </summary>
    protected override void ReadDataStream()
    {
      bool counter = true;

      byte[] OutputBytes = null;
      ushort[] OutputShorts = null;

      // The output is interleaved with Nf samples per pixel, so a scan with fewer components
      // cannot be decoded into it directly.
      if (Ns < Nf)
      {
        counter = false;
      }
      else if (Nf > 1)
      {
        // Components must match position by position; the same set in another order still goes
        // through the temporary buffer.
        for (int j = 0; j < Ns; j++)
        {
          if (Cs[j] != C[j])
            counter = false;
        }
      }

      if (counter)
      {
        OutputBytes = OutputByteArray;
        OutputShorts = OutputShortArray;
      }
      else if (OutputShortArray != null)
      {
        // The temporary buffer follows the output type: 16-bit when OutputShortArray exists, 8-bit
        // otherwise.
        OutputShorts = Utils.NewUshort(X * Y * Ns);
      }
      else
      {
        OutputBytes = Utils.NewByte(X * Y * Ns);
      }

      ReadScan(OutputBytes, OutputShorts);

      // Scatter step: scan component j is stored at offset count inside each Nf-sample pixel,
      // where count is the frame index whose id equals Cs[j]. With Nf = 3 and a scan of the
      // component at frame index 2, temp sample i goes to output index 3i + 2.
      if (!counter)
      {
        for (int j = 0; j < Ns; j++)
        {
          int count = -1;
          // If ids repeat in C, the last matching frame index wins.
          for (int f = 0; f < Nf; f++)
          {
            if (C[f] == Cs[j])
              count = f;
          }

          // A scan component whose id matches no frame component is dropped.
          if (count == -1)
            continue;

          if (OutputShortArray != null)
          {
            for (int i = 0; i < X * Y; i++)
              OutputShortArray[i * Nf + count] = OutputShorts[i * Ns + j];
          }
          else
          {
            for (int i = 0; i < X * Y; i++)
              OutputByteArray[i * Nf + count] = OutputBytes[i * Ns + j];
          }
        }
      }

      // Undoes the point transform: with Al = 2 a decoded 37 becomes 148. The first X*Y*Ns entries
      // are shifted, and the result wraps within the element type.
      if (Al != 0)
      {
        if (OutputShortArray != null)
        {
          for (int j = 0; j < X * Y * Ns; j++)
            OutputShortArray[j] <<= Al;
        }
        else
        {
          for (int j = 0; j < X * Y * Ns; j++)
            OutputByteArray[j] <<= Al;
        }
      }
    }

    /// <summary>
    /// Decodes every row of the scan into whichever destination array is non-null. T = Ns*X is both
    /// the sample count per row and the step to the row above, and A = Ns is the step to the left
    /// pixel. The first row and each row after a restart start from 1 &lt;&lt; (P - Al - 1), 2048
    /// for P = 12 and Al = 0, and use predictor 1; other rows start from the first pixel of the row
    /// above and use Psv.
    /// </summary>
    protected void ReadScan(byte[] DestinationByteArray, ushort[] DestinationShortArray)
    {
      int A = Ns;
      int T = Ns * X;
      ushort[] R = Utils.NewUshort(Ns);
      byte PSV;

      HuffmanTable[] tab = new HuffmanTable[4];
      // reset starts true so the first row takes the midpoint start value; afterwards each row
      // decode sets it when a restart marker was handled at that row's end.
      reset = true;
      for (int i = 0; i < Ns; i++)
        tab[i] = DCHuffmanTables[Td[i]];

      UsedBits(0);
      // The first row, and each row after a restart, uses predictor 1. Other rows use Psv.
      PSV = 1;

      if (DestinationShortArray != null)
      {
        for (int i = 0; i < Y; i++)
        {
          for (int j = 0; j < Ns; j++)
            R[j] = reset ? (ushort)(1 << (P - Al - 1)) : DestinationShortArray[((i - 1) * T) + j];

          // The last row is flagged so no restart marker is expected after it.
          DecodeOneRowWord(DestinationShortArray, tab, T, i * T, A, T, PSV, R, i == Y - 1);
          // Predictor for the next row: back to 1 right after a restart, otherwise Psv.
          PSV = reset ? (byte)1 : Psv;
        }
      }
      else
      {
        for (int i = 0; i < Y; i++)
        {
          for (int j = 0; j < Ns; j++)
            R[j] = reset ? (ushort)(1 << (P - Al - 1)) : DestinationByteArray[((i - 1) * T) + j];

          DecodeOneRowByte(DestinationByteArray, tab, T, i * T, A, T, PSV, R, i == Y - 1);
          PSV = reset ? (byte)1 : Psv;
        }
      }
    }

    /// <summary>
    /// Decodes one row of 8-bit samples: each is prediction plus decoded difference, truncated to a
    /// byte, so 250 plus 10 stores 4. The first pixel uses PredictorArray and the rest use the PSV
    /// neighbour formula. Single-component scans take a path that keeps the left sample in a local
    /// and uses GetDCHuffValueFast when the table's MaxCodeAndData is at most 16. After the row
    /// MCUCount has grown by N and a due restart is handled.
    /// </summary>
    private void DecodeOneRowByte(byte[] DestinationByteArray, HuffmanTable[] H, int N, int OutputPosition, int hInterval, int vInterval, byte PSV, ushort[] PredictorArray, Boolean LastRow)
    {
      HuffmanTable table = H[0];

      // With one component hInterval is 1, so the left neighbour is the previous sample and a
      // local can hold it instead of rereading the array.
      if ((Ns == 1) && (hInterval == 1))
      {
        if (table.MaxCodeAndData <= 16)
        {
          byte prior;
          byte Rb;

          Rb = (byte)(PredictorArray[0] + GetDCHuffValueFast(table));
          DestinationByteArray[OutputPosition++] = Rb;
          MCUCount++;

          // Neighbours: prior is the left sample, OutputPosition - vInterval the one above,
          // OutputPosition - 1 - vInterval the upper-left.
          switch (PSV)
          {
            #region PSV cases

            case 1:
              prior = Rb;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValueFast(table);
                DestinationByteArray[OutputPosition] = (byte)(prior + x);
                prior = (byte)(prior + x);
                OutputPosition++;
              }
              break;

            // Predictor 2 is the sample above, so prior is not needed.
            case 2:
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValueFast(table);
                DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - vInterval] + x);
                OutputPosition++;
              }
              break;

            // Predictor 3 is the upper-left sample, since hInterval is 1 here.
            case 3:
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValueFast(table);
                DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - hInterval - vInterval] + x);
                OutputPosition++;
              }
              break;

            // Predictor 4 is left + above - upper-left, computed in int and then truncated to a
            // byte.
            case 4:
              prior = Rb;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValueFast(table);
                DestinationByteArray[OutputPosition] = (byte)(prior + DestinationByteArray[OutputPosition - vInterval] - DestinationByteArray[OutputPosition - 1 - vInterval] + x);
                prior = DestinationByteArray[OutputPosition];
                OutputPosition++;
              }
              break;

            // Predictor 5 is left plus half of (above - upper-left); the shift acts on a signed
            // int, so -3 >> 1 gives -2.
            case 5:
              prior = Rb;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValueFast(table);
                DestinationByteArray[OutputPosition] = (byte)(prior + ((DestinationByteArray[OutputPosition - vInterval] - DestinationByteArray[OutputPosition - 1 - vInterval]) >> 1) + x);
                prior = DestinationByteArray[OutputPosition];
                OutputPosition++;
              }
              break;

            // Predictor 6 is above plus half of (left - upper-left).
            case 6:
              prior = Rb;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValueFast(table);
                DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - vInterval] + ((prior - DestinationByteArray[OutputPosition - 1 - vInterval]) >> 1) + x);
                prior = DestinationByteArray[OutputPosition];
                OutputPosition++;
              }
              break;

            // Predictor 7 is the average of left and above rounded down: 7 and 10 give 8.
            case 7:
              prior = Rb;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValueFast(table);
                DestinationByteArray[OutputPosition] = (byte)(((prior + DestinationByteArray[OutputPosition - vInterval]) >> 1) + x);
                prior = DestinationByteArray[OutputPosition];
                OutputPosition++;
              }
              break;

              #endregion
          }
        }
        else
        {
          // Same predictors as the branch above, but each difference is read through
          // GetDCHuffValue.
          byte prior;
          byte perfectregret;

          perfectregret = (byte)(PredictorArray[0] + GetDCHuffValue(table));
          DestinationByteArray[OutputPosition++] = perfectregret;
          MCUCount++;

          switch (PSV)
          {
            #region PSV cases

            case 1:
              prior = perfectregret;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValue(table);
                DestinationByteArray[OutputPosition] = (byte)(prior + x);
                prior = (byte)(prior + x);
                OutputPosition++;
              }
              break;

            case 2:
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValue(table);
                DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - vInterval] + x);
                OutputPosition++;
              }
              break;

            case 3:
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValue(table);
                DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - hInterval - vInterval] + x);
                OutputPosition++;
              }
              break;

            case 4:
              prior = perfectregret;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValue(table);
                DestinationByteArray[OutputPosition] = (byte)(prior + DestinationByteArray[OutputPosition - vInterval] - DestinationByteArray[OutputPosition - 1 - vInterval] + x);
                prior = DestinationByteArray[OutputPosition];
                OutputPosition++;
              }
              break;

            case 5:
              prior = perfectregret;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValue(table);
                DestinationByteArray[OutputPosition] = (byte)(prior + ((DestinationByteArray[OutputPosition - vInterval] - DestinationByteArray[OutputPosition - 1 - vInterval]) >> 1) + x);
                prior = DestinationByteArray[OutputPosition];
                OutputPosition++;
              }
              break;

            case 6:
              prior = perfectregret;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValue(table);
                DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - vInterval] + ((prior - DestinationByteArray[OutputPosition - 1 - vInterval]) >> 1) + x);
                prior = DestinationByteArray[OutputPosition];
                OutputPosition++;
              }
              break;

            case 7:
              prior = perfectregret;
              for (int c = 1; c < N; c++)
              {
                ushort x = GetDCHuffValue(table);
                DestinationByteArray[OutputPosition] = (byte)(((prior + DestinationByteArray[OutputPosition - vInterval]) >> 1) + x);
                prior = DestinationByteArray[OutputPosition];
                OutputPosition++;
              }
              break;
              #endregion
          }
        }
      }
      else
      {
        // Multi-component path: the first Ns samples each use their own table and start value;
        // later samples cycle tables with c % Ns, and neighbours lie hInterval (one pixel, Ns
        // samples) to the left and vInterval (one row) above.
        for (int c = 0; c < Ns; c++)
          DestinationByteArray[OutputPosition++] = (byte)(PredictorArray[c] + GetDCHuffValue(H[c]));

        MCUCount++;

        switch (PSV)
        {
          #region PSV cases

          // Predictors 1 to 7 follow the same formulas as the single-component path, with left at
          // OutputPosition - hInterval.
          case 1:
            for (int c = Ns; c < N; c++)
            {
              ushort x = GetDCHuffValue(H[c % Ns]);
              DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - hInterval] + x);
              OutputPosition++;
            }
            break;

          case 2:
            for (int c = Ns; c < N; c++)
            {
              ushort x = GetDCHuffValue(H[c % Ns]);
              DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - vInterval] + x);
              OutputPosition++;
            }
            break;

          case 3:
            for (int c = Ns; c < N; c++)
            {
              ushort x = GetDCHuffValue(H[c % Ns]);
              DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - hInterval - vInterval] + x);
              OutputPosition++;
            }
            break;

          case 4:
            for (int c = Ns; c < N; c++)
            {
              ushort x = GetDCHuffValue(H[c % Ns]);
              DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - hInterval] + DestinationByteArray[OutputPosition - vInterval] - DestinationByteArray[OutputPosition - hInterval - vInterval] + x);
              OutputPosition++;
            }
            break;

          case 5:
            for (int c = Ns; c < N; c++)
            {
              ushort x = GetDCHuffValue(H[c % Ns]);
              DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - hInterval] + ((DestinationByteArray[OutputPosition - vInterval] - DestinationByteArray[OutputPosition - hInterval - vInterval]) >> 1) + x);
              OutputPosition++;
            }
            break;

          case 6:
            for (int c = Ns; c < N; c++)
            {
              ushort x = GetDCHuffValue(H[c % Ns]);
              DestinationByteArray[OutputPosition] = (byte)(DestinationByteArray[OutputPosition - vInterval] + ((DestinationByteArray[OutputPosition - hInterval] - DestinationByteArray[OutputPosition - hInterval - vInterval]) >> 1) + x);
              OutputPosition++;
            }
            break;

          case 7:
            for (int c = Ns; c < N; c++)
            {
              ushort x = GetDCHuffValue(H[c % Ns]);
              DestinationByteArray[OutputPosition] = (byte)(((DestinationByteArray[OutputPosition - hInterval] + DestinationByteArray[OutputPosition - vInterval]) >> 1) + x);
              OutputPosition++;
            }
            break;
            #endregion
        }
      }

      // With the increment after the first pixel, MCUCount rises by N per row. A restart is due
      // when Ri is nonzero and the count is a multiple of Ri, never after the last row, so
      // restarts are only recognised at row ends.
      MCUCount += N - 1;
      this.reset = Ri != 0 && MCUCount % Ri == 0 && !LastRow;
      // The expected restart marker number cycles 0 to 7: with Ri = 512 and N = 512 it is 0 after
      // row 1, 7 after row 8 and 0 again after row 9.
      if (reset)
        HandleRST(((MCUCount / Ri) - 1) % 8);
    }

    /// <summary>
    /// 16-bit form of the multi-component path in DecodeOneRowByte, with results truncated to
    /// ushort so sums wrap mod 65536. Besides predictors 1 to 7 it handles 15, 16 and 17, which Psv
    /// yields for 5, 6 and 7 once SignedPsv is set.
    /// </summary>
    private void DecodeOneRowWord(ushort[] DestinationShortArray, HuffmanTable[] H, int N, int OutputPosition, int hInterval, int vInterval, byte PSV, ushort[] PredictorArray, Boolean LastRow)
    {
      for (int c = 0; c < Ns; c++)
      {
        ushort x = GetDCHuffValue(H[c]);
        DestinationShortArray[OutputPosition++] = (ushort)(PredictorArray[c] + x);
      }
      MCUCount++;

      switch (PSV)
      {
        #region PSV cases

        case 1:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)(DestinationShortArray[OutputPosition - hInterval] + x);
            OutputPosition++;
          }
          break;

        case 2:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)(DestinationShortArray[OutputPosition - vInterval] + x);
            OutputPosition++;
          }
          break;

        case 3:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)(DestinationShortArray[OutputPosition - hInterval - vInterval] + x);
            OutputPosition++;
          }
          break;

        case 4:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)(DestinationShortArray[OutputPosition - hInterval] + DestinationShortArray[OutputPosition - vInterval] - DestinationShortArray[OutputPosition - hInterval - vInterval] + x);
            OutputPosition++;
          }
          break;

        case 5:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)(DestinationShortArray[OutputPosition - hInterval] + ((DestinationShortArray[OutputPosition - vInterval] - DestinationShortArray[OutputPosition - hInterval - vInterval]) >> 1) + x);
            OutputPosition++;
          }
          break;

        case 6:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)(DestinationShortArray[OutputPosition - vInterval] + ((DestinationShortArray[OutputPosition - hInterval] - DestinationShortArray[OutputPosition - hInterval - vInterval]) >> 1) + x);
            OutputPosition++;
          }
          break;

        case 7:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)(((DestinationShortArray[OutputPosition - hInterval] + DestinationShortArray[OutputPosition - vInterval]) >> 1) + x);
            OutputPosition++;
          }
          break;

        // Signed form of predictor 5: neighbours are read as short, so values of 32768 and up
        // count as negative. With above 65535 and upper-left 1 the half-difference is (-1 - 1) >>
        // 1 = -1 here, against 65534 >> 1 = 32767 in case 5.
        case 15:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)((short)DestinationShortArray[OutputPosition - hInterval] + (((short)DestinationShortArray[OutputPosition - vInterval] - (short)DestinationShortArray[OutputPosition - hInterval - vInterval]) >> 1) + x);
            OutputPosition++;
          }
          break;

        // Signed form of predictor 6, with left and above swapping roles relative to case 15.
        case 16:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            DestinationShortArray[OutputPosition] = (ushort)((short)DestinationShortArray[OutputPosition - vInterval] + (((short)DestinationShortArray[OutputPosition - hInterval] - (short)DestinationShortArray[OutputPosition - hInterval - vInterval]) >> 1) + x);
            OutputPosition++;
          }
          break;

        // Signed form of predictor 7: left 65535 and above 1 average to 0 here, against 32768 in
        // case 7.
        case 17:
          for (int c = Ns; c < N; c++)
          {
            ushort x = GetDCHuffValue(H[c % Ns]);
            short a = (short)DestinationShortArray[OutputPosition - hInterval];
            short b = (short)DestinationShortArray[OutputPosition - vInterval];
            short y = (short)((a + b) >> 1);

            DestinationShortArray[OutputPosition] = (ushort)(y + x);
            OutputPosition++;
          }
          break;
          #endregion
      }
      MCUCount += N - 1;
      this.reset = Ri != 0 && MCUCount % Ri == 0 && !LastRow;
      if (reset)
        HandleRST(((MCUCount / Ri) - 1) % 8);
    }

    #endregion

    #region Encoding and Counting

    /// <summary>
    /// Encodes one row of 8-bit samples by writing each sample's difference from its prediction,
    /// the inverse of the decode formulas. Differences are taken in int and cast to ushort, so -2
    /// is written as 65534. The first Ns samples are measured against PredictorArray, the rest by
    /// the PSV neighbour formula with hInterval = Ns and vInterval one row.
    /// </summary>
    private void EncodeOneRowByte(HuffmanTable[] H, int N, int InputPosition, int hInterval, int vInterval, byte PSV, ushort[] PredictorArray)
    {
      for (int c = 0; c < Ns; c++)
        PutDCHuffValue(H[c], (ushort)(InputByteArray[InputPosition++] - PredictorArray[c]));

      switch (PSV)
      {
        #region PSV cases

        case 1:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputByteArray[InputPosition] - InputByteArray[InputPosition - hInterval]));
            InputPosition++;
          }
          break;

        case 2:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputByteArray[InputPosition] - InputByteArray[InputPosition - vInterval]));
            InputPosition++;
          }
          break;

        case 3:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputByteArray[InputPosition] - InputByteArray[InputPosition - hInterval - vInterval]));
            InputPosition++;
          }
          break;

        case 4:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputByteArray[InputPosition] - (InputByteArray[InputPosition - hInterval] + InputByteArray[InputPosition - vInterval] - InputByteArray[InputPosition - hInterval - vInterval])));
            InputPosition++;
          }
          break;

        case 5:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputByteArray[InputPosition] - (InputByteArray[InputPosition - hInterval] + ((InputByteArray[InputPosition - vInterval] - InputByteArray[InputPosition - hInterval - vInterval]) >> 1))));
            InputPosition++;
          }
          break;

        case 6:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputByteArray[InputPosition] - (InputByteArray[InputPosition - vInterval] + ((InputByteArray[InputPosition - hInterval] - InputByteArray[InputPosition - hInterval - vInterval]) >> 1))));
            InputPosition++;
          }
          break;

        case 7:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputByteArray[InputPosition] - ((InputByteArray[InputPosition - hInterval] + InputByteArray[InputPosition - vInterval]) >> 1)));
            InputPosition++;
          }
          break;
          #endregion
      }
    }

    /// <summary>
    /// Same scheme as EncodeOneRowByte over InputShortArray; differences wrap mod 65536, so 3 minus
    /// 65535 is written as 4.
    /// </summary>
    private void EncodeOneRowWord(HuffmanTable[] H, int N, int InputPosition, int hInterval, int vInterval, byte PSV, ushort[] PredictorArray)
    {
      for (int c = 0; c < Ns; c++)
        PutDCHuffValue(H[c], (ushort)(InputShortArray[InputPosition++] - PredictorArray[c]));

      switch (PSV)
      {
        #region PSV cases

        case 1:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputShortArray[InputPosition] - InputShortArray[InputPosition - hInterval]));
            InputPosition++;
          }
          break;

        case 2:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputShortArray[InputPosition] - InputShortArray[InputPosition - vInterval]));
            InputPosition++;
          }
          break;

        case 3:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputShortArray[InputPosition] - InputShortArray[InputPosition - hInterval - vInterval]));
            InputPosition++;
          }
          break;

        case 4:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputShortArray[InputPosition] - (InputShortArray[InputPosition - hInterval] + InputShortArray[InputPosition - vInterval] - InputShortArray[InputPosition - hInterval - vInterval])));
            InputPosition++;
          }
          break;

        case 5:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputShortArray[InputPosition] - (InputShortArray[InputPosition - hInterval] + ((InputShortArray[InputPosition - vInterval] - InputShortArray[InputPosition - hInterval - vInterval]) >> 1))));
            InputPosition++;
          }
          break;

        case 6:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputShortArray[InputPosition] - (InputShortArray[InputPosition - vInterval] + ((InputShortArray[InputPosition - hInterval] - InputShortArray[InputPosition - hInterval - vInterval]) >> 1))));
            InputPosition++;
          }
          break;

        case 7:
          for (int c = Ns; c < N; c++)
          {
            PutDCHuffValue(H[c % Ns], (ushort)(InputShortArray[InputPosition] - ((InputShortArray[InputPosition - hInterval] + InputShortArray[InputPosition - vInterval]) >> 1)));
            InputPosition++;
          }
          break;
          #endregion
      }
    }

    /// <summary>
    /// Counting twin of EncodeOneRowByte: the same differences are formed, but each one's numBits
    /// category is tallied into diffs for its component c % Ns instead of being written.
    /// </summary>
    private void CountOneRowByte(int[][] diffs, int N, int InputPosition, int hInterval, int vInterval, byte PSV, ushort[] PredictorArray)
    {
      for (int c = 0; c < Ns; c++)
        diffs[c][(int)HuffmanTable.numBits[(ushort)(InputByteArray[InputPosition++] - PredictorArray[c])]]++;

      switch (PSV)
      {
        #region PSV cases

        case 1:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputByteArray[InputPosition] - InputByteArray[InputPosition - hInterval])]]++;
            InputPosition++;
          }
          break;

        case 2:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputByteArray[InputPosition] - InputByteArray[InputPosition - vInterval])]]++;
            InputPosition++;
          }
          break;

        case 3:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputByteArray[InputPosition] - InputByteArray[InputPosition - hInterval - vInterval])]]++;
            InputPosition++;
          }
          break;

        case 4:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputByteArray[InputPosition] - (InputByteArray[InputPosition - hInterval] + InputByteArray[InputPosition - vInterval] - InputByteArray[InputPosition - hInterval - vInterval]))]]++;
            InputPosition++;
          }
          break;

        case 5:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputByteArray[InputPosition] - (InputByteArray[InputPosition - hInterval] + ((InputByteArray[InputPosition - vInterval] - InputByteArray[InputPosition - hInterval - vInterval]) >> 1)))]]++;
            InputPosition++;
          }
          break;

        case 6:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputByteArray[InputPosition] - (InputByteArray[InputPosition - vInterval] + ((InputByteArray[InputPosition - hInterval] - InputByteArray[InputPosition - hInterval - vInterval]) >> 1)))]]++;
            InputPosition++;
          }
          break;

        case 7:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputByteArray[InputPosition] - ((InputByteArray[InputPosition - hInterval] + InputByteArray[InputPosition - vInterval]) >> 1))]]++;
            InputPosition++;
          }
          break;
          #endregion
      }
    }

    /// <summary>
    /// 16-bit counting twin of EncodeOneRowWord, feeding the histograms CountDataStream returns.
    /// </summary>
    private void CountOneRowWord(int[][] diffs, int N, int InputPosition, int hInterval, int vInterval, byte PSV, ushort[] PredictorArray)
    {
      for (int c = 0; c < Ns; c++)
        diffs[c][(int)HuffmanTable.numBits[(ushort)(InputShortArray[InputPosition++] - PredictorArray[c])]]++;

      switch (PSV)
      {
        #region PSV cases

        case 1:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputShortArray[InputPosition] - InputShortArray[InputPosition - hInterval])]]++;
            InputPosition++;
          }
          break;

        case 2:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputShortArray[InputPosition] - InputShortArray[InputPosition - vInterval])]]++;
            InputPosition++;
          }
          break;

        case 3:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputShortArray[InputPosition] - InputShortArray[InputPosition - hInterval - vInterval])]]++;
            InputPosition++;
          }
          break;

        case 4:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputShortArray[InputPosition] - (InputShortArray[InputPosition - hInterval] + InputShortArray[InputPosition - vInterval] - InputShortArray[InputPosition - hInterval - vInterval]))]]++;
            InputPosition++;
          }
          break;

        case 5:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputShortArray[InputPosition] - (InputShortArray[InputPosition - hInterval] + ((InputShortArray[InputPosition - vInterval] - InputShortArray[InputPosition - hInterval - vInterval]) >> 1)))]]++;
            InputPosition++;
          }
          break;

        case 6:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputShortArray[InputPosition] - (InputShortArray[InputPosition - vInterval] + ((InputShortArray[InputPosition - hInterval] - InputShortArray[InputPosition - hInterval - vInterval]) >> 1)))]]++;
            InputPosition++;
          }
          break;

        case 7:
          for (int c = Ns; c < N; c++)
          {
            diffs[c % Ns][(int)HuffmanTable.numBits[(ushort)(InputShortArray[InputPosition] - ((InputShortArray[InputPosition - hInterval] + InputShortArray[InputPosition - vInterval]) >> 1))]]++;
            InputPosition++;
          }
          break;
          #endregion
      }
    }
    #endregion
  }
}
