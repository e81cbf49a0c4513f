/*
 * Converts DICOM text values between strings and bytes by mapping the data set's Specific
 * Character Set to .NET code pages. Encode and Decode both go through the data-set Encoding
 * overload. That overload sends non-text VRs to defaults set by registry flags and resolves text
 * VRs by name in the lookup table. Decode also passes its raw bytes, so an ESC byte can switch an
 * ISO IR name to its ISO 2022 form. For lookups flagged as extensions, Decode walks the bytes,
 * matches escape sequences from the Escapes table and swaps its low or high decoder. The four
 * default lookups are static state, rebuilt by SetEncodings whenever registry values change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WelroVo.Enums;

namespace WelroVo
{
    internal class CUnicode
    {
        /// <summary>
        /// One escape sequence: the bytes that follow ESC, the code page they switch to, and
        /// whether Decode installs it as the high (G1) decoder or as the low one.
        /// </summary>
        private class Escape
        {
            internal readonly int codepage;
            internal readonly bool isG1;
            internal readonly byte[] sequence;

            internal Escape(byte[] s, bool g, int c)
            {
                sequence = s;
                isG1 = g;
                codepage = c;
            }

            internal bool IsUTF()
            {
                return codepage == 65001;
            }

            /// <summary>
            /// Expects p at an ESC byte and first steps past it. Entries are tried in table order
            /// and the first whose whole sequence matches the following bytes wins, leaving p just
            /// after the sequence. A partial match, or one cut off by the end of data, fails that
            /// entry. When nothing matches, null is returned with p one past the ESC, so Decode
            /// resumes at the next byte and the ESC itself yields no char.
            /// </summary>
            internal static Escape GetEscape(byte[] data, ref int p)
            {
                p = p + 1;
                foreach (Escape e in Escapes)
                {
                    for (int i = 0; i < e.sequence.Length; i++)
                    {
                        if (p + i >= data.Length) break;
                        if (data[p + i] != e.sequence[i]) break;
                        if (i == e.sequence.Length - 1)
                        {
                            p = p + e.sequence.Length;
                            return e;
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Ties one Specific Character Set name to two code pages. Decode uses codepage0 for bytes
        /// with bit 7 clear and codepage1 for bytes with it set. Encode writes with codepage0
        /// unless codepage1 is 50225. When extensions is true, Decode scans for escape sequences
        /// instead of decoding in a single call.
        /// </summary>
        internal class CMasterLookup
        {
            /// <summary>
            /// Nameless fallbacks; Default hands out these same two shared instances rather than
            /// new ones.
            /// </summary>
            private static readonly CMasterLookup _DefaultLatin = new CMasterLookup("", 1252, 1252, false);
            private static readonly CMasterLookup _DefaultASCII = new CMasterLookup("", 20127, 20127, false);

            internal int codepage0;
            internal int codepage1;
            internal string DicomName;
            internal bool extensions;

            internal CMasterLookup(string s, int cp0, int cp1, bool ex)
            {
                DicomName = s;
                codepage0 = cp0;
                codepage1 = cp1;
                extensions = ex;
            }

            /// <summary>
            /// Picks one of four registry flags by direction and VR kind; for example, Write true
            /// with Interpreted false reads ForceASCIINonInterpretedWrite. A value above 0 selects
            /// the 20127 lookup, otherwise the 1252 lookup is returned.
            /// </summary>
            internal static CMasterLookup Default(bool Write, bool Interpreted)
            {
                string flagname = Write ? "ForceASCIINonInterpretedWrite" : "ForceASCIINonInterpretedRead";
                if (Interpreted)
                {
                    flagname = Write ? "ForceASCIIInterpretedWrite" : "ForceASCIIInterpretedRead";
                }

                if (DicomGlobal.GetRegWord(flagname, 0) > 0)
                {
                    return _DefaultASCII;
                }

                return _DefaultLatin;
            }
        }

        private static readonly Escape[] Escapes;

        /// <summary>
        /// Searched by exact, case-sensitive name; entries with extensions set are the ISO 2022
        /// forms, and some leave one of their two code pages as 0.
        /// </summary>
        private static readonly CMasterLookup[] lookup;

        /// <summary>
        /// The non-interpreted defaults serve every VR outside the six text VRs; the interpreted
        /// defaults serve text VRs whose character set name is not found in lookup.
        /// </summary>
        internal static CMasterLookup DefaultReadNonInterpettedEncoding;

        internal static CMasterLookup DefaultReadInterpettedEncoding;

        internal static CMasterLookup DefaultWriteNonInterpettedEncoding;

        internal static CMasterLookup DefaultWriteInterpettedEncoding;

        /// <summary>
        /// Builds both tables, then the four defaults, and subscribes SetEncodings so later
        /// registry changes replace those defaults.
        /// </summary>
        static CUnicode()
        {
            Escapes = new Escape[]
            {
                new Escape(new byte[]{0x28, 0x42}, false, 0), 
                new Escape(new byte[]{0x2D, 0x41}, true, 28591),
                new Escape(new byte[]{0x2D, 0x42}, true, 28592),
                new Escape(new byte[]{0x2D, 0x43}, true, 28593),
                new Escape(new byte[]{0x2D, 0x44}, true, 28594),
                new Escape(new byte[]{0x2D, 0x4C}, true, 28595),
                new Escape(new byte[]{0x2D, 0x47}, true, 28596),
                new Escape(new byte[]{0x2D, 0x46}, true, 28597),
                new Escape(new byte[]{0x2D, 0x48}, true, 28598),
                new Escape(new byte[]{0x2D, 0x4D}, true, 28599),
                new Escape(new byte[]{0x29, 0x49}, true, 50220),
                new Escape(new byte[]{0x28, 0x4A}, false, 50220),
                new Escape(new byte[]{0x2D, 0x54}, true, 874),
                new Escape(new byte[]{0x24, 0x42}, false, 50221),
                new Escape(new byte[]{0x24, 0x28, 0x44}, false, 50220),
                new Escape(new byte[]{0x24, 0x29, 0x43}, true, 50225),
                new Escape(new byte[]{0x25, 0x47}, false, 65001),
                new Escape(new byte[]{0x24, 0x41}, true, 936),
                new Escape(new byte[]{0x24, 0x29, 0x41}, true, 936)
            };
            lookup = new CMasterLookup[]
            {
                new CMasterLookup("", 0, 0, false),
                new CMasterLookup("ISO IR 6", 0, 0, false),
                new CMasterLookup("ISO IR 100", 28591, 28591, false),
                new CMasterLookup("ISO IR 101", 28592, 28592, false),
                new CMasterLookup("ISO IR 109", 28593, 28593, false),
                new CMasterLookup("ISO IR 110", 28594, 28594, false),
                new CMasterLookup("ISO IR 144", 28595, 28595, false),
                new CMasterLookup("ISO IR 127", 28596, 28596, false),
                new CMasterLookup("ISO IR 126", 28597, 28597, false),
                new CMasterLookup("ISO IR 138", 28598, 28598, false),
                new CMasterLookup("ISO IR 148", 28599, 28599, false),
                new CMasterLookup("ISO IR 13", 932, 932, false),
                new CMasterLookup("ISO IR 166", 874, 874, false),
                new CMasterLookup("ISO 2022 IR 6", 0, 0, true),
                new CMasterLookup("ISO 2022 IR 100", 28591, 28591, true),
                new CMasterLookup("ISO 2022 IR 101", 28592, 28592, true),
                new CMasterLookup("ISO 2022 IR 109", 28593, 28593, true),
                new CMasterLookup("ISO 2022 IR 110", 28594, 28594, true),
                new CMasterLookup("ISO 2022 IR 144", 28595, 28595, true),
                new CMasterLookup("ISO 2022 IR 127", 28596, 28596, true),
                new CMasterLookup("ISO 2022 IR 126", 28597, 28597, true),
                new CMasterLookup("ISO 2022 IR 138", 28598, 28598, true),
                new CMasterLookup("ISO 2022 IR 148", 28599, 28599, true),
                new CMasterLookup("ISO 2022 IR 13", 932, 932, true),
                new CMasterLookup("ISO 2022 IR 166", 874, 874, true),
                new CMasterLookup("ISO 2022 IR 87", 50221, 0, true),
                new CMasterLookup("ISO 2022 IR 159", 50220, 0, true),
                new CMasterLookup("ISO 2022 IR 149", 0, 50225, true),
                new CMasterLookup("ISO IR 192", 65001, 65001, false),
                new CMasterLookup("GB18030", 54936, 54936, false),
                new CMasterLookup("GB2312", 936, 936, false),
                new CMasterLookup("BIG5", 950, 950, false)
            };
            DefaultReadNonInterpettedEncoding = CMasterLookup.Default(false, false);
            DefaultReadInterpettedEncoding = CMasterLookup.Default(false, true);
            DefaultWriteNonInterpettedEncoding = CMasterLookup.Default(true, false);
            DefaultWriteInterpettedEncoding = CMasterLookup.Default(true, true);
            DicomGlobal.RegValuesChangedEvent += SetEncodings;
        }

        /// <summary>
        /// Looks up the write encoding without passing data, so escape detection never applies
        /// here. Text is normally encoded in one call with codepage0, and unmappable chars throw
        /// through the exception fallback of CachedEncoding. Only a codepage1 of 50225 takes the
        /// byte-rewriting path below.
        /// </summary>
        internal static byte[] Encode(DicomDataSet ds, CVRType v, string s)
        {
            CMasterLookup lu = Encoding(ds.EffectiveValidationSet, v, null, true);
            // The lookup runs before this check, so an unknown character set can still throw under
            // FailOnUnknownCharacterSet even for a null string.
            if (s == null) return Array.Empty<byte>();
            if (lu.codepage1 != 50225) return CachedEncoding(lu.codepage0).GetBytes(s);
            List<byte> returnvalue = new List<byte>();
            byte high = 0;
            byte[] data = CachedEncoding(lu.codepage1).GetBytes(s);
            for (int i = 0; i < data.Length; i++)
            {
                byte value = data[i];
                // Bytes 14 and 15 are dropped and each flips high between 0 and 128, because byte
                // addition wraps 128 + 128 to 0. While high is 128 the following bytes get bit 7
                // set. For example, hex 41 0E 30 21 0F 42 becomes 41 B0 A1 42.
                if (value == 14 || value == 15)
                {
                    high += 128;
                    continue;
                }

                returnvalue.Add((byte) (value | high));
            }

            return returnvalue.ToArray();
        }

        /// <summary>
        /// Passes the raw bytes to the lookup so that an ESC byte can select the ISO 2022 form.
        /// Without extensions the whole array is decoded in one call with codepage0. Otherwise the
        /// bytes are decoded one char at a time, and the decoders keep partial state between calls
        /// because flush is false.
        /// </summary>
        internal static string Decode(DicomDataSet ds, CVRType v, byte[] data)
        {
            CMasterLookup lu = Encoding(ds, v, data, false);
            if (!lu.extensions)
            {
                return CachedEncoding(lu.codepage0).GetString(data, 0, data.Length);
            }

            // Copy with bit 7 cleared in every byte, decoded instead of data whenever strip is
            // set.
            byte[] d = data.Clone() as byte[];
            for (int i = 0; i < d.Length; i++)
            {
                d[i] &= 127;
            }

            int len;
            int q;
            bool defined;
            char[] chars;
            int p;
            Escape e;
            int r = 0;
            // Two chars per input byte plus one, so even a surrogate pair from every byte fits.
            char[] returnvalue = new char[data.Length * 2 + 1];
            Decoder low = CachedEncoding(lu.codepage0).GetDecoder();
            Decoder high = CachedEncoding(lu.codepage1).GetDecoder();
            Decoder d0;
            // Starts true when the two code pages differ; a G1 escape later sets it again from the
            // escape's code page.
            bool strip = lu.codepage0 != lu.codepage1;
            int passes = 0;
            for (int i = 0; i < data.Length; )
            {
                // Caps the loop at three passes per byte, so steps that consume no bytes cannot
                // spin forever; whatever was decoded so far is returned.
                if (passes >= data.Length * 3) break;
                passes++;
                bool escaped = false;
                if (data[i] == 27)
                {
                    chars = new char[1];
                    p = i;
                    e = Escape.GetEscape(data, ref i);
                    if (e != null)
                    {
                        escaped = true;
                        // A G1 escape replaces the high decoder and primes it with the escape
                        // bytes and then a byte 14, so its state expects the 7-bit bytes that
                        // follow. Strip becomes true only for 50220 and 50225.
                        if (e.isG1)
                        {
                            System.Text.Encoding pp = System.Text.Encoding.GetEncoding(e.codepage);
                            high.Reset();
                            high = pp.GetDecoder();
                            strip = e.codepage == 50220 || e.codepage == 50225;
                            high.Convert(data, p, i - p, chars, 0, 1, false, out len, out q, out defined);
                            high.Convert(new byte[]{14}, 0, 1, chars, 0, 1, false, out len, out q, out defined);
                        }
                        else
                        {
                            // A G0 escape replaces the low decoder. For 65001 that decoder also
                            // becomes high, so bytes with bit 7 set go through it too; other code
                            // pages prime it with the escape bytes instead.
                            System.Text.Encoding u = System.Text.Encoding.GetEncoding(e.codepage);
                            low.Reset();
                            low = u.GetDecoder();
                            if (e.IsUTF())
                            {
                                high = low;
                            }
                            else
                            {
                                low.Convert(data, p, i - p, chars, 0, 1, false, out len, out q, out defined);
                            }
                        }
                    }
                }

                // After a matched escape the loop restarts at the byte after the sequence, which
                // may itself be another ESC.
                if (escaped || i >= data.Length) continue;

                // The decoder is chosen from bit 7 of the original byte, even when the stripped
                // copy is the one decoded.
                if ((data[i] & 128) > 0) d0 = high;
                else d0 = low;
                // Reset before each step so a conversion that throws before reporting counts still
                // advances one byte and emits nothing.
                len = 1;
                q = 0;
                try
                {
                    // Bytes are decoded as stored unless the lookup's code pages differ or an
                    // escape designated a 7-bit G1 set; then the copy with bit 7 cleared is used, so the G1 decoder receives
                    // 7-bit bytes after the shift-out it was primed with.
                    d0.Convert(strip ? d : data, i, data.Length - i, returnvalue, r, 1, false, out len, out q, out defined);
                }
                catch (ArgumentException)
                {
                    try
                    {
                        // One byte sequence can give two chars (a surrogate pair), so allow room
                        // for both.
                        d0.Convert(strip ? d : data, i, data.Length - i, returnvalue, r, Math.Min(2, returnvalue.Length - r), false, out len, out q, out defined);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }

                // len counts bytes consumed and q chars written; a decoder holding part of a
                // multibyte sequence can consume bytes yet write no char.
                i += len;
                r += q;
            }

            return new string(returnvalue, 0, r);
        }

        /// <summary>
        /// Hyphens and underscores become spaces, so ISO_IR 100 and ISO-IR 100 both match ISO IR
        /// 100. If data is given, Assume2022Escapes is set and the name begins with ISO IR, then
        /// any byte 27 in the data rewrites the name, e.g. ISO IR 100 becomes ISO 2022 IR 100.
        /// Matching is exact and case-sensitive, and no match returns null.
        /// </summary>
        internal static CMasterLookup Encoding(string characterSet, CVRType v, byte[] data)
        {
            characterSet = characterSet.Replace("-", " ").Replace("_", " ");
            if (data != null && DicomGlobal.Assume2022Escapes && characterSet.StartsWith("ISO IR"))
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] != 27) continue;
                    characterSet = characterSet.Replace("ISO", "ISO 2022");
                    break;
                }
            }

            foreach (CMasterLookup lu in lookup)
            {
                if (lu.DicomName == characterSet) return lu;
            }

            return null;
        }

        /// <summary>
        /// Only the six listed VRs read the data set's character set; every other VR gets the
        /// non-interpreted default for the direction.
        /// </summary>
        internal static CMasterLookup Encoding(DicomDataSet ds, CVRType v, byte[] data, bool write)
        {
            switch (v)
            {
                case CVRType.LO:
                case CVRType.LT:
                case CVRType.PN:
                case CVRType.SH:
                case CVRType.ST:
                case CVRType.UT:
                    break;
                default:
                    return write ? DefaultWriteNonInterpettedEncoding : DefaultReadNonInterpettedEncoding;
            }

            // Takes the first value of Specific Character Set, or the second if the first is empty
            // and more values exist. A still-empty result falls back to
            // DicomGlobal.DefaultCharacterSet.
            string cs = ds.ValidationDataSet[Keyword.SpecificCharacterSet].Component(1);
            if (cs == "" && ds.ValidationDataSet[Keyword.SpecificCharacterSet].Count > 1)
            {
                cs = ds.ValidationDataSet[Keyword.SpecificCharacterSet].Component(2);
            }

            if (cs == "") cs = DicomGlobal.DefaultCharacterSet;

            CMasterLookup lu = Encoding(cs, v, data);
            // An unknown name throws only when this registry flag is above 0; otherwise the
            // interpreted default for the direction is returned.
            if (lu == null && DicomGlobal.GetRegWord("FailOnUnknownCharacterSet", 0) > 0)
            {
                throw new DicomException(537);
            }

            if (lu != null) return lu;
            return write ? DefaultWriteInterpettedEncoding : DefaultReadInterpettedEncoding;
        }

        /// <summary>
        /// Handler for RegValuesChangedEvent: rereads the four registry flags so that changed
        /// values take effect for later calls.
        /// </summary>
        internal static void SetEncodings()
        {
            DefaultReadNonInterpettedEncoding = CMasterLookup.Default(false, false);
            DefaultReadInterpettedEncoding = CMasterLookup.Default(false, true);
            DefaultWriteNonInterpettedEncoding = CMasterLookup.Default(true, false);
            DefaultWriteInterpettedEncoding = CMasterLookup.Default(true, true);
        }

        /// <summary>
        /// Returns an encoding for cp whose encoder throws on chars it cannot map and whose decoder
        /// puts a replacement in place of invalid bytes instead of throwing.
        /// </summary>
        internal static System.Text.Encoding CachedEncoding(int cp)
        {
            return System.Text.Encoding.GetEncoding(cp, System.Text.EncoderFallback.ExceptionFallback,
                                                    System.Text.DecoderFallback.ReplacementFallback);
        }
    }
}
