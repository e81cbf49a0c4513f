using System.IO;

namespace WelroVo.InternalCodecs.JPEG2000
{
	/// <summary>
	/// One MQ-coder context: an index into the probability estimation table of ITU-T T.800 Table
	/// C.2 and the current more probable symbol.
	/// </summary>
	internal class MQContext
	{
		/// <summary>Initial states of T.800 Table D.7.</summary>
		internal enum InitialisationType
		{
			RUNLENGTH,
			UNIFORM,
			ALLZEROS,
			OTHER
		}

		static readonly ushort[] QeTable = {
			0x5601, 0x3401, 0x1801, 0x0AC1, 0x0521, 0x0221, 0x5601, 0x5401, 0x4801, 0x3801, 0x3001, 0x2401,
			0x1C01, 0x1601, 0x5601, 0x5401, 0x5101, 0x4801, 0x3801, 0x3401, 0x3001, 0x2801, 0x2401, 0x2201,
			0x1C01, 0x1801, 0x1601, 0x1401, 0x1201, 0x1101, 0x0AC1, 0x09C1, 0x08A1, 0x0521, 0x0441, 0x02A1,
			0x0221, 0x0141, 0x0111, 0x0085, 0x0049, 0x0025, 0x0015, 0x0009, 0x0005, 0x0001, 0x5601 };
		static readonly byte[] NMPS = {
			1, 2, 3, 4, 5, 38, 7, 8, 9, 10, 11, 12, 13, 29, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24,
			25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 45, 46 };
		static readonly byte[] NLPS = {
			1, 6, 9, 12, 29, 33, 6, 14, 14, 14, 17, 18, 20, 21, 14, 14, 15, 16, 17, 18, 19, 19, 20, 21,
			22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 46 };

		int state;
		public bool MPS;

		public MQContext(InitialisationType type)
		{
			switch (type)
			{
				case InitialisationType.RUNLENGTH: state = 3; break;
				case InitialisationType.UNIFORM: state = 46; break;
				case InitialisationType.ALLZEROS: state = 4; break;
				default: state = 0; break;
			}
		}

		public uint Qe => QeTable[state];

		/// <summary>Only states 0, 6 and 14 swap the MPS sense after an LPS.</summary>
		public bool Switch => state == 0 || state == 6 || state == 14;

		public void GotoNMPS() => state = NMPS[state];

		public void GotoNLPS() => state = NLPS[state];
	}

	/// <summary>
	/// MQ arithmetic decoder of ITU-T T.800 Annex C (C.3), the pair of MQEncoder, plus the raw
	/// bit reader used by the selective arithmetic coding bypass. Each terminated codeword
	/// segment of a code block is one of its InputStreams.
	/// </summary>
	internal class MQDecoder
	{
		readonly MemoryStream[] streams;
		int segment;
		byte[] data;
		int bp;
		uint A;
		uint C;
		int CT;
		bool raw;

		public MQDecoder(CodeBlock d)
		{
			streams = d.InputStreams;
			Start(0, false);
		}

		/// <summary>
		/// Moves to the next codeword segment, decoded raw when bypass is set. False when the
		/// block holds no more segments.
		/// </summary>
		public bool NextBlock(bool bypass)
		{
			if (segment + 1 >= streams.Length)
				return false;
			Start(segment + 1, bypass);
			return true;
		}

		void Start(int n, bool bypass)
		{
			segment = n;
			data = streams[n].ToArray();
			bp = 0;
			raw = bypass;
			if (raw)
			{
				C = 0;
				CT = 0;
				return;
			}
			// INITDEC (C.3.5)
			C = (uint)Byte(0) << 16;
			ByteIn();
			C <<= 7;
			CT -= 7;
			A = 0x8000;
		}

		/// <summary>Bytes past the end of the segment read as 0xFF.</summary>
		int Byte(int n) => n < data.Length ? data[n] : 0xFF;

		// BYTEIN (C.3.4): after 0xFF a byte above 0x8F is a marker and is not consumed.
		void ByteIn()
		{
			if (Byte(bp) == 0xFF)
			{
				if (Byte(bp + 1) > 0x8F)
				{
					C += 0xFF00;
					CT = 8;
				}
				else
				{
					bp++;
					C += (uint)Byte(bp) << 9;
					CT = 7;
				}
			}
			else
			{
				bp++;
				C += (uint)Byte(bp) << 8;
				CT = 8;
			}
		}

		public bool Decode(MQContext cx)
		{
			if (raw)
				return RawBit();
			uint qe = cx.Qe;
			bool d;
			A -= qe;
			if ((C >> 16) < qe)
			{
				// LPS_EXCHANGE
				if (A < qe)
				{
					d = cx.MPS;
					cx.GotoNMPS();
				}
				else
				{
					d = !cx.MPS;
					if (cx.Switch)
						cx.MPS = !cx.MPS;
					cx.GotoNLPS();
				}
				A = qe;
				RenormD();
				return d;
			}
			C -= qe << 16;
			if ((A & 0x8000) != 0)
				return cx.MPS;
			// MPS_EXCHANGE
			if (A < qe)
			{
				d = !cx.MPS;
				if (cx.Switch)
					cx.MPS = !cx.MPS;
				cx.GotoNLPS();
			}
			else
			{
				d = cx.MPS;
				cx.GotoNMPS();
			}
			RenormD();
			return d;
		}

		void RenormD()
		{
			do
			{
				if (CT == 0)
					ByteIn();
				A <<= 1;
				C <<= 1;
				CT--;
			}
			while ((A & 0x8000) == 0);
		}

		// Raw segments: bits most significant first, seven bits in a byte that follows 0xFF.
		bool RawBit()
		{
			if (CT == 0)
			{
				if (C == 0xFF)
				{
					if (Byte(bp) > 0x8F)
					{
						CT = 8;
					}
					else
					{
						C = (uint)Byte(bp++);
						CT = 7;
					}
				}
				else
				{
					C = (uint)Byte(bp++);
					CT = 8;
				}
			}
			CT--;
			return ((C >> CT) & 1) != 0;
		}

		/// <summary>Reads bits most significant first, the pair of MQEncoder.EncodeNumber.</summary>
		public int DecodeNumber(MQContext cx, int bits)
		{
			int v = 0;
			for (int b = 0; b < bits; b++)
				v = (v << 1) | (Decode(cx) ? 1 : 0);
			return v;
		}
	}
}
