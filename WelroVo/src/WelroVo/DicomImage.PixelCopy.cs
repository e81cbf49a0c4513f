/*
 * Renders one rectangle of decoded pixel data into an output buffer, converting between DrawType
 * layouts on the way. RenderWorkRoutine picks a loop from the pair (InputType, OutputType). Each
 * loop walks destination rows y1..y2-1 and columns x1..x2-1 and uses rowlookup and collookup to
 * find the matching source element. It passes that element through a table from the CLookup, or a
 * fixed formula, and writes the result at a byte offset built from MapRowStep and MapColStep.
 * Source data comes from dcSrc, dcSrc2S or dcSrc4S depending on sample width. Output goes to
 * dcDest, or to shDest for 16-bit output when dcDest is null, and pairs with no matching case
 * write nothing.
 */
#region NetCore
using WelroVo.Internal;
using System;
namespace WelroVo {
    internal partial class DicomImage : IDisposable {
		/// <summary>
		/// x1..x2 and y1..y2 are half-open destination ranges, and rowlookup and collookup need an
		/// entry for every k and j in them. offset1 and offset2 are element distances from a
		/// pixel's first source component to its second and third, for example 1 and 2 when
		/// components sit side by side. In the UNCHANGED copy, offset1 alone is the stride between
		/// a pixel's bytes, and bytes sets how many are copied. Each table is indexed by a raw
		/// source value, so it needs an entry for the largest value the source holds.
		/// </summary>
		private void RenderWorkRoutine(byte[] dcDest, ushort[] shDest, DrawType OutputType, int MapRowStep, int MapColStep, int frame, int bytes,
			DrawType InputType, byte[] dcSrc, ushort[] dcSrc2S, uint[] dcSrc4S, int offset1, int offset2,
			CLookup lookup, int[] rowlookup, int[] collookup, int adjustedOffset, int x1, int x2, int y1, int y2) {
			// k walks destination rows and j destination columns; both are shared by every case
			// below.
			int j, k;
			// put the lookup members onto the stack so they are cached and not inside another object
			ushort[] Mono16Lookup = lookup.Mono16;
			ushort[] Red16Lookup = lookup.Red16;
			ushort[] Green16Lookup = lookup.Green16;
			ushort[] Blue16Lookup = lookup.Blue16;
			byte[] Mono8Lookup = lookup.Mono8;
			byte[] Red8Lookup = lookup.Red8;
			byte[] Green8Lookup = lookup.Green8;
			byte[] Blue8Lookup = lookup.Blue8;
			// p16 is the 16-bit source read by the MONO16, RGB16 and PALETTE16 cases; the 8-bit
			// cases read dcSrc and MONO32 reads dcSrc4S.
			ushort[] p16 = dcSrc2S;

			// Folding the first column into the base lets each row start at adjustedOffset +
			// MapRowStep * k and then step by MapColStep. Rows are not shifted by y1, so k is an
			// absolute row. Example: base 0, MapColStep 3, MapRowStep 300, x1 = 10 and k = 5 put
			// the row's first pixel at 30 + 1500 = 1530.
			adjustedOffset += x1 * MapColStep;
			switch (InputType) {
				case DrawType.MONO8:
					switch (OutputType) {
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								// Every loop follows this pattern: rowlookup[k] gives the source
								// element index where the mapped row starts and collookup[j] the
								// column's element offset within it. Their sum addresses the
								// pixel's first component in whichever source array the case
								// reads.
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								// For 16-bit output a non-null dcDest receives two bytes per pixel
								// at byte offset q; otherwise the values go into shDest as whole
								// ushorts.
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										// BitConverter.GetBytes returns the value's bytes in the
										// machine's byte order, and Array.Copy puts both at q and
										// q + 1, so MapColStep must be at least 2 to keep pixels
										// from overlapping.
										Array.Copy(BitConverter.GetBytes(Mono16Lookup[dcSrc[index]]), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									// q and MapColStep are byte counts, so both are halved to
									// index ushorts: q = 8 with MapColStep 2 becomes element 4
									// with a step of 1. Integer division takes an odd q down to
									// the element before it.
									int MapcolStep2 = MapColStep / 2;
									q /= 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Mono16Lookup[dcSrc[index]];
										q += MapcolStep2;
									}
								}
							}
							break;
						case DrawType.RGB:
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// Grey output puts the same value in all three bytes, so
									// channel order does not matter and RGB and BGR share this
									// loop.
									dcDest[q] = dcDest[q + 1] = dcDest[q + 2] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.PALETTE8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// PALETTE8 output is written exactly like MONO8: one byte per
									// pixel through Mono8Lookup.
									dcDest[q] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
					}
					break;
				case DrawType.MONO16:
					switch (OutputType) {
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								// When the first and last column entries equal their own index,
								// the whole row is read with p16[rl + j] and collookup is skipped.
								// Only those two entries are compared.
								if (collookup[0] == 0 && collookup[x2 - 1] == x2 - 1) {
									for (j = x1; j < x2; j++) {
										dcDest[q] = Mono8Lookup[p16[rl + j]];
										q += MapColStep;
									}
								} else {
									for (j = x1; j < x2; j++) {
										dcDest[q] = Mono8Lookup[p16[rl + collookup[j]]];
										q += MapColStep;
									}
								}
							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										Array.Copy(BitConverter.GetBytes(Mono16Lookup[p16[index]]), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									q /= 2;
									int MapcolStep2 = MapColStep / 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Mono16Lookup[p16[index]];
										q += MapcolStep2;
									}
								}
							}
							break;
						case DrawType.RGB:
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// 16-bit grey input reaches RGB and BGR output through the
									// 8-bit table Mono8Lookup.
									dcDest[q] = dcDest[q + 1] = dcDest[q + 2] = Mono8Lookup[p16[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.PALETTE8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[p16[index]];
									q += MapColStep;
								}
							}
							break;
					}
					break;
				case DrawType.MONO32:
					// MONO32 has no lookup table and windows with Level and Width directly: low is
					// the bottom of the window, high its width, and a value v maps to 256 * (v -
					// low) / high. Example: Level 1000 and Width 400 give low 800. v = 1000 maps
					// to 128, v = 700 to -64 and v = 1300 to 320, which the checks below clip to 0
					// and 255.
					long low = (long)(Level - Width / 2);
					// If high is 0 the long division below throws DivideByZeroException, so Width
					// must cast to a non-zero value.
					long high = (long)Width;
					// Only RGB, BGR and MONO8 outputs exist for 32-bit input; any other output
					// leaves dcDest untouched.
					switch (OutputType) {
						case DrawType.RGB:
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// The subtract and multiply run in signed 64-bit before the
									// divide, and the two checks below keep the result in byte
									// range.
									long b = 256L * ((long)dcSrc4S[index] - low) / high;
									if (b < 0) {
										b = 0;
									}

									if (b > 255) {
										b = 255;
									}

									dcDest[q] = dcDest[q + 1] = dcDest[q + 2] = (byte)b;
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									long b = 256L * ((long)dcSrc4S[index] - low) / high;
									if (b < 0) {
										b = 0;
									}

									if (b > 255) {
										b = 255;
									}

									dcDest[q] = (byte)b;
									q += MapColStep;
								}
							}
							break;
					}
					break;
				case DrawType.RGB16:
					// These hold the same Red8, Green8 and Blue8 tables as Red8Lookup,
					// Green8Lookup and Blue8Lookup. Here they are indexed by 16-bit samples, so
					// each needs an entry for every sample value present.
					byte[] lred_RGB16 = lookup.Red8;
					byte[] lgreen_RGB16 = lookup.Green8;
					byte[] lblue_RGB16 = lookup.Blue8;
					switch (OutputType) {
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// Each channel passes through its own 8-bit table before
									// Utils.RGBTOMONO combines the three into one byte. Red sits
									// at index, green at index + offset1 and blue at index +
									// offset2.
									dcDest[q] = Utils.RGBTOMONO(Red8Lookup[p16[index]], Green8Lookup[p16[index + offset1]],Blue8Lookup[p16[index + offset2]]);
									q += MapColStep;
								}

							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										// For 16-bit output the channels go through the 16-bit
										// tables before Utils.RGBTOMONO combines them.
										Array.Copy(BitConverter.GetBytes(Utils.RGBTOMONO(Red16Lookup[p16[index]], Green16Lookup[p16[index + offset1]], Blue16Lookup[p16[index + offset2]])), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									int MapcolStep2 = MapColStep / 2;
									q /= 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Utils.RGBTOMONO(Red16Lookup[p16[index]], Green16Lookup[p16[index + offset1]], Blue16Lookup[p16[index + offset2]]);
										q += MapcolStep2;
									}
								}
							}
							break;
						case DrawType.RGB:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = lred_RGB16[p16[index]];
									dcDest[q + 1] = lgreen_RGB16[p16[index + offset1]];
									dcDest[q + 2] = lblue_RGB16[p16[index + offset2]];
									q += MapColStep;
								}

							}
							break;
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// BGR output writes the same three looked-up values as the RGB
									// case in reverse order: blue at q and red at q + 2.
									dcDest[q] = lblue_RGB16[p16[index + offset2]];
									dcDest[q + 1] = lgreen_RGB16[p16[index + offset1]];
									dcDest[q + 2] = lred_RGB16[p16[index]];
									q += MapColStep;
								}

							}
							break;
					}
					break;
				case DrawType.RGB:
					byte[] lred = lookup.Red8;
					byte[] lgreen = lookup.Green8;
					byte[] lblue = lookup.Blue8;
					switch (OutputType) {
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// Unlike the other outputs of this case, MONO8 passes the raw
									// source bytes to Utils.RGBTOMONO without any colour table.
									dcDest[q] = Utils.RGBTOMONO(dcSrc[index],dcSrc[index+offset1],dcSrc[index+offset2]);
									q += MapColStep;
								}

							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										Array.Copy(BitConverter.GetBytes(Utils.RGBTOMONO(Red16Lookup[dcSrc[index]], Green16Lookup[dcSrc[index + offset1]], Blue16Lookup[dcSrc[index + offset2]])), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									int MapcolStep2 = MapColStep / 2;
									q /= 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Utils.RGBTOMONO(Red16Lookup[dcSrc[index]], Green16Lookup[dcSrc[index + offset1]], Blue16Lookup[dcSrc[index + offset2]]);
										q += MapcolStep2;
									}
								}
							}
							break;
						case DrawType.RGB:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = lred[dcSrc[index]];
									dcDest[q + 1] = lgreen[dcSrc[index + offset1]];
									dcDest[q + 2] = lblue[dcSrc[index + offset2]];
									q += MapColStep;
								}

							}
							break;
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = lblue[dcSrc[index + offset2]];
									dcDest[q + 1] = lgreen[dcSrc[index + offset1]];
									dcDest[q + 2] = lred[dcSrc[index]];
									q += MapColStep;
								}

							}
							break;
					}
					break;
				case DrawType.BGR:
					// The names are swapped against the tables they hold: lblue_BGR is Red8 and
					// lred_BGR is Blue8. dcSrc[index] is the blue sample in BGR data, so
					// lred_BGR[dcSrc[index]] applies Blue8 to it, and each sample still meets its
					// own channel's table.
					byte[] lblue_BGR = lookup.Red8;
					byte[] lgreen_BGR = lookup.Green8;
					byte[] lred_BGR = lookup.Blue8;
					switch (OutputType) {
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = lred_BGR[dcSrc[index]];
									dcDest[q + 1] = lgreen_BGR[dcSrc[index + offset1]];
									dcDest[q + 2] = lblue_BGR[dcSrc[index + offset2]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.RGB:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// For RGB output the red sample at index + offset2 goes
									// through lblue_BGR (Red8) into q, and the blue sample at
									// index goes through lred_BGR (Blue8) into q + 2.
									dcDest[q] = lblue_BGR[dcSrc[index + offset2]];
									dcDest[q + 1] = lgreen_BGR[dcSrc[index + offset1]];
									dcDest[q + 2] = lred_BGR[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// The arguments are reordered so Utils.RGBTOMONO receives red,
									// green and blue in the same order as the RGB input case, with
									// no table applied.
									dcDest[q] = Utils.RGBTOMONO(dcSrc[index + offset2],dcSrc[index+offset1],dcSrc[index]);
									q += MapColStep;
								}

							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl; 
										// Likewise Red16Lookup gets the red sample at index +
										// offset2 and Blue16Lookup the blue sample at index.
										Array.Copy(BitConverter.GetBytes(Utils.RGBTOMONO(Red16Lookup[dcSrc[index + offset2]], Green16Lookup[dcSrc[index + offset1]], Blue16Lookup[dcSrc[index]])), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									int MapcolStep2 = MapColStep / 2;
									q /= 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Utils.RGBTOMONO(Red16Lookup[dcSrc[index + offset2]], Green16Lookup[dcSrc[index + offset1]], Blue16Lookup[dcSrc[index]]);
										q += MapcolStep2;
									}
								}
							}
							break;
					}
					break;
				case DrawType.PALETTE8:
					switch (OutputType) {
						// Palette indices go through Mono8Lookup for PALETTE8 and MONO8 output
						// alike.
						case DrawType.PALETTE8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										Array.Copy(BitConverter.GetBytes(Mono16Lookup[dcSrc[index]]), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									int Mapcolstep2 = MapColStep / 2;
									q /= 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Mono16Lookup[dcSrc[index]];
										q += Mapcolstep2;
									}
								}
							}
							break;
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// For colour output one index is looked up in all three
									// tables. BGR writes the Blue8 entry first and RGB writes the
									// Red8 entry first.
									dcDest[q] = Blue8Lookup[dcSrc[index]];
									dcDest[q + 1] = Green8Lookup[dcSrc[index]];
									dcDest[q + 2] = Red8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.RGB:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Red8Lookup[dcSrc[index]];
									dcDest[q + 1] = Green8Lookup[dcSrc[index]];
									dcDest[q + 2] = Blue8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
					}
					break;
				// PALETTE16 mirrors PALETTE8 but reads 16-bit indices from p16, so every table
				// must cover the highest index present.
				case DrawType.PALETTE16:
					switch (OutputType) {
						case DrawType.PALETTE8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[p16[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[p16[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										Array.Copy(BitConverter.GetBytes(Mono16Lookup[p16[index]]), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									int MapcolStep2 = MapColStep / 2;
									q /= 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Mono16Lookup[p16[index]];
										q += MapcolStep2;
									}
								}
							}
							break;
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Blue8Lookup[p16[index]];
									dcDest[q + 1] = Green8Lookup[p16[index]];
									dcDest[q + 2] = Red8Lookup[p16[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.RGB:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Red8Lookup[p16[index]];
									dcDest[q + 1] = Green8Lookup[p16[index]];
									dcDest[q + 2] = Blue8Lookup[p16[index]];
									q += MapColStep;
								}
							}
							break;
					}
					break;
				// YBR and YBR_ICT share one conversion: dcSrc[index] is luma Y, and the two chroma
				// samples sit at offset1 (Cb) and offset2 (Cr).
				case DrawType.YBR:
				case DrawType.YBR_ICT:
					switch (OutputType) {
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// Grey output uses only Y, through Mono8Lookup; the chroma
									// samples are not read.
									dcDest[q] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.PALETTE8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										Array.Copy(BitConverter.GetBytes(Mono16Lookup[dcSrc[index]]), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									int MapcolStep2 = MapColStep / 2;
									q /= 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Mono16Lookup[dcSrc[index]];
										q += MapcolStep2;
									}
								}
							}
							break;
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									// Chroma is stored offset by 128, so subtracting 128 centres
									// it on zero, giving -128..127.
									int cb = dcSrc[index + offset1] - 128;
									int cr = dcSrc[index + offset2] - 128;
									int y = dcSrc[index];
									// This is the integer form of B = Y + 1.772 Cb, G = Y - 0.344
									// Cb - 0.714 Cr and R = Y + 1.402 Cr, with division truncating
									// toward zero and no colour table applied. Example: Y 100, Cb
									// 178 and Cr 128 give cb 50 and cr 0, so blue = 188, green =
									// 83 and red = 100. Results can leave 0..255 (Y 250 with cb
									// 100 gives blue 427), and each passes through Utils.ByteClip.
									dcDest[q] = Utils.ByteClip(y + 1772 * cb / 1000);
									dcDest[q + 1] = Utils.ByteClip(y - 344 * cb / 1000 - 714 * cr / 1000);
									dcDest[q + 2] = Utils.ByteClip(y + cr * 1402 / 1000);
									q += MapColStep;
								}
							}
							break;
						case DrawType.RGB:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									int cb = dcSrc[index + offset1] - 128;
									int cr = dcSrc[index + offset2] - 128;
									int y = dcSrc[index];
									// The same formulas in RGB order: red at q, blue at q + 2.
									dcDest[q] = Utils.ByteClip(y + cr * 1402 / 1000);
									dcDest[q + 1] = Utils.ByteClip(y - 344 * cb / 1000 - 714 * cr / 1000);
									dcDest[q + 2] = Utils.ByteClip(y + 1772 * cb / 1000);
									q += MapColStep;
								}
							}
							break;
					}
					break;
				// YBR_RCT undoes the reversible colour transform: green = Y minus a quarter of the
				// two centred components' sum, and each other channel is its component plus green.
				case DrawType.YBR_RCT:
					switch (OutputType) {
						case DrawType.MONO8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];

								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.PALETTE8:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									dcDest[q] = Mono8Lookup[dcSrc[index]];
									q += MapColStep;
								}
							}
							break;
						case DrawType.MONO16:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								if (dcDest != null) {
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										Array.Copy(BitConverter.GetBytes(Mono16Lookup[dcSrc[index]]), 0, dcDest, q, 2);
										q += MapColStep;
									}
								} else {
									int MapcolStep2 = MapColStep / 2;
									q /= 2;
									for (j = x1; j < x2; j++) {
										int cl = collookup[j];
										int index = rl + cl;
										shDest[q] = Mono16Lookup[dcSrc[index]];
										q += MapcolStep2;
									}
								}
							}
							break;
						case DrawType.BGR:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;

									// The component at offset1 (held in cr) becomes the blue byte
									// and the one at offset2 (held in cb) the red byte, in both
									// output orders below.
									int cr = dcSrc[index + offset1] - 128;
									int cb = dcSrc[index + offset2] - 128;

									// Green is written first because the next two lines read it
									// back from dcDest[q + 1], so they add the already clipped
									// green. The divide truncates toward zero: a sum of -6 gives
									// -1. Example: Y 100 with components 138 and 118 gives cr 10
									// and cb -10, so green is 100, blue 110 and red 90.
									dcDest[q + 1] = Utils.ByteClip(dcSrc[index] - (cb + cr) / 4);
									dcDest[q] = Utils.ByteClip(cr + dcDest[q + 1]);
									dcDest[q + 2] = Utils.ByteClip(cb + dcDest[q + 1]);
									q += MapColStep;
								}
							}
							break;
						case DrawType.RGB:
							for (k = y1; k < y2; k++) {
								int q = adjustedOffset + MapRowStep * k;
								int rl = rowlookup[k];
								for (j = x1; j < x2; j++) {
									int cl = collookup[j];
									int index = rl + cl;
									
									int cr = dcSrc[index + offset1] - 128;
									int cb = dcSrc[index + offset2] - 128;

									// The same ordering applies to RGB output: green at q + 1 is
									// written first, then the blue slot q + 2 and the red slot q
									// read it back.
									dcDest[q+1] = Utils.ByteClip(dcSrc[index] - (cb + cr) / 4);
									dcDest[q + 2] = Utils.ByteClip(cr + dcDest[q + 1]);
									dcDest[q] = Utils.ByteClip(cb + dcDest[q + 1]);
									q += MapColStep;
								}
							}
							break;
					}
					break;
				 // UNCHANGED copies bytes without any table, and only when the output is also
				 // UNCHANGED; any other output writes nothing.
				 case DrawType.UNCHANGED:
					if (OutputType == DrawType.UNCHANGED) {
						// could convert here, but typically we will do some sort of windowing so that we'd then convert!
						for (k = y1; k < y2; k++) {
							int q = adjustedOffset + MapRowStep * k;
							var rl = rowlookup[k];
							for (j = x1; j < x2; j++) {
								int cl = collookup[j];
								int a = rl + cl;
								// Each destination pixel takes bytes consecutive bytes starting at
								// q, gathered from the source at a, a + offset1, a + 2 * offset1
								// and so on. Example: bytes 3 with offset1 1 copies three adjacent
								// source bytes, while an offset1 of one plane's size takes one
								// byte from each of three planes.
								for (int b = 0; b < bytes; b++)
									dcDest[q + b] = dcSrc[a + offset1 * b];
								q += MapColStep;
							}
						}

					}
					break;
			}
		}
    }
}
#endregion
