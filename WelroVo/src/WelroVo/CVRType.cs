/*
 * Wraps a two-character value-representation code packed into a 16-bit number, with the first
 * character in the high byte. It answers per-code questions: length limits, which are longer for
 * query values on some codes, and whether the code is a string, text or numeric string. It also
 * holds a set of shared validators. Conversions to and from string and UInt16, plus comparison
 * with UInt16, let callers test a CVRType directly against the constants below. The date, time and
 * date-time validators pair a pattern with a parse check that takes either one whole value or a
 * hyphen-separated range.
 */
using System;
using System.Globalization;
using System.Linq;
using WelroVo.Validation;

namespace WelroVo
{
    [System.Runtime.Serialization.DataContract]
    internal class CVRType
    {
        /// <summary>
        /// Backing field; its default of 0 equals Unspecified, so an instance made with the
        /// parameterless constructor is unspecified until set.
        /// </summary>
        ushort rawValue;
        /// <summary>
        /// The setter is private, so after construction only code inside this class, such as the
        /// conversion operators, can change the value.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ushort Value
        {
            get
            {
                return this.rawValue;
            }

            private set
            {
                this.rawValue = value;
            }
        } // **READ-ONLY**

        public CVRType()
        {
        }

        public CVRType(ushort val)
        {
            this.Value = val;
        }

        /// <summary>
        /// Only AS has a nonzero minimum, and it equals its MaxLength of 4, so AS values have a
        /// fixed length; every other code has minimum 0.
        /// </summary>
        public uint MinLength => this.Value == CVRType.AS ? 4u : 0u;

        /// <summary>
        /// Picks the upper limit by code. DA, DT and TM depend on VO.ForQuery; for example, DA
        /// allows 8 normally and 18 for a query. Codes without a case, such as SQ, OB, UN, UC and
        /// UR, fall to the default just below uint.MaxValue. OD, OF and UT return their own values
        /// near uint.MaxValue, which differ from the default.
        /// </summary>
        public uint MaxLength(ValidationOptions VO)
        {
            switch (this.Value)
            {
                case AE:
                    return 16u;
                case AS:
                    return 4u;
                case CS:
                    return 16u;
                case DA:
                    return VO.ForQuery ? 18u : 8u;
                case DS:
                    return 16;
                case DT:
                    return VO.ForQuery ? 54u : 26u;
                case IS:
                    return 12;
                case PN:
                    return 64;
                case LO:
                    return 64;
                case LT:
                    return 10240;
                case OD:
                    return uint.MaxValue - 8u;
                case OF:
                    return uint.MaxValue - 4u;
                case SH:
                    return 16;
                case TM:
                    return VO.ForQuery ? 28u : 16u;
                case UI:
                    return 64;
                case ST:
                    return 1024;
                case CVRType.AT:
                case CVRType.FL:
                    return 4;
                case CVRType.FD:
                    return 8;
                case CVRType.SL:
                    return 4;
                case CVRType.SS:
                    return 2;
                case CVRType.UL:
                    return 4;
                case CVRType.US:
                    return 2;
                case CVRType.UT:
                    return uint.MaxValue - 2u;
                default:
                    return uint.MaxValue - 1u;
            }
        }

        /// <summary>
        /// UC and UR count as strings here even though MaxLength gives them only the default limit.
        /// </summary>
        public bool IsString
        {
            get => this.Value switch
            {
                AE => true,
                AS => true,
                CS => true,
                DA => true,
                DS => true,
                DT => true,
                IS => true,
                LO => true,
                LT => true,
                PN => true,
                SH => true,
                ST => true,
                TM => true,
                UC => true,
                UI => true,
                UR => true,
                UT => true,
                _ => false
            };
        }

        /// <summary>
        /// Every code listed here is also a string in IsString.
        /// </summary>
        public bool IsText
        {
            get => this.Value switch
            {
                LT => true,
                ST => true,
                UR => true,
                UT => true,
                _ => false
            };
        }

        /// <summary>
        /// Both codes are also strings in IsString.
        /// </summary>
        public bool IsNumericString
        {
            get => this.Value switch
            {
                DS => true,
                IS => true,
                _ => false
            };
        }

