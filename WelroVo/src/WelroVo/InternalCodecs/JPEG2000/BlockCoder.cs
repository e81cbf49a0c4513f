using System;
using System.Drawing;
using System.IO;

namespace WelroVo.InternalCodecs.JPEG2000
{
	/// <summary>
	/// Tier-1 coder of one code block at a time: J2K.DecodeBlocks gives each worker its own.
	/// </summary>
	internal interface IBlockCoder
	{
		void DecodeOneCodeBlock(CodeBlock d);
		void Clear(int Width, int Height);
	}

	/// <summary>
	/// The tier-1 encoder (ITU-T T.800 Annex D): it codes with the same state words, contexts and
	/// passes that BlockCoderBase decodes, so it lives in that class.
	/// </summary>
	internal class BlockCoder : BlockCoderBase
	{
		internal BlockCoder(J2K j) : base(j)
		{
		}
	}

	partial class J2K
	{
		/// <summary>
		/// Each decoding worker gets its own coder; every block is decoded, whatever the downsample
		/// and area asked for.
		/// </summary>
		internal IBlockCoder MakeOneBlockCoder(int Downsample, Rectangle AreaRequested) => new BlockCoderBase(this);
	}

	partial class BlockCoderBase
	{
		/// <summary>
		/// Marks the sample at this row of word n significant, with its sign (true = negative),
		/// and tells the words of its eight neighbours. In vertically causal mode the stripe above
		/// does not learn of samples in row 0.
		/// </summary>
		void SetSignificant(int row, int n, bool negative)
		{
			int shift = row * 3;
			c[n] |= (Sigma | (negative ? Chi : 0)) << shift;
			c[n - 1] |= 0x20u << shift;
			c[n + 1] |= 0x8u << shift;
			if (row == 0 && !VerticallyCausal)
			{
				c[n - y1] |= 0x10000u | (negative ? 0x80000000u : 0);
				c[n - y1 - 1] |= 0x20000u;
				c[n - y1 + 1] |= 0x8000u;
			}
			if (row == 3)
			{
				c[n + y1] |= 0x2u | (negative ? 0x40000u : 0);
				c[n + y1 - 1] |= 0x4u;
				c[n + y1 + 1] |= 0x1u;
			}
		}

