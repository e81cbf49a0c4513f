/*
 * Converts text values of a DICOM data set to and from bytes, choosing code pages from the data
 * set's Specific Character Set value. EncodeString and DecodeBytes both call ResolveCharacterSet,
 * which uses the defined term only for the text VRs SH, LO, ST, LT, PN and UT, and otherwise falls
 * back to defaults read from DicomGlobal settings. For ISO 2022 sets, DecodeBytes walks the bytes
 * one character at a time, sends each byte to a literal or an interpreted decoder by its high bit,
 * and swaps decoders when an ESC sequence matches the escape table. The lookup tables are built
 * once in the static constructor. The four default sets are re-read whenever DicomGlobal raises
 * RegValuesChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
    internal class CharacterSetCodec
    {
        static CharacterSetCodec() {
            // Table order matters: MatchEscape returns the first entry whose bytes follow an ESC.
            // The flag decides whether DecodeBytes replaces the decoder for high-bit bytes (true)
            // or for bytes with the high bit clear (false).
            escapeSequences = new EscapeSequenceInfo[]
            {
                new EscapeSequenceInfo( new byte[]{40,66,}, false, 0 ),        // ASCII
                new EscapeSequenceInfo( new byte[]{45,65,}, true, 28591 ),     // Latin alphabet No 1, Western Europe
                new EscapeSequenceInfo( new byte[]{45,66,}, true, 28592 ),     // Latin alphabet No 2, Eastern Europe
                new EscapeSequenceInfo( new byte[]{45,67,}, true, 28593 ),     // Latin alphabet No 3, South Europe
                new EscapeSequenceInfo( new byte[]{45,68,}, true, 28594 ),     // Latin alphabet No 4, North Europe
                new EscapeSequenceInfo( new byte[]{45,76,}, true, 28595 ),     // Cyrillic
                new EscapeSequenceInfo( new byte[]{45,71,}, true, 28596 ),     // Arabic
                new EscapeSequenceInfo( new byte[]{45,70,}, true, 28597 ),     // Greek
                new EscapeSequenceInfo( new byte[]{45,72,}, true, 28598 ),     // Hebrew
                new EscapeSequenceInfo( new byte[]{45,77,}, true, 28599 ),     // Latin alphabet No 5, Turkish
                new EscapeSequenceInfo( new byte[]{41,73,}, true, 50220 ),     // Japanese Katakana
                new EscapeSequenceInfo( new byte[]{40,74,}, false, 50220 ),    // Japanese Romaji
                new EscapeSequenceInfo( new byte[]{45,84,}, true, 874 ),       // Thai
                new EscapeSequenceInfo( new byte[]{36,66,}, false, 50221 ),    // Japanese Multi-byte Kanji (JIS X 0208)
                new EscapeSequenceInfo( new byte[]{36,40,68,}, false, 50220 ), // Japanese Multi-byte Supplementary Kanji (JIS X 0212)
                new EscapeSequenceInfo( new byte[]{36,41,67,}, true, 50225 ),  // Korean (KS X 1001)
                new EscapeSequenceInfo( new byte[]{37,71,}, false, 65001 ),    // UTF8
                new EscapeSequenceInfo( new byte[]{36,65,}, true, 936 ) ,      // Simplified Chinese (GB 2312)
                new EscapeSequenceInfo( new byte[]{36,41,65}, true, 936 )      // Simplified Chinese, alternative escape
            };
            // FindCharacterSet returns the first entry whose DefinedTerm equals the normalized
            // term exactly. The first number is the code page for bytes with the high bit clear
            // and the second is for bytes with it set. Entries flagged true take the escape-aware
            // path in DecodeBytes.
            characterSets = new CharacterSetInfo[]
            {
                new CharacterSetInfo( "", 0,0,false),
                new CharacterSetInfo( "ISO IR 6",0,0,false),
                new CharacterSetInfo( "ISO IR 100", 28591,28591,false),
                new CharacterSetInfo( "ISO IR 101", 28592,28592,false),
                new CharacterSetInfo( "ISO IR 109", 28593,28593,false),
                new CharacterSetInfo( "ISO IR 110", 28594,28594,false),
                new CharacterSetInfo( "ISO IR 144", 28595,28595,false),
                new CharacterSetInfo( "ISO IR 127", 28596,28596,false),
                new CharacterSetInfo( "ISO IR 126", 28597,28597,false),
                new CharacterSetInfo( "ISO IR 138", 28598,28598,false),
                new CharacterSetInfo( "ISO IR 148", 28599,28599,false),
                new CharacterSetInfo( "ISO IR 13", 932,932,false),
                new CharacterSetInfo( "ISO IR 166", 874, 874 ,false),
                new CharacterSetInfo( "ISO 2022 IR 6",0, 0,true),
                new CharacterSetInfo( "ISO 2022 IR 100",28591,28591,true),
                new CharacterSetInfo( "ISO 2022 IR 101",28592,28592,true),
                new CharacterSetInfo( "ISO 2022 IR 109",28593,28593,true),
                new CharacterSetInfo( "ISO 2022 IR 110",28594,28594,true),
                new CharacterSetInfo( "ISO 2022 IR 144",28595,28595,true),
                new CharacterSetInfo( "ISO 2022 IR 127",28596,28596,true),
                new CharacterSetInfo( "ISO 2022 IR 126",28597,28597,true),
                new CharacterSetInfo( "ISO 2022 IR 138",28598,28598,true),
                new CharacterSetInfo( "ISO 2022 IR 148",28599,28599,true),
                new CharacterSetInfo( "ISO 2022 IR 13", 932,932,true),
                new CharacterSetInfo( "ISO 2022 IR 166", 874, 874,true),
                new CharacterSetInfo( "ISO 2022 IR 87", 50221, 0,true),
                new CharacterSetInfo( "ISO 2022 IR 159", 50220, 0,true),
                new CharacterSetInfo( "ISO 2022 IR 149", 0, 50225,true),
                new CharacterSetInfo( "ISO IR 192", 65001, 65001,false),
                new CharacterSetInfo( "GB18030", 54936,54936,false),
                new CharacterSetInfo( "GB2312",936,936,false),
                new CharacterSetInfo( "BIG5", 950,950,false)
            };

            // These run after both tables are built. The Default pair serves reads and the
            // ForcedAscii pair serves writes, and each is either the Windows-1252 or the ASCII set
            // depending on its setting.
            DefaultCharacterSet = CharacterSetInfo.GetCharacterSet(false,false);
            DefaultInterpretedCharacterSet = CharacterSetInfo.GetCharacterSet(false, true);
            ForcedAsciiCharacterSet = CharacterSetInfo.GetCharacterSet(true, false);
            ForcedAsciiInterpretedCharacterSet = CharacterSetInfo.GetCharacterSet(true, true);

            // The handler re-picks the four defaults whenever settings change, which is why those
            // fields are not readonly.
            DicomGlobal.RegValuesChangedEvent += ReloadCharacterSets;
        }
        /// <summary>
        /// Holds one designator: the bytes that follow ESC, the code page it switches to, and
        /// whether it replaces the high-bit decoder or the plain one.
        /// </summary>
        private class EscapeSequenceInfo
        {
            internal readonly int CodePage;
            internal readonly bool IsIso2022;
            internal readonly byte[] EscapeBytes;
            internal EscapeSequenceInfo(byte[] escapeBytes, bool isIso2022, int codePage)
            {
                this.EscapeBytes = escapeBytes;
                this.IsIso2022 = isIso2022;
                CodePage = codePage;
            }
            internal bool IsUtf8()
            {
                return CodePage == 65001;
            }
            /// <summary>
            /// Expects position on an ESC byte. For example, with bytes 27,40,66 at position 0, the
            /// first table entry matches, position ends at 3, and that entry is returned.
            /// </summary>
            internal static EscapeSequenceInfo MatchEscape(byte[] bytes, ref int position)
            {
                // This steps past the ESC byte itself. The step is kept even when nothing matches
                // and null is returned, so the caller resumes at the byte after the ESC.
                position++;
                foreach (EscapeSequenceInfo sequence in CharacterSetCodec.escapeSequences)
                {
                    bool matched = true;
                    for (int index = 0; index < sequence.EscapeBytes.Length; index++)
                    {
                        // An escape cut off by the end of the array fails to match instead of
                        // indexing past the end.
                        if (position + index >= bytes.Length || bytes[position + index] != sequence.EscapeBytes[index])
                        {
                            matched = false;
                            break;
                        }
                    }
                    if (matched)
                    {
                        position += sequence.EscapeBytes.Length;
                        return sequence;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The literal page decodes bytes whose high bit is clear, and non-ISO 2022 values as a
        /// whole. The interpreted page decodes bytes whose high bit is set.
        /// </summary>
        internal class CharacterSetInfo // maps a Specific Character Set defined term to code pages
        {
            private static readonly CharacterSetInfo windows1252CharacterSet;
            private static readonly CharacterSetInfo asciiCharacterSet;
            internal int LiteralCodePage;
            internal int InterpretedCodePage;
            internal string DefinedTerm;
            internal bool IsIso2022Set;
            static CharacterSetInfo()
            {
                windows1252CharacterSet = new CharacterSetInfo( "", 1252, 1252, false );
                asciiCharacterSet = new CharacterSetInfo( "", 20127, 20127, false );
            }
            internal CharacterSetInfo( string definedTerm, int literalCodePage, int interpretedCodePage, bool isIso2022Set )
            {
                DefinedTerm = definedTerm;
                LiteralCodePage = literalCodePage;
                InterpretedCodePage = interpretedCodePage;
                IsIso2022Set = isIso2022Set;
            }
            /// <summary>
            /// Reads one of four integer settings named by the two flags. A value above zero
            /// selects ASCII (20127); zero, or the 0 default when unset, selects Windows-1252.
            /// </summary>
            internal static CharacterSetInfo GetCharacterSet( bool forWriting, bool interpreted )
            {
                string key;
                if ( forWriting ) key = interpreted ? "ForceASCIIInterpretedWrite" : "ForceASCIINonInterpretedWrite";
                else key = interpreted ? "ForceASCIIInterpretedRead" : "ForceASCIINonInterpretedRead";
                return DicomGlobal.GetRegWord( key, 0 ) > 0 ? asciiCharacterSet : windows1252CharacterSet;
            }
        }

        private static readonly EscapeSequenceInfo[] escapeSequences;
        private static readonly CharacterSetInfo[] characterSets;

        internal static CharacterSetInfo DefaultCharacterSet;
        internal static CharacterSetInfo DefaultInterpretedCharacterSet;
        internal static CharacterSetInfo ForcedAsciiCharacterSet;
        internal static CharacterSetInfo ForcedAsciiInterpretedCharacterSet;


        /// <summary>
        /// For text VRs, unencodable characters throw, because GetEncodingByCodePage uses the
        /// exception fallback for encoding.
        /// </summary>
        internal static byte[] EncodeString( DicomDataSet dataSet, CVRType vr, string value )
        {
            // Resolution comes before the null check, so an unknown term can throw DicomException
            // even when value is null.
            CharacterSetInfo characterSet = ResolveCharacterSet( dataSet.EffectiveValidationSet, vr, null, true );
            if ( value == null ) return Array.Empty<byte>();
            // The high-bit rewrite below runs only when the interpreted page is 50225; every other
            // set encodes with its literal page alone.
            if ( characterSet.InterpretedCodePage != 50225 )
            {
                return GetEncodingByCodePage(characterSet.LiteralCodePage).GetBytes(value);
            }

            byte[] encoded = GetEncodingByCodePage( characterSet.InterpretedCodePage ).GetBytes( value );
            List<byte> result = new List<byte>();
            byte highBit = 0;

            // Each 14 or 15 byte is dropped and toggles the high bit on the bytes after it. For
            // example, 14,0x21,0x22,15,0x41 becomes 0xA1,0xA2,0x41.
            for ( int index = 0; index < encoded.Length; index++ )
            {
                byte current = encoded[ index ];
                if ( current == 14 || current == 15 )
                {
                    highBit ^= 0x80;
                }
                else
                {
                    result.Add( (byte)( current | highBit ) );
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Value must be non-null, since its Length is read without a check. Invalid bytes decode
        /// to replacement characters instead of throwing.
        /// </summary>
        internal static string DecodeBytes( DicomDataSet dataSet, CVRType vr, byte[] value )
        {
            CharacterSetInfo characterSet = ResolveCharacterSet( dataSet, vr, value, false );
            if ( !characterSet.IsIso2022Set )
            {
                return GetEncodingByCodePage(characterSet.LiteralCodePage).GetString(value, 0, value.Length);
            }

            // ISO 2022 decoders expect 7-bit bytes, so a copy with the high bit masked off is
            // decoded when the pages differ or an escape selects a 7-bit G1 set. The original value still
            // decides which decoder a byte goes to.
            byte[] strippedValue = value.Clone() as byte[];
            for ( int index = 0; index < strippedValue.Length; index++ )
            {
                strippedValue[ index ] &= 0x7f;
            }

            int position = 0;
            int charCount = 0;
            // Each step writes at most two chars.
            char[] chars = new char[ value.Length * 2 + 1 ];
            System.Text.Encoding literalEncoding = GetEncodingByCodePage( characterSet.LiteralCodePage );
            System.Text.Encoding interpretedEncoding = GetEncodingByCodePage( characterSet.InterpretedCodePage );
            System.Text.Decoder literalDecoder = literalEncoding.GetDecoder();
            System.Text.Decoder interpretedDecoder = interpretedEncoding.GetDecoder();
            // This starts true when the set's two pages differ. Escapes then reset it, and only
            // the 50220 and 50225 pages keep it on.
            bool stripHighBit = characterSet.LiteralCodePage != characterSet.InterpretedCodePage;
            int iterations = 0;

            // Three passes per input byte bound the loop even if a step leaves position where it
            // was.
            while ( position < value.Length && iterations < value.Length * 3 )
            {
                iterations++;
                bool escapeHandled = false;
                if ( value[ position ] == 27 )
                {
                    char[] scratch = new char[ 1 ];
                    int escapeStart = position;
                    // If no entry matches, position has still moved past the ESC, so that byte is
                    // skipped and escapeHandled stays false.
                    EscapeSequenceInfo escape = EscapeSequenceInfo.MatchEscape( value, ref position );
                    if ( escape != null )
                    {
                        escapeHandled = true;
                        if ( escape.IsIso2022 )
                        {
                            // A fresh decoder is primed with the escape bytes and then a 14 byte,
                            // so its shift state selects the new set. The chars written to scratch
                            // are thrown away. This encoding uses the default fallbacks, not those
                            // of GetEncodingByCodePage.
                            System.Text.Encoding escapeEncoding = System.Text.Encoding.GetEncoding( escape.CodePage );
                            interpretedDecoder.Reset();
                            interpretedDecoder = escapeEncoding.GetDecoder();
                            stripHighBit = escape.CodePage == 50220 || escape.CodePage == 50225;
                            interpretedDecoder.Convert( value, escapeStart, position - escapeStart, scratch, 0, 1, false, out _, out _, out _ );
                            interpretedDecoder.Convert( new byte[] { 14 }, 0, 1, scratch, 0, 1, false, out _, out _, out _ );
                        }
                        else
                        {
                            literalEncoding = System.Text.Encoding.GetEncoding( escape.CodePage );
                            literalDecoder.Reset();
                            literalDecoder = literalEncoding.GetDecoder();
                            if ( escape.IsUtf8() )
                            {
                                // After a UTF-8 escape, both decoders are the same object, so
                                // high-bit bytes also go to UTF-8.
                                interpretedDecoder = literalDecoder;
                            }
                            else
                            {
                                literalDecoder.Convert( value, escapeStart, position - escapeStart, scratch, 0, 1, false, out _, out _, out _ );
                            }
                        }
                    }
                }

                // An escape uses the whole step, and decoding resumes on the next loop pass.
                if ( escapeHandled || position >= value.Length ) continue;

                // The original byte picks the decoder even when the stripped copy is decoded. For
                // example, 0x41 goes to the literal decoder and 0xC1 goes to the interpreted one.
                System.Text.Decoder decoder = ( value[ position ] & 0x80 ) > 0 ? interpretedDecoder : literalDecoder;
                int bytesUsed = 1;
                int charsUsed = 0;

                try
                {
                    // All remaining bytes are offered but only one char is allowed, so a multibyte
                    // character is consumed whole and the next byte can switch decoders.
                    decoder.Convert( stripHighBit ? strippedValue : value, position, value.Length - position, chars, charCount, 1, false, out bytesUsed, out charsUsed, out _ );
                }
                catch ( ArgumentException )
                {
                    try
                    {
                        // When a single char does not fit, the same bytes are decoded again with
                        // room for a surrogate pair.
                        decoder.Convert( stripHighBit ? strippedValue : value, position, value.Length - position, chars, charCount, 2, false, out bytesUsed, out charsUsed, out _ );
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }

                // bytesUsed starts each step at 1, and any exception other than ArgumentException
                // is swallowed before this advance.
                position += bytesUsed;
                charCount += charsUsed;
            }
            return new string( chars, 0, charCount );
        }

        /// <summary>
        /// Hyphens and underscores become spaces, so "ISO_IR 100" matches "ISO IR 100". The lookup
        /// is case-sensitive and returns null when no entry matches.
        /// </summary>
        internal static CharacterSetInfo FindCharacterSet( string definedTerm, CVRType vr, byte[] value )
        {
            definedTerm = definedTerm.Replace( "-", " " ).Replace( "_", " " );
            if ( value != null && DicomGlobal.Assume2022Escapes && definedTerm.StartsWith( "ISO IR" ) )
            {
                foreach ( byte current in value )
                {
                    if ( current == 27 )
                    {
                        // With Assume2022Escapes on, any ESC byte in the value upgrades a plain
                        // term, e.g. "ISO IR 100" to "ISO 2022 IR 100". Only decoding passes a
                        // value, so this applies only there.
                        definedTerm = definedTerm.Replace( "ISO", "ISO 2022" );
                        break;
                    }
                }
            }

            foreach ( CharacterSetInfo characterSet in CharacterSetCodec.characterSets )
            {
                if ( characterSet.DefinedTerm == definedTerm ) return characterSet;
            }
            return null;
        }
        /// <summary>
        /// encodeOnly chooses the write defaults (ForcedAscii pair) over the read defaults. The
        /// interpreted variant is returned only when the term is not found.
        /// </summary>
        internal static CharacterSetInfo ResolveCharacterSet( DicomDataSet dataSet, CVRType vr, byte[] value, bool encodeOnly )
        {
            switch ( vr )
            {
                case CVRType.SH:
                case CVRType.LO:
                case CVRType.ST:
                case CVRType.LT:
                case CVRType.PN:
                case CVRType.UT:
                    break;
                default:
                    return encodeOnly ? ForcedAsciiCharacterSet : DefaultCharacterSet;
            }

            // The first value part is used; if it is empty and more parts exist, the second is
            // used; if it is still empty, the global default term is used.
            string definedTerm = dataSet.ValidationDataSet[ Keyword.SpecificCharacterSet ].GetValuePart( 1 );
            if ( definedTerm == "" && dataSet.ValidationDataSet[ Keyword.SpecificCharacterSet ].Count > 1 )
                definedTerm = dataSet.ValidationDataSet[ Keyword.SpecificCharacterSet ].GetValuePart( 2 );
            if ( definedTerm == "" )
                definedTerm = DicomGlobal.DefaultCharacterSet;

            CharacterSetInfo characterSet = FindCharacterSet( definedTerm, vr, value );
            // With FailOnUnknownCharacterSet above zero, an unrecognized term throws instead of
            // falling back.
            if ( characterSet == null && DicomGlobal.GetRegWord( "FailOnUnknownCharacterSet", 0 ) > 0 )
                throw new DicomException( 537 );
            if ( characterSet != null ) return characterSet;
            return encodeOnly ? ForcedAsciiInterpretedCharacterSet : DefaultInterpretedCharacterSet;
        }
        /// <summary>
        /// Same four calls as the static constructor, in the same order; this is the
        /// RegValuesChangedEvent handler.
        /// </summary>
        internal static void ReloadCharacterSets()
        {
            DefaultCharacterSet = CharacterSetInfo.GetCharacterSet( false, false );
            DefaultInterpretedCharacterSet = CharacterSetInfo.GetCharacterSet( false, true );
            ForcedAsciiCharacterSet = CharacterSetInfo.GetCharacterSet( true, false );
            ForcedAsciiInterpretedCharacterSet = CharacterSetInfo.GetCharacterSet( true, true );
        }
        /// <summary>
        /// Encoding throws on characters the page cannot hold, while decoding substitutes
        /// replacement characters for bad bytes.
        /// </summary>
        internal static System.Text.Encoding GetEncodingByCodePage( int codePage )
        {
            return System.Text.Encoding.GetEncoding( codePage, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ReplacementFallback );
        }
    }
}