        /// <summary>
        /// Each constant holds two characters, the first in the high byte, matching the layout used
        /// by the string conversion and ToString.
        /// </summary>
        public const UInt16
            AE = 0x4145,
            AS = 0x4153,
            AT = 0x4154,
            CS = 0x4353,
            DA = 0x4441,
            DS = 0x4453,
            DT = 0x4454,
            FL = 0x464C,
            FD = 0x4644,
            IS = 0x4953,
            LO = 0x4C4F,
            LT = 0x4C54,
            OB = 0x4F42,
            OD = 0x4F44,
            OF = 0x4F46,
            OL = 0x4F4C,
            OV = 0x4F56,
            OW = 0x4F57,
            PN = 0x504E,
            SH = 0x5348,
            SL = 0x534C,
            SQ = 0x5351,
            SS = 0x5353,
            ST = 0x5354,
            SV = 0x5356,
            TM = 0x544D,
            UC = 0x5543,
            UI = 0x5549,
            UL = 0x554C,
            UN = 0x554E,
            UR = 0x5552,
            US = 0x5553,
            UT = 0x5554,
            UV = 0x5556,

            USorSS = 0x5A32,
            USorOW = 0x5A33,
            ProprietaryFour = 0x5A34,
            ProprietaryFive = 0x5A35,

            OBorOW = 0x5044,
            NoneCode = 0x4E4F,
            Blank = 0x2020, // blank
            QuestionPair = 0x3F3F, // ??
            ImplicitUidCode = 0x4955;

        /// <summary>
        /// Codes that are not on the wire: no VR set yet (resolved from the dictionary when
        /// needed), and the dictionary's "either" VRs, resolved from the data set when written
        /// (DicomAttribute.ResolveVR). OB-or-OW is the PD code that ResolveVR keeps for pixel data
        /// and turns into OW elsewhere; US-or-SS (Z2) and US-or-OW (Z3) read with a 2 byte length
        /// (ValidateVR) as 16-bit values (ParseVrTypeCode).
        /// </summary>
        public const UInt16 Unspecified = 0;

        #region CVRType Validators

        /// <summary>
        /// Each validator pairs a pattern or predicate with its own numeric code. The predicates
        /// return true for an illegal value, as the PN check below does when a value holds more
        /// than four '^'.
        /// </summary>
        internal static readonly DicomAttribute.Validator Validator_NoBackslash = new DicomAttribute.Validator(DicomAttribute.BackslashPattern, 800, false);

        internal static readonly DicomAttribute.Validator ValidatorAE = new DicomAttribute.Validator(DicomAttribute.ControlCharsPattern, 803, true);

        internal static readonly DicomAttribute.Validator ValidatorAS = new DicomAttribute.Validator(DicomAttribute.AgeStringPattern, 804, true);

        internal static readonly DicomAttribute.Validator ValidatorCS = new DicomAttribute.Validator(DicomAttribute.InvalidCodeStringCharPattern, 805, false);

        internal static readonly DicomAttribute.Validator ValidatorDA = new DicomAttribute.Validator(CVRType.IllegalTryParseDate, DicomAttribute.DatePattern, 806, true);

        internal static readonly DicomAttribute.Validator ValidatorDS = new DicomAttribute.Validator(DicomAttribute.DecimalStringPattern, 807, true);

        internal static readonly DicomAttribute.Validator ValidatorDT = new DicomAttribute.Validator(CVRType.IllegalTryParseDateTime, DicomAttribute.DateTimePattern, 808, true);

        internal static readonly DicomAttribute.Validator ValidatorIS = new DicomAttribute.Validator(DicomAttribute.IntegerStringPattern, 809, true);

        internal static readonly DicomAttribute.Validator ValidatorPN_ExceedingComponentDelimeters = new DicomAttribute.Validator((string s) => s.Count((x) => x == '^') > 4, 811);

        internal static readonly DicomAttribute.Validator ValidatorTM = new DicomAttribute.Validator(CVRType.IllegalTryParseTime, DicomAttribute.TimePattern, 812, true);

        /// <summary>
        /// Flags a value that is not a well-formed relative or absolute URI, alongside the
        /// backslash pattern.
        /// </summary>
        internal static readonly DicomAttribute.Validator ValidatorUR = new DicomAttribute.Validator((string s) => !Uri.IsWellFormedUriString(s, UriKind.RelativeOrAbsolute), DicomAttribute.BackslashPattern, 813, false);

