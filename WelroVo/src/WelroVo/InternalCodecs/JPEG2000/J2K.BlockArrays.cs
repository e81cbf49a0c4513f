using System;
using System.Buffers;
using System.Drawing;
using System.Threading.Tasks;
using WelroVo.Internal;

namespace WelroVo.InternalCodecs.JPEG2000
{
    // Process a j2k file, in particular, the headers and contents in order to get at the imagery

    partial class J2K
    {//Decompress a single file

        void IrreversibleIDWT_H(int i, Tile tile, int r, float alpha, float beta, float gamma, float delta, float K, float invK, int dlevel, float[][][,] v, Rectangle AreaB, float[][,] v1, int block) //input LL HL blocks, output L block // Horizontal reverse discrete Wavelet transform
        {
            int qLow1 = tile.Tbx0(i, r, block * 2);					// the q lower bound of the first block
            int qHigh1 = tile.Tbx1(i, r, block * 2);				// the q upper bound of the first block
            int qLow2 = tile.Tbx0(i, r, block * 2 + 1);				// the q lower bound of the second block
            int qHigh2 = tile.Tbx1(i, r, block * 2 + 1);			// the q upper bound of the second block
            int pLow = tile.Tby0(i, r, block * 2);					// the p lower bound of the first block
            int pHigh = tile.Tby1(i, r, block * 2);					// the p upper bound of the first block

            int firstQ = AreaB.Left / 2;							// first q to write out
            int lastQ = AreaB.Right / 2;							// the last q to write out
            // Rounding up here, and down for firstQ, splits AreaB between the two inputs. Left=5
            // and Right=11 give LL q 3..5 and HL q 2..4.
            int firstHLQ = (AreaB.Left + 1) / 2;					// first q of HL block
            int lastHLQ = (AreaB.Right + 1) / 2;					// last q of HL block

            v1[block] = new float[AreaB.Width, pHigh - pLow];
            float[,] output = v1[block];							// this is the output L block
            float[,] input1 = v[dlevel][block * 2];					// this is the first input
            float[,] input2 = v[dlevel][block * 2 + 1];				// this is the second input

            // Output column 0 stands for the smaller of the first even position (2*qLow1) and the
            // first odd position (2*qLow2+1). With qLow1=3 and qLow2=2 this gives min(6,5)=5.
            int qOffset = Math.Min(qLow1 * 2, qLow2 * 2 + 1);		// lower limit of q indices both for the LL and for the output L

            // A single column has no neighbours to lift from, so the value is copied through
            // directly. An odd-positioned column comes from the second input and is halved.
            if (AreaB.Width == 1)
            {
                for (int o = 0, p = pLow; p < pHigh; o++, p++)
                {
                    if ((AreaB.Left % 2) == 1)
                    {
                        output[0, o] = input2[0, p] / 2f;
                    }
                    else
                    {
                        output[0, o] = input1[0, p];
                    }
                }
                return;
            }

            // Each LL sample lands at an even column and is scaled by K; the later lifting passes
            // read these values, so this scaling has to run first.
            for (int q = firstHLQ; q < lastHLQ; q++)
            {
                int row = 0;
                int src = Reflect(q * 2, AreaB.Left, AreaB.Right) / 2;
                for (int p = pLow; p < pHigh; p++)
                {
                    output[2 * q - qOffset, row] = K * input1[src, p];
                    row++;
                }
            }
            // Each HL sample lands at an odd column and is scaled by invK before any lifting pass
            // reads it.
            for (int q = firstQ; q < lastQ; q++)
            {
                int row = 0;
                for (int p = pLow; p < pHigh; p++)
                {
                    output[q * 2 + 1 - qOffset, row] = invK * input2[q, p];
                    row++;
                }
            }
            // The lifting steps run in the order delta, gamma, beta, alpha, alternating even and
            // odd columns, and each pass reads what the one before it wrote. Reordering them
            // changes the result.
            for (int q = firstHLQ; q < lastHLQ; q++)
            {
                int row = 0;
                // Neighbours past the edge of AreaB are mirrored back inside by Reflect, then
                // shifted by qOffset to become output column indices.
                int left = Reflect(q * 2 - 1, AreaB.Left, AreaB.Right) - qOffset;
                int right = Reflect(q * 2 + 1, AreaB.Left, AreaB.Right) - qOffset;
                for (int p = pLow; p < pHigh; p++)
                {
                    output[2 * q - qOffset, row] = output[2 * q - qOffset, row] - delta * (output[left, row] + output[right, row]);
                    row++;
                }
            }
            for (int q = firstQ; q < lastQ; q++)
            {
                int row = 0;
                int left = Reflect(q * 2, AreaB.Left, AreaB.Right) - qOffset;
                int right = Reflect(q * 2 + 2, AreaB.Left, AreaB.Right) - qOffset;
                for (int p = pLow; p < pHigh; p++)
                {
                    output[2 * q + 1 - qOffset, row] = output[2 * q + 1 - qOffset, row] - gamma * (output[left, row] + output[right, row]);
                    row++;
                }
            }
            for (int q = firstHLQ; q < lastHLQ; q++)
            {
                int row = 0;
                int left = Reflect(q * 2 - 1, AreaB.Left, AreaB.Right) - qOffset;
                int right = Reflect(q * 2 + 1, AreaB.Left, AreaB.Right) - qOffset;
                for (int p = pLow; p < pHigh; p++)
                {
                    output[2 * q - qOffset, row] = output[2 * q - qOffset, row] - beta * (output[left, row] + output[right, row]);
                    row++;
                }
            }
            for (int q = firstQ; q < lastQ; q++)
            {
                int row = 0;
                int left = Reflect(q * 2, AreaB.Left, AreaB.Right) - qOffset;
                int right = Reflect(q * 2 + 2, AreaB.Left, AreaB.Right) - qOffset;
                for (int p = pLow; p < pHigh; p++)
                {
                    output[2 * q + 1 - qOffset, row] = output[2 * q + 1 - qOffset, row] - alpha * (output[left, row] + output[right, row]);
                    row++;
                }
            }
        }


