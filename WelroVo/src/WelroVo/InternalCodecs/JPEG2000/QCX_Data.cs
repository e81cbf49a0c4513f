/*
 * Holds one quantization marker segment and moves it between a J2K stream and these fields through
 * a single Exchange routine that reads or writes depending on the direction, so both directions
 * share one field layout. Only a QCC marker adds a component index. FromDataSet fills the fields
 * for encoding instead of reading them. Epsilonb, Mub and M then decode the stored values per
 * resolution and subband into exponent, mantissa and magnitude-bit count, switching on the style
 * held in the low five bits of Sqcx.
 */
using WelroVo.Codecs;


namespace WelroVo.InternalCodecs.JPEG2000
{
	internal class QCX_Data
	{
		public ushort Cqcc;

		public QCX_Data(MarkerType m) {
			Marker = m;
		}

		public int GuardBits {
			get { return Sqcx >> 5; }
		}

		public void Read(J2K j) {
			Exchange(j, J2K.Direction.READ);
		}

		public void Write(J2K j) {
			j.WriteMarker(Marker);
			Exchange(j, J2K.Direction.WRITE);
		}

		public void Exchange(J2K j, J2K.Direction d) {
			j2k = j;
			j2k.ExchangeShort(ref Lqcx, d);
			// Lqcx counts itself, so three bytes (the two-byte length and the one-byte Sqcx) are
			// subtracted to leave the byte count of the remaining fields.
			var Lqcx2 = Lqcx - 3;

			if (Marker == MarkerType.QCC) {
				// The component index takes two bytes when the image has 257 or more components
				// and one byte otherwise, and the remaining count shrinks to match.
				if (j2k.Csiz >= 257) {
					j2k.ExchangeShort(ref Cqcc, d);
					Lqcx2 -= 2;
				} else {
					j2k.ExchangeShortAsByte(ref Cqcc, d);
					Lqcx2--;
				}
			}

			j2k.ExchangeByte(ref Sqcx, d);
			// The low five bits give the quantization style; the top three bits hold the guard
			// bits that GuardBits reads.
			var type = Sqcx & 0x1f;

            // Style 0 carries one byte per subband, style 1 a single 16-bit value, and style 2 one
            // 16-bit value per remaining two bytes; any other style leaves SPqcx untouched. On
            // READ the array is allocated first.
            switch (type) {
                case 0:
                    if (d == J2K.Direction.READ)
                        SPqcx = Utils.NewUshort((Lqcx2));
                    for (var i = 0; i < Lqcx2; i++) {
                        j2k.ExchangeShortAsByte(ref SPqcx[i], d);
                    }
                    return;
                case 1:
                case 2:
                    var steps = type switch {
                        1 => 1,
                        _ => Lqcx2 / 2
                    };
                    if (d == J2K.Direction.READ)
                        SPqcx = Utils.NewUshort(steps);
                    for (int i = 0; i < steps; i++) {
                        j2k.ExchangeShort(ref SPqcx[i], d);
                    }
                    break;
            }
		}

		public void FromDataSet(J2K j2k,
							DicomDataSet dataset,
							Jpeg2000CompressionOptions Options) {
			Lqcx = (ushort)(4 + Options.ActualLevels * 3);
			// This is style 2 with two guard bits: 2 << 5 is 64, and GuardBits gives 64 >> 5 = 2.
			Sqcx = (byte)(2 << 5);
			SPqcx = Utils.NewUshort(Options.ActualLevels * 3 + 1);
			int steps;
			var eb = new int[] { 1, 1, 2 };

            // Entry 0 uses P, and later entries add 1, 1, 2 in turn, so one level gives P, P+1,
            // P+1, P+2, each shifted left three bits.
            for (var level = 0; level < SPqcx.Length; level++) {
                if (level == 0) {
                    steps = j2k.P;
                } else {
                    steps = j2k.P + eb[(level - 1) % 3];
                }
                SPqcx[level] = (ushort)(steps << 3);
            }
		}

		public int M(Tile tile,
					int r,
					int i,
					int band) {
			// Magnitude bits for a subband are the guard bits plus the exponent minus one.
			return GuardBits + Epsilonb(tile, r, i, band) - 1;
		}

		public int Epsilonb(Tile tile,
							int r,
							int i,
							int band) {
			var offset = r * 3 + band;
			// For r above 0, three is subtracted, so r=1, band=1 gives offset 4 and index 1. The
			// byte cast wraps any index above 255.
			var i2 = (byte)(offset - ((r == 0) ? 0 : 3));
			var type = Sqcx & 0x1f;

			switch (type) {
				case 0: // No quantization
					return SPqcx[i2] >> 3;
				case 1:  // scalar derived
					// Derived style stores only the base exponent, in the top five bits of entry
					// 0, and adjusts it by J2K.NL for the tile and component and by J2K.N for the
					// band index.
					return (SPqcx[0] >> 11) - J2K.NL(tile, i) + J2K.N(i2);
				case 2: // scalar expounded
					return SPqcx[i2] >> 11;
				default:
					return 0;
			}
		}

		public int Mub(Tile tile,
						int r,
						int i,
						int band) {
			var offset = r * 3 + band;
			var i2 = (byte)(offset - ((r == 0) ? 0 : 3));
			var type = Sqcx & 0x1f;

			switch (type) {
				case 0: // No quantization
					return 0;
				case 1: // scalar derived
					// The low 11 bits hold the mantissa; derived style shares the single one in
					// entry 0.
					return SPqcx[0] & 2047;
				case 2: // scalar expounded
					return SPqcx[i2] & 2047;
				default:
					return 0;
			}
		}

        private readonly MarkerType Marker;

        private ushort Lqcx;
        private byte Sqcx;
        private ushort[] SPqcx;
        private J2K j2k;
    }
}
