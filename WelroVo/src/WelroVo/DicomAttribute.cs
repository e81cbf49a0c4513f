using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using WelroVo.Enums;
using WelroVo.UIDs;
using WelroVo.Validation;

namespace WelroVo
{
	/// <summary>
	/// This class represents a DICOM attribute
	/// </summary>
	/// <remarks>
	/// A DICOM attribute has:
	/// 1. A Group Number
	/// 2. An Element Number
	/// 3. A Data Element Value Representation (VR)
	/// 4. A Value
	/// Some attributes represent the beginning of sequences of DICOM data sets
	/// representing arrays of values.
	/// </remarks>
	
	public partial class DicomAttribute: IDisposable
	{
		#region Fields

        /// <summary>
        /// Matches any character outside 7-bit ASCII.
        /// </summary>
        internal static readonly Regex NonAsciiPattern = new Regex(@"[\x80-\uFFFF]");
        /// <summary>
        /// Succeeds only if the text contains no CR, LF, ESC or form feed.
        /// </summary>
        internal static readonly Regex ControlCharsPattern = new Regex(@"^[^\r\n\e\f]*$");
        /// <summary>
        /// Age string: three digits and a unit letter, e.g. "045Y".
        /// </summary>
        internal static readonly Regex AgeStringPattern = new Regex(@"^[0-9]{3}[DWMY]$");
        /// <summary>
        /// Decimal string with optional sign, fraction, exponent of up to three digits, and
        /// surrounding spaces.
        /// </summary>
        internal static readonly Regex DecimalStringPattern = new Regex(@"^ *[\+-]?[0-9]*(\.[0-9]*)?([Ee][\+-]?[0-9]{1,3})? *$");
        internal static readonly Regex IntegerStringPattern = new Regex(@"^ *[\+-]?[0-9]+ *$");
        /// <summary>
        /// Accepts a single date, an open or closed range joined by '-', or an empty string, since
        /// the whole second alternative is optional.
        /// </summary>
        internal static readonly Regex DatePattern = new Regex(@"^([0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2}(-)?([0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2})?|((-)?[0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2})?)$");
        /// <summary>
        /// Time or time range; each part is HH with optional minutes, seconds and up to six
        /// fraction digits, colons optional.
        /// </summary>
        internal static readonly Regex TimePattern = new Regex(@"^([\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?(-?([\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?)?)?|(-?[\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?))$");
        /// <summary>
        /// Date-time or range: 4 to 14 digits, up to six fraction digits and an optional signed
        /// offset of up to four digits.
        /// </summary>
        internal static readonly Regex DateTimePattern = new Regex(@"^(\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?(-?(\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?)?)?|-?\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?)$");
        internal static readonly Regex LeadingOrTrailingDotPattern = new Regex(@"^\.|\.$");
        internal static readonly Regex RepeatedDotPattern = new Regex(@"\.{2,}");
        internal static readonly Regex NoDotPattern = new Regex(@"^((?!\.).)*$");
        /// <summary>
        /// Flags a leading zero in a UID component, at the start or after a dot, e.g. "1.02".
        /// </summary>
        internal static readonly Regex LeadingZeroPattern = new Regex(@"(^0|\.0\d)");
        internal static readonly Regex NonNumericPattern = new Regex(@"[^\d\.]");
        /// <summary>
        /// Code strings allow only uppercase letters, digits, space and underscore.
        /// </summary>
        internal static readonly Regex InvalidCodeStringCharPattern = new Regex(@"[^0-9A-Z _]");
        internal static readonly Regex BackslashPattern = new Regex(@"\\");

		private static readonly char[] PaddingChars = {' '};
        internal static readonly char[] PaddingChars2 = {' ', '\0'};
        private static Encoding encoding = DicomMediaUtilities.GetAsciiEncoding();
        /// <summary>
        /// Shared default instance.
        /// </summary>
        internal static DicomAttribute EmptyAttribute = CreateDefault();