		/// <summary>
		/// Codes one block of wavelet coefficients into d.OutputStream as a single MQ codeword,
		/// with every bit plane down to 0, recording the bytes and the weighted distortion
		/// reduction after each pass for rate allocation.
		/// </summary>
		public void EncodeOneCodeBlock1D(CodeBlock d)
		{
			var b = d.PcktBand;
			var tile = b.tile;
			band = b.b;
			int r = b.r, i = b.i;
			Rectangle cb = tile.CBArea(r, i, b.k, d.x, d.y, band);
			int Width = cb.Width, Height = cb.Height;
			int level = J2K.NL(tile, i) - r + (band > 0 ? 1 : 0);
			int[,] values = j2k.IntValues[i][level][band];

			Clear(Width, Height);
			VerticallyCausal = false;
			var mag = new uint[LocalValues1.Length];
			var neg = new bool[LocalValues1.Length];
			uint max = 0;
			for (int y = 0; y < Height; y++)
				for (int x = 0; x < Width; x++)
				{
					int v = values[cb.Left + x, cb.Top + y];
					int pos = (index(x, y / 4) << 2) + (y & 3);
					mag[pos] = (uint)Math.Abs(v);
					neg[pos] = v < 0;
					max = Math.Max(max, mag[pos]);
				}

			var ms = new MemoryStream();
			d.OutputStream = ms;
			d.max = (int)max;
			if (max == 0)
			{
				d.maxpasses = 0;
				return;
			}

			int planes = Utils.Log2(max) + 1;
			d.maxpasses = planes * 3 - 2;
			d.RatesByPass = new int[d.maxpasses];
			d.DbyPass = new double[d.maxpasses];
			double weight = BandMultiplier(r, i, band, tile);
			var mq = new MQEncoder(ms);
			ResetMQContexts(out MQContext cxtRL, out MQContext cxtUN, out MQContext[] cxtMain);
			int stripes = (Height + 3) / 4;

			for (int p = 0; p < d.maxpasses; p++)
			{
				bitpos = planes - 1 - (p + 2) / 3;
				bitvalue = 1u << bitpos;
				bitvalueX4 = bitvalue << 2;
				double halfBit = bitvalue / 2;
				double reduction = 0;

				switch (p % 3)
				{
					case 0: // Cleanup pass
						for (int stripe = 0; stripe < stripes; stripe++)
						{
							int n = index(0, stripe);
							for (int col = 0; col < Width; col++, n++)
							{
								uint w = c[n];
								if ((w & AllSigma) == AllSigma)
									continue;
								int row = 0;
								bool runLength = false;
								if ((w & (AllChi | 0x3FFFF)) == 0)
								{
									while (row < 4 && (mag[(n << 2) + row] & bitvalue) == 0)
										row++;
									mq.Encode(cxtRL, row < 4);
									if (row < 4)
									{
										mq.EncodeNumber(cxtUN, (uint)row, 2);
										runLength = true;
									}
								}
								for (int pos = (n << 2) + row; row < 4; row++, pos++)
								{
									w = c[n] >> row * 3;
									if ((w & (Sigma | Pi | Chi)) != 0)
										continue;
									bool significant = (mag[pos] & bitvalue) != 0;
									if (runLength)
										runLength = false;
									else
										mq.Encode(cxtMain[SignificanceContext(w)], significant);
									if (!significant)
										continue;
									reduction += CodeSign(mq, cxtMain, w, n, row, pos, mag, neg, halfBit);
								}
							}
						}
						break;
					case 1: // Significance propagation pass
						{
							var swap = c;
							c = CPrevious;
							CPrevious = swap;
							for (int stripe = 0; stripe < maxsize / 4; stripe++)
							{
								int n = index(0, stripe);
								for (int col = 0; col < maxsize; col++)
								{
									uint previous = CPrevious[n];
									c[n++] = (previous & ~AllPi) | (previous & AllSigma) << 16;
								}
							}
							for (int stripe = 0; stripe < stripes; stripe++)
							{
								int n = index(0, stripe);
								for (int col = 0; col < Width; col++, n++)
								{
									if ((c[n] & AllSigma) == AllSigma)
										continue;
									int pos = n << 2;
									for (int row = 0; row < 4; row++, pos++)
									{
										int shift = row * 3;
										uint w = c[n] >> shift;
										if ((w & (Chi | Sigma)) != 0 || (w & 0x1EF) == 0)
											continue;
										c[n] |= Pi << shift;
										bool significant = (mag[pos] & bitvalue) != 0;
										mq.Encode(cxtMain[SignificanceContext(w)], significant);
										if (significant)
											reduction += CodeSign(mq, cxtMain, w, n, row, pos, mag, neg, halfBit);
									}
								}
							}
						}
						break;
					case 2: // Magnitude refinement pass
						for (int stripe = 0; stripe < stripes; stripe++)
						{
							int n = index(0, stripe);
							int pos = n << 2;
							for (int col = 0; col < Width; col++, n++)
							{
								uint w = c[n];
								bool later = (CPrevious[n] & AllMu) == AllMu;
								for (int row = 0; row < 4; row++, w >>= 3, pos++)
								{
									if ((w & Mu) == 0)
										continue;
									uint value = LocalValues1[pos];
									bool bit = (mag[pos] & bitvalue) != 0;
									mq.Encode(cxtMain[later ? 16 : RefineContext(w, value)], bit);
									double before = mag[pos] - (value + (double)bitvalue);
									if (bit)
										LocalValues1[pos] = value + bitvalue;
									double after = mag[pos] - (LocalValues1[pos] + halfBit);
									reduction += before * before - after * after;
								}
							}
						}
						break;
				}
				// The coder still holds the last bytes, so a pass never counts as costing nothing
				// (a rate of 0 keeps a block out of every layer).
				d.RatesByPass[p] = (int)ms.Length + 1;
				d.DbyPass[p] = reduction * weight;
			}
			mq.Flush();
			ms.Position = 0;
		}

		/// <summary>
		/// Codes the sign of a sample that has just become significant and returns the drop in
		/// its squared error.
		/// </summary>
		double CodeSign(MQEncoder mq, MQContext[] cxtMain, uint w, int n, int row, int pos, uint[] mag, bool[] neg, double halfBit)
		{
			var sc = SignContextAndXor2[SignContext(w, n, row)];
			mq.Encode(cxtMain[sc & 127], neg[pos] ^ sc >= 128);
			SetSignificant(row, n, neg[pos]);
			LocalValues1[pos] = bitvalue;
			double after = mag[pos] - (bitvalue + halfBit);
			return (double)mag[pos] * mag[pos] - after * after;
		}
	}
}