        internal static readonly DicomAttribute.Validator ValidatorUI_DOTStartEnd = new DicomAttribute.Validator(DicomAttribute.LeadingOrTrailingDotPattern, 814, false);
        internal static readonly DicomAttribute.Validator ValidatorUI_DOTDouble = new DicomAttribute.Validator(DicomAttribute.RepeatedDotPattern, 815, false);
        internal static readonly DicomAttribute.Validator ValidatorUI_DOTMissing = new DicomAttribute.Validator(DicomAttribute.NoDotPattern, 816, false);
        internal static readonly DicomAttribute.Validator ValidatorUI_Leading0 = new DicomAttribute.Validator(DicomAttribute.LeadingZeroPattern, 817, false);
        internal static readonly DicomAttribute.Validator ValidatorUI_NonNumeric = new DicomAttribute.Validator(DicomAttribute.NonNumericPattern, 818, false);

        /// <summary>
        /// These are properties rather than fields, so the field initializers above can read them
        /// even though they appear later; a later static readonly field would still be null when
        /// those initializers ran. Each access builds a new delegate.
        /// </summary>
        internal static Func<string, bool> IllegalTryParseTime => (s) => FailureParseAgainstFormats(out DateTime dt, s, DicomAttribute.TimeFormats);
        internal static Func<string, bool> IllegalTryParseDate => (s) =>
                                                                 {
                                                                     bool b = FailureParseAgainstFormats(out DateTime dt, s, DicomAttribute.DateFormats);
                                                                     // Illegal if parsing failed or the parsed date lies
                                                                     // outside the DicomGlobal bounds. On the range path
                                                                     // dt holds the last part's value, so
                                                                     // "20240101-20241231" checks 20241231 against the
                                                                     // bounds.
                                                                     return b |= dt < DicomGlobal.ValidDateMin || dt > DicomGlobal.ValidDateMax;
                                                                 };
        internal static Func<string, bool> IllegalTryParseDateTime => (s) =>
                                                                     {
                                                                         bool b = FailureParseAgainstFormats(out DateTime dt, s, DicomAttribute.DateTimeFormats);
                                                                         return b |= dt < DicomGlobal.ValidDateMin || dt > DicomGlobal.ValidDateMax;
                                                                     };

        /// <summary>
        /// Returns true when s is not valid under Formats. The out value is the whole parse on
        /// success, or else the result of the last hyphen-separated part.
        /// </summary>
        private static bool FailureParseAgainstFormats(out DateTime Value, string s, string[] Formats)
        {
            // Starts true and stays true only while every part parses, so returning its negation
            // reports failure if any single part fails.
            bool missing = true;
            Value = default(DateTime);

            // Text that parses whole is one value, so the hyphen of a negative offset such as
            // "20240131120000-0500" is not taken for a range.
            if (DateTime.TryParseExact(s, Formats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out Value))
                return false;

            // Otherwise a hyphen separates the two ends of a range, so each side is parsed on its
            // own. Text with no hyphen gives a single part.
            string[] atts = s.Split('-');
            for (int i = 0; i < atts.Length; ++i)
            {
                string att = atts[i];
                // Value is overwritten on each pass, so only the last part's date survives the
                // loop.
                missing &= DateTime.TryParseExact(att, Formats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out Value);
            }

            return !missing;
        }

        #endregion

        /// <summary>
        /// Equality compares only Value, and GetHashCode returns that same value widened to int, so
        /// equal instances hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is CVRType other && other.Value == this.Value;
        }

        public override int GetHashCode() => this.Value;

        public static implicit operator CVRType(UInt16 value)
        {
            return new CVRType() { Value = value };
        }

        public static implicit operator CVRType(string value)
        {
            // Reads only the first two characters, so the string needs at least two and any extra
            // are ignored. The unchecked cast wraps characters above 0xFF instead of throwing in a
            // checked context.
            return new CVRType() { Value = unchecked((UInt16)((value[0] << 8) + value[1])) };
        }

        public static implicit operator UInt16(CVRType value)
        {
            return value.Value;
        }

        /// <summary>
        /// Compares against the raw constants, so a test such as vr == CVRType.AE needs no
        /// conversion of the constant.
        /// </summary>
        public static bool operator ==(CVRType vr1, UInt16 value)
        {
            return vr1.Value == value;
        }

        public static bool operator !=(CVRType vr1, UInt16 value)
        {
            return vr1.Value != value;
        }

        public override string ToString()
        {
            // Inverse of the string conversion: the high byte gives the first character and the
            // low byte the second.
            return new string((char)(this.Value >> 8), 1) + new string((char)(this.Value & 255), 1);
        }
    }
}