        internal static readonly string[] DateTimeFormats = 
        {
            "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy", 
            "yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff", "yyyyMMddHHmmss.ffff", "yyyyMMddHHmmss.fffff", "yyyyMMddHHmmss.ffffff", 
            "yyyyMMddHHmmssz", "yyyyMMddHHmmss.fz", "yyyyMMddHHmmss.ffz", "yyyyMMddHHmmss.fffz", "yyyyMMddHHmmss.ffffz", "yyyyMMddHHmmss.fffffz", "yyyyMMddHHmmss.ffffffz", 
            "yyyyMMddHHmmsszz", "yyyyMMddHHmmss.fzz", "yyyyMMddHHmmss.ffzz", "yyyyMMddHHmmss.fffzz", "yyyyMMddHHmmss.ffffzz", "yyyyMMddHHmmss.fffffzz", "yyyyMMddHHmmss.ffffffzz", 
            "yyyyMMddHHmmsszzz", "yyyyMMddHHmmss.fzzz", "yyyyMMddHHmmss.ffzzz", "yyyyMMddHHmmss.fffzzz", "yyyyMMddHHmmss.ffffzzz", "yyyyMMddHHmmss.fffffzzz", "yyyyMMddHHmmss.ffffffzzz"
        };

        internal static readonly string[] DateFormats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyy/MM/dd" };

        internal static readonly string[] TimeFormats = 
        {
            "HHmmss", "HHmm", "HH", "HHmmss.f", "HHmmss.ff", "HHmmss.fff", "HHmmss.ffff", "HHmmss.fffff", "HHmmss.ffffff", 
            "HHmmssz", "HHmmss.fz", "HHmmss.ffz", "HHmmss.fffz", "HHmmss.ffffz", "HHmmss.fffffz", "HHmmss.ffffffz", 
            "HHmmsszz", "HHmmss.fzz", "HHmmss.ffzz", "HHmmss.fffzz", "HHmmss.ffffzz", "HHmmss.fffffzz", "HHmmss.ffffffzz", 
            "HHmmsszzz", "HHmmss.fzzz", "HHmmss.ffzzz", "HHmmss.fffzzz", "HHmmss.ffffzzz", "HHmmss.fffffzzz", "HHmmss.ffffffzzz",
            "HH:mm:ss", "HH:mm:ssz", "HH:mm:ss.f", "HH:mm:ss.ff", "HH:mm:ss.fff", "HH:mm:ss.ffff", "HH:mm:ss.fffff", "HH:mm:ss.ffffff",
            "HH.mm.ss", "HH.mm.ssz", "HH.mm.ss.f", "HH.mm.ss.ff", "HH.mm.ss.fff", "HH.mm.ss.ffff", "HH.mm.ss.fffff"
        };

        private static readonly DicomDataSet emptyDataSet = new DicomDataSet();

		private string cachedText;
		internal DicomDataSet ParentDataSet;
        private DelayedDataRoutine delayedDataRoutine;
        private ushort[] UShortValues;
        private uint[] UIntValues;
        internal bool IsEmptyValue;
        internal bool IsDirty;
        private bool isReadOnly;
	    private object storedValue;
        private CVRType vrType;
        private long DataOffset;

	    private UID TransferSyntax;
	    private string bulkDataUri;
	    private object rawValue;
	    private const string OffendingAttributeMessage = "Offending attribute! ";

		#endregion

	    #region Properties

	    /// <summary>
        /// Return or set delegate to manage data
        /// </summary>
        public DelayedDataRoutine DelayedData { get { return delayedDataRoutine; } set { delayedDataRoutine = value; } }

        /// <summary>
        /// Group, element and VR code share one ushort array at indexes 0, 1 and 2; the array must
        /// exist before any of them is used.
        /// </summary>
        internal ushort _Group { get { return UShortValues[0]; } set { UShortValues[0] = value; } }
        internal ushort _Element { get { return UShortValues[1]; } set { UShortValues[1] = value; } }
        internal ushort VRCode { get { return UShortValues[2]; } set { UShortValues[2] = value; } }