		/// <summary>
		/// Maps r to r-1, with 0 mapped to 0 as well, so the result is never negative.
		/// </summary>
		public static int N(int r)
		{
			if (r == 0)
			{
				return 0;
			}
			return r - 1;
		}


		// Put methods
		public void PutCodingPasses(int val)
		{
			if (val == 1)
			{
				PutBit(0);
				return;
			}
			if (val == 2)
			{
				PutBit(1);
				PutBit(0);
				return;
			}
			PutBit(1);
			PutBit(1);
			if (val <= 5)
			{
				PutNumber(val - 3, 2);
				return;
			}
			PutBit(1);
			PutBit(1);
			if (val <= 36)
			{
				PutNumber(val - 6, 5);
				return;
			}
			PutBit(1);
			PutBit(1);
			PutBit(1);
			PutBit(1);
			PutBit(1);
			PutNumber(val - 37, 7);
		}

		public int GetCodingPasses()
		{
			int N;
			if (GetBit() == 0)
			{
				return 1;
			}
			if (GetBit() == 0)
			{
				return 2;
			}
			// A 2-bit value of 3 (binary 11) does not stand for 6 passes. It is an escape to the
			// longer form, which keeps this in step with PutCodingPasses.
			N = GetNumber(2);
			if (N < 3)
			{
				return N + 3;
			}
			N = GetNumber(5);
			// In the same way, a 5-bit value of 31 is an escape to the 7-bit form.
			if (N < 31)
			{
				return N + 6;
			}
			N = GetNumber(7);
			return N + 37;
		}


		internal static int Xob(int r, int b)
		{
			return (b & 1) != 0 ? 1 : 0;
		}

		internal static int Yob(int r, int b)
		{
			return (b & 2) != 0 ? 1 : 0; 
		}