        internal uint _WriteLength { get { return UIntValues[0]; } set { UIntValues[0] = value; } }
		/// <summary>
		/// The VR may never be null.
		/// </summary>
		internal CVRType VR2 { get { return vrType; } set { vrType = value ?? throw new ArgumentNullException("value"); } }

		/// <summary>
		/// Raw byte view of the stored value; null when it holds a sequence or pixel data.
		/// </summary>
		private byte[] data { get { return storedValue as byte[]; } set { storedValue = value; } }

        internal IEnumerable<DicomDataSet> sequence
        {
            get
            {
                // Sequence data still held as bytes is parsed on first access, which replaces
                // storedValue with the parsed items.
                IEnumerable<DicomDataSet> val = storedValue as IEnumerable<DicomDataSet>;
                byte[] data = storedValue as byte[];
                if (data != null)
                {
                    ReadFromBytes(data, ParentDataSet);
                    val = storedValue as IEnumerable<DicomDataSet>;
                }
                return val;
            }
            set { storedValue = value; }
        }

        /// <summary>
        /// Null unless the stored value is a FrameReader.
        /// </summary>
        internal FrameReader pixels { get { return storedValue as FrameReader; } set { storedValue = value; } }

        #endregion

        #region Method

        internal DicomAttribute(DicomDataSet A_0)
        {
            Initialize(A_0);
        }

        internal DicomAttribute(Keyword A_0, DicomDataSet A_1)
        {
            LoadElement(A_0, A_1);
        }

        internal DicomAttribute(ushort A_0, ushort A_1, DicomDataSet A_2)
        {
            LoadElement(A_0, A_1, A_2);
        }

        internal DicomAttribute(DicomDataSet A_0, FrameReader A_1)
        {
            LoadElement(WelroVo.Enums.Keyword.PixelData, A_0, A_1);
        }

        internal DicomAttribute(ushort A_0, ushort A_1, DicomDataSet A_2, FrameReader A_3)
        {
            LoadElement(A_0, A_1, A_2, A_3);
        }

        internal DicomAttribute(Keyword A_0, string A_1, DicomDataSet A_2)
        {
            LoadElement(A_0, A_2);
            // The string is stored after the element is loaded, so its VR is known when the text
            // is encoded.
            SetStringValue(A_1, true);
        }

        internal DicomAttribute(Keyword A_0, ushort A_1, DicomDataSet A_2)
        {
            LoadElement(A_0, A_2);
            // Bytes come in machine byte order from BitConverter.
            SetValueBytes(BitConverter.GetBytes(A_1), false);
        }

        internal DicomAttribute(Keyword A_0, uint A_1, DicomDataSet A_2)
        {
            LoadElement(A_0, A_2);
            SetValueBytes(BitConverter.GetBytes(A_1), false);
        }

        internal DicomAttribute(ushort A_0, ushort A_1, byte[] A_2, DicomDataSet A_3)
        {
            LoadElement(A_0, A_1, A_3);
            SetValueBytes(A_2, false);
        }

        internal DicomAttribute(Keyword A_0, byte[] A_1, DicomDataSet A_2)
        {
            LoadElement(A_0, A_2);
            SetValueBytes(A_1, false);
        }

        internal DicomAttribute(Keyword A_0, IEnumerable<DicomDataSet> A_1, DicomDataSet A_2)
        {
            LoadElement(A_0, A_2);
            sequence = A_1;
        }

        internal DicomAttribute(Keyword A_0, ushort[] A_1, DicomDataSet A_2)
        {
            LoadElement(A_0, A_2);
            SetValueBytes(DicomMediaUtilities.CopyUShortsToBytes(A_1), false);
        }

        internal DicomAttribute(Keyword A_0, byte[] A_1, CVRType A_2, DicomDataSet A_3)
        {
            LoadElement(A_0, A_3);
            SetVRByKeyword(A_0, A_2);

            // Pixel data goes through a FrameReader that reads it as implicit VR little endian;
            // all other values are stored as raw bytes.
            if (A_0 == WelroVo.Enums.Keyword.PixelData)
                pixels = FrameReader.CreateFromSource(A_1, TransferSyntaxes.ImplicitVRLittleEndian, ParentDataSet, false);
            else
                data = A_1;
        }

        /// <summary>
        /// Builds an attribute from an arbitrary .NET value, converting it to the stored encoding
        /// chosen by the resolved VR. Null or an empty string leaves the attribute flagged empty
        /// with no stored value.
        /// </summary>
        internal DicomAttribute(ushort A_0, ushort A_1, CVRType A_2, object A_3, DicomDataSet A_4)
        {
            LoadElement(A_0, A_1, A_4);
            ResolveVR(A_0, A_1, A_2);

            if (A_3 is DicomAttribute)
            {
                DicomAttribute attribute = A_3 as DicomAttribute;
                // Raw bytes are copied only when both data sets use the same Specific Character
                // Set string; otherwise the decoded Value is taken so the text is re-encoded for
                // this data set.
                if (VR2.IsString)
                    A_3 = ParentDataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String == attribute.ParentDataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String ? attribute.RawData : attribute.Value;
                else
                    A_3 = attribute.Value;
            }

            bool vrCheck = NeedsVrCheck(VR2, A_4);

            if (A_3 == null || A_3 as string == "")
            {
                IsEmptyValue = true;
                return;
            }

            IEnumerable items = A_3 is IEnumerable && !(A_3 is string) ? A_3 as IEnumerable : null;
            bool isList = items != null;

            bool typeFlag;
            int typeSize;
            TypeCode typeCode;
            ParseVrTypeCode(out typeFlag, out typeSize, out typeCode);

            bool rawString = A_3 is byte[] && VR2.IsString;

            // A multi-element array is refused when the VR check is off, except for raw string
            // bytes and the 0x5044 VR, which takes pixel data as a whole.
            if (isList && !rawString && A_3 is Array && !vrCheck && (A_3 as Array).GetLongLength(0) > 1 && (ushort)VR2 != 0x5044)
                throw new DicomException((DicomStreamBase)null, 18);

            // Each case value is the two ASCII letters of the VR packed high byte first, so 0x4353
            // is 'C' (0x43) then 'S' (0x53).
            switch ((ushort)VR2)
            {
                case 0x4145: // AE
                case 0x4153: // AS
                case 0x4353: // CS
                case 0x4453: // DS
                case 0x4953: // IS
                case 0x4C4F: // LO
                case 0x4C54: // LT
                case 0x504E: // PN
                case 0x5348: // SH
                case 0x5354: // ST
                case 0x5543: // UC
                case 0x5549: // UI
                case 0x5552: // UR
                case 0x5554: // UT
                    {
                        // Byte arrays for string VRs are taken as already encoded text and stored
                        // without formatting.
                        if (rawString)
                        {
                            SetValueBytes(A_3 as byte[], true);
                            return;
                        }

                        if (!isList)
                        {
                            string single = FormatValue(A_3, VR2.IsText);
                            // A value that formats to an empty string marks the attribute empty
                            // instead of storing zero-length text.
                            if (single.Length != 0)
                                SetStringValue(single, true);
                            else
                                IsEmptyValue = true;
                            return;
                        }

                        // List items are joined with a backslash, the DICOM multi-value separator;
                        // null items become empty values, so { "A", null, "B" } gives "A\\B" with
                        // an empty middle value.
                        string text2 = "";
                        bool data7 = true;
                        foreach (object item in items)
                        {
                            string val = item == null ? "" : FormatValue(item, VR2.IsText);
                            if (!data7)
                                text2 += "\\";
                            data7 = false;
                            // Each item is trimmed before joining, so padding inside one value
                            // cannot end up next to a separator.
                            text2 += val.Trim();
                        }
                        SetStringValue(text2, true);
                        return;
                    }

                case 0x4441: // DA
                case 0x4454: // DT
                case 0x544D: // TM
                    {
                        if (rawString)
                        {
                            SetValueBytes(A_3 as byte[], true);
                            return;
                        }

                        if (!isList)
                        {
                            SetStringValue(DicomMediaUtilities.FormatValue(A_3, VR2), true);
                            return;
                        }

                        string joined = "";
                        bool first = true;
                        foreach (object item in items)
                        {
                            if (!first)
                                joined += "\\";
                            first = false;
                            joined += DicomMediaUtilities.FormatValue(item, VR2);
                        }
                        SetStringValue(joined, true);
                        return;
                    }

                case 0x4154: // AT
                case 0x4644: // FD
                case 0x464C: // FL
                case 0x4F42: // OB
                case 0x4F44: // OD
                case 0x4F46: // OF
                case 0x4F4C: // OL
                case 0x4F57: // OW
                case 0x534C: // SL
                case 0x5353: // SS
                case 0x554C: // UL
                case 0x554E: // UN
                case 0x5553: // US
                case 0x5A32:
                case 0x5A33:
                case 0x5A35:
                    {
                        int len;
                        // A single scalar counts as one value for validation.
                        if (!isList)
                        {
                            data = ConvertToBytes(A_3, typeCode, typeFlag);
                            len = 1;
                        }
                        else if (A_3 is byte[])
                        {
                            // For a byte array the count passed to validation is the byte length,
                            // not a count of typed values.
                            len = (A_3 as byte[]).Length;
                            data = DicomMediaUtilities.CreateByteArray(DicomMediaUtilities.RoundUpToEvenFromInt(len));
                            Array.Copy(A_3 as byte[], data, len);
                        }
                        else
                        {
                            len = 0;
                            MemoryStream stream = new MemoryStream();
                            // Other lists are converted item by item; len counts items, not bytes.
                            foreach (object item in items)
                            {
                                byte[] data5 = ConvertToBytes(item, typeCode, typeFlag);
                                stream.Write(data5, 0, data5.Length);
                                ++len;
                            }
                            data = stream.ToArray();
                        }

                        // Values must have even length; an odd byte count gains one trailing zero
                        // byte, so 5 bytes become 6.
                        if ((data.Length & 1) > 0)
                        {
                            byte[] val2 = data;
                            Array.Resize<byte>(ref val2, val2.Length + 1);
                            data = val2;
                        }

                        ValidateAt(len, null, A_4.ValidationOptions);
                        return;
                    }

                case 0x5351: // SQ
                    {
                        IEnumerable<DicomDataSet> dataSets = A_3 as IEnumerable<DicomDataSet>;
                        // A sequence given as bytes is parsed into item data sets; any other
                        // non-data-set value is rejected.
                        if (dataSets == null)
                        {
                            byte[] bytes = A_3 as byte[];
                            if (bytes == null)
                                throw new DicomException((DicomStreamBase)null, 25);
                            ReadFromBytes(bytes, A_4);
                            return;
                        }

                        sequence = dataSets;
                        int numItems;
                        DicomDataSetCollection collection = dataSets as DicomDataSetCollection;
                        // Anything that is not a DicomDataSetCollection counts as one item.
                        if (collection is null) numItems = 1; else numItems = collection.Count;

                        // Query validation allows at most one sequence item.
                        if (object.Equals(A_4.ValidationOptions, ValidationOptions.Query) && numItems > 1)
                            throw new DicomException(600);
                        return;
                    }

                case 0x5044:
                    // Pixel data is wrapped in a FrameReader that reads it as implicit VR little
                    // endian.
                    pixels = FrameReader.CreateFromSource(A_3, TransferSyntaxes.ImplicitVRLittleEndian, ParentDataSet, true);
                    return;

                default:
                    throw new DicomException((DicomStreamBase)null, 70, VR2.ToString());
            }
        }
        #endregion
    }
}