		/// <summary>Used to ensure that Int versions of IDWT arrays are initialized</summary>
		public void SetupIntArrays()
		{
			IntValues = new int[Csiz][][][,];
			for (int i = 0; i < Csiz; i++)
			{
				IntValues[i] = new int[1][][,];//only initialize level zero as the others are variable sized
			}
		}

		/// <summary>
		/// The lock lets several threads call this at once without one resizing or filling an array
		/// while another is doing the same. The array is only grown, never shrunk, and an existing
		/// level is never replaced.
		/// </summary>
		internal void ConfirmLevels<T>(int i, int level, int levels, T[][][][,] Values) //ensure the correct arrays exist for this resolution level
		{
			lock (Values)
			{
				if (Values[i].Length - 1 < levels)
				{
					Array.Resize(ref Values[i], levels + 1);
				}
				if (Values[i][level] == null)
				{
					int N = level == 0 ? 1 : 4;//level zero holds one array, others 1LL,1HL,1LH,1HH = 4 wavelets
					Values[i][level] = new T[N][,];//preload all the HL,LH,HH needed for the resolution
					for (int n = 0; n < N; n++)
					{
						// Each level halves the size with rounding up, so a width of 5 becomes 3
						// at level 1 and 2 at level 2.
						int X1 = Tile.CeilingDiv(siz.cx1(i), 1 << (level));
						int Y1 = Tile.CeilingDiv(siz.cy1(i), 1 << (level));
						Values[i][level][n] = new T[X1, Y1];
					}
				}

			}
		}

		void SetupFloatArrays()
		{
			FloatValues = new float[Csiz][][][,];
			for (int i = 0; i < Csiz; i++)
			{
				FloatValues[i] = new float[1][][,];//only initialize level zero as the others are variable sized
			}
		}

		void EncodeBlocks()
		{
			// Each worker gets its own BlockCoder, so code blocks are encoded in parallel without
			// sharing coder state.
			Parallel.ForEach<CodeBlock, BlockCoder>(CodeBlocks,
				() => new BlockCoder(this),
				(d, state, pt) =>
				{
					pt.EncodeOneCodeBlock1D(d);
					return pt;
				},
				(pt) =>
				{
				}
			);
			return;
		}

		Rectangle ActualArea(PixelRequest req) //compute the level and actual area to decompress
        {
            return Rectangle.Truncate(RectangleF.FromLTRB(req.Area.Left * siz.Xsiz,req.Area.Top * siz.Ysiz,req.Area.Right * siz.Xsiz,req.Area.Bottom * siz.Ysiz));
        }

        void DecodeBlocks(PixelRequest request)
        {
			// The downsample level and the area are computed once, before the loop, so every
			// worker uses the same values.
			var x = new
			{
				bef = this,
				Downsample = BestDownSample(request.Zoom),
				AreaRequested = ActualArea(request)
			};
			Parallel.ForEach<CodeBlock, IBlockCoder>(CodeBlocks, 
				() => x.bef.MakeOneBlockCoder(x.Downsample,x.AreaRequested), 
				(d, state, pt) =>
				{
					pt.DecodeOneCodeBlock(d);
					return pt;
				},
				(pt) =>
				{
				}
			);
		}

        internal int BestDownSample(float Zoom)
        {
            // No tile or component can be downsampled past its own number of levels, so the
            // requested zoom level is capped by the smallest of these.
            int a = int.MaxValue;
            foreach (Tile tile in Tiles)
            {
                for (ushort p = 0; p < Csiz; p++)//for each component
                {
                    a = Math.Min(a, NL(tile, p));
                }
            }
            int b = Utils.ZoomToLevel(Zoom);
            return Math.Min(a,b);
        }

        /// <summary>
        /// Bytes are counted per sample by rounding the bit depth up, so 12 bits takes 2 bytes.
        /// </summary>
        public long TotalSize => siz.Xsiz * siz.Ysiz* siz.Csiz*((siz.BitDepth(0)+7) / 8);//assuming all imagery is same size

        public ushort Csiz
        {
            get { return siz.Csiz; }
        }
    }
}
