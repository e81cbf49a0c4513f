/*
 * Defines a DICOM attribute's state and its constructors. The tag's group and element and the VR
 * code sit in a small ushort array, and a single object slot holds the value as raw bytes, a
 * dataset sequence or a FrameReader. Static regex patterns and date/time format lists are kept
 * alongside. Every constructor first calls Initialize or LoadElement against the owning dataset,
 * then may store a value through SetValueBytes, SetStringValue or the slot accessors. The general
 * object-taking constructor converts its input by the resolved VR: text is formatted and joined
 * with backslashes, binary values become even-length bytes, sequences are stored or parsed, and
 * combined pixel data goes to a FrameReader. Sequence bytes are parsed lazily on first read of the
 * sequence accessor.
 */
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
        /// Matches any single character from U+0080 upward, so any hit means the text is not plain
        /// ASCII.
        /// </summary>
        internal static readonly Regex NonAsciiPattern = new Regex(@"[\x80-\uFFFF]");
        /// <summary>
        /// Anchored over the whole string, it matches only when no CR, LF, ESC or form feed appears
        /// anywhere, so a failed match signals one of those characters.
        /// </summary>
        internal static readonly Regex ControlCharsPattern = new Regex(@"^[^\r\n\e\f]*$");
        /// <summary>
        /// Exactly three digits and one unit letter D, W, M or Y, such as 045Y; lowercase letters
        /// or any other length fail.
        /// </summary>
        internal static readonly Regex AgeStringPattern = new Regex(@"^[0-9]{3}[DWMY]$");
        /// <summary>
        /// Optional surrounding spaces, sign, digits, fraction and an exponent of one to three
        /// digits; because every part is optional, an empty or all-space string also matches.
        /// </summary>
        internal static readonly Regex DecimalStringPattern = new Regex(@"^ *[\+-]?[0-9]*(\.[0-9]*)?([Ee][\+-]?[0-9]{1,3})? *$");
        /// <summary>
        /// Needs at least one digit, with optional sign and surrounding spaces; 1.0 fails because
        /// no dot is allowed.
        /// </summary>
        internal static readonly Regex IntegerStringPattern = new Regex(@"^ *[\+-]?[0-9]+ *$");
        /// <summary>
        /// Accepts an eight-digit date with optional dots between its parts, an optional hyphen and
        /// optional second date for a range, or a hyphen followed by one date; the empty string
        /// also matches.
        /// </summary>
        internal static readonly Regex DatePattern = new Regex(@"^([0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2}(-)?([0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2})?|((-)?[0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2})?)$");
        /// <summary>
        /// Hours, then optional minutes and seconds each with an optional colon, then a fraction of
        /// one to six digits; a hyphen and second time form a range. For example 1230 and
        /// 12:30:45.5 match, while 12:30:45.1234567 fails on its seventh fraction digit.
        /// </summary>
        internal static readonly Regex TimePattern = new Regex(@"^([\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?(-?([\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?)?)?|(-?[\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?))$");
        /// <summary>
        /// Four to fourteen digits, an optional fraction of one to six digits and an optional
        /// signed offset of one to four digits, alone or as a hyphenated range.
        /// </summary>
        internal static readonly Regex DateTimePattern = new Regex(@"^(\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?(-?(\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?)?)?|-?\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?)$");
        /// <summary>
        /// These three patterns find a dot at the start or end, two or more dots in a row, and
        /// (NoDotPattern) a string containing no dot at all.
        /// </summary>
        internal static readonly Regex LeadingOrTrailingDotPattern = new Regex(@"^\.|\.$");
        internal static readonly Regex RepeatedDotPattern = new Regex(@"\.{2,}");
        internal static readonly Regex NoDotPattern = new Regex(@"^((?!\.).)*$");
        /// <summary>
        /// Hits a string starting with 0 or any component that starts with 0 followed by another
        /// digit: 1.02 and 0.1 match, 1.2.0 and 1.0.1 do not.
        /// </summary>
        internal static readonly Regex LeadingZeroPattern = new Regex(@"(^0|\.0\d)");
        /// <summary>
        /// Any character other than a digit or a dot.
        /// </summary>
        internal static readonly Regex NonNumericPattern = new Regex(@"[^\d\.]");
        /// <summary>
        /// Any character outside digits, uppercase A to Z, space and underscore, so a match means a
        /// disallowed character is present.
        /// </summary>
        internal static readonly Regex InvalidCodeStringCharPattern = new Regex(@"[^0-9A-Z _]");
        /// <summary>
        /// One literal backslash, the separator between multiple values.
        /// </summary>
        internal static readonly Regex BackslashPattern = new Regex(@"\\");

		/// <summary>
		/// PaddingChars trims spaces only; PaddingChars2 also strips NUL bytes.
		/// </summary>
		private static readonly char[] PaddingChars = {' '};
        internal static readonly char[] PaddingChars2 = {' ', '\0'};
        private static Encoding encoding = DicomMediaUtilities.GetAsciiEncoding();
        /// <summary>
        /// C# runs static initializers in their order in this file, so CreateDefault runs before
        /// DateTimeFormats, DateFormats, TimeFormats and emptyDataSet below are assigned.
        /// </summary>
        internal static DicomAttribute EmptyAttribute = CreateDefault();

        /// <summary>
        /// Custom DateTime formats from full seconds down to year only, then one to six fraction
        /// digits, then the same with z, zz and zzz offset specifiers.
        /// </summary>
        internal static readonly string[] DateTimeFormats = 
        {
            "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy", 
            "yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff", "yyyyMMddHHmmss.ffff", "yyyyMMddHHmmss.fffff", "yyyyMMddHHmmss.ffffff", 
            "yyyyMMddHHmmssz", "yyyyMMddHHmmss.fz", "yyyyMMddHHmmss.ffz", "yyyyMMddHHmmss.fffz", "yyyyMMddHHmmss.ffffz", "yyyyMMddHHmmss.fffffz", "yyyyMMddHHmmss.ffffffz", 
            "yyyyMMddHHmmsszz", "yyyyMMddHHmmss.fzz", "yyyyMMddHHmmss.ffzz", "yyyyMMddHHmmss.fffzz", "yyyyMMddHHmmss.ffffzz", "yyyyMMddHHmmss.fffffzz", "yyyyMMddHHmmss.ffffffzz", 
            "yyyyMMddHHmmsszzz", "yyyyMMddHHmmss.fzzz", "yyyyMMddHHmmss.ffzzz", "yyyyMMddHHmmss.fffzzz", "yyyyMMddHHmmss.ffffzzz", "yyyyMMddHHmmss.fffffzzz", "yyyyMMddHHmmss.ffffffzzz"
        };

        /// <summary>
        /// Compact form first, then dash, dot and slash separated forms.
        /// </summary>
        internal static readonly string[] DateFormats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyy/MM/dd" };

        /// <summary>
        /// Compact HHmmss forms with fractions and offsets, then colon and dot separated forms; the
        /// dot-separated form stops at five fraction digits.
        /// </summary>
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
        /// <summary>
        /// Through the accessors below, UShortValues[0..2] hold group, element and VR code and
        /// UIntValues[0] the write length; both arrays must exist before those accessors run, since
        /// they index them directly.
        /// </summary>
        private ushort[] UShortValues;
        private uint[] UIntValues;
        internal bool IsEmptyValue;
        internal bool IsDirty;
        private bool isReadOnly;
	    /// <summary>
	    /// One slot for the value: a byte array, an enumerable of datasets or a FrameReader. The
	    /// data, sequence and pixels accessors each cast it to their own type and yield null
	    /// otherwise, so setting one replaces whatever was there.
	    /// </summary>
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

        internal ushort _Group { get { return UShortValues[0]; } set { UShortValues[0] = value; } }
        internal ushort _Element { get { return UShortValues[1]; } set { UShortValues[1] = value; } }
        internal ushort VRCode { get { return UShortValues[2]; } set { UShortValues[2] = value; } }

        internal uint _WriteLength { get { return UIntValues[0]; } set { UIntValues[0] = value; } }
		/// <summary>
		/// Refuses null, so readers of VR2 can use it without a null check.
		/// </summary>
		internal CVRType VR2 { get { return vrType; } set { vrType = value ?? throw new ArgumentNullException("value"); } }

		private byte[] data { get { return storedValue as byte[]; } set { storedValue = value; } }

        internal IEnumerable<DicomDataSet> sequence
        {
            // A byte array is never an IEnumerable<DicomDataSet>, so val starts null when bytes
            // are held; those bytes are then parsed against the parent dataset on this first read.
            get
            {
                IEnumerable<DicomDataSet> val = storedValue as IEnumerable<DicomDataSet>;
                byte[] data = storedValue as byte[];
                if (data != null)
                {
                    ReadFromBytes(data, ParentDataSet);
                    // Re-reads the slot after ReadFromBytes; if it still holds no dataset
                    // sequence, the getter returns null.
                    val = storedValue as IEnumerable<DicomDataSet>;
                }
                return val;
            }
            set { storedValue = value; }
        }

        internal FrameReader pixels { get { return storedValue as FrameReader; } set { storedValue = value; } }

        #endregion

        #region Method

        internal DicomAttribute(DicomDataSet dataSet)
        {
            Initialize(dataSet);
        }

        internal DicomAttribute(Keyword keyword, DicomDataSet dataSet)
        {
            LoadElement(keyword, dataSet);
        }

        internal DicomAttribute(ushort group, ushort element, DicomDataSet dataSet)
        {
            LoadElement(group, element, dataSet);
        }

        internal DicomAttribute(DicomDataSet dataSet, FrameReader pixelData)
        {
            LoadElement(WelroVo.Enums.Keyword.PixelData, dataSet, pixelData);
        }

        internal DicomAttribute(ushort group, ushort element, DicomDataSet dataSet, FrameReader pixelData)
        {
            LoadElement(group, element, dataSet, pixelData);
        }

        internal DicomAttribute(Keyword keyword, string value, DicomDataSet dataSet)
        {
            LoadElement(keyword, dataSet);
            SetStringValue(value, true);
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, which is little-endian on common .NET
        /// platforms, giving two bytes here and four in the uint overload.
        /// </summary>
        internal DicomAttribute(Keyword keyword, ushort value, DicomDataSet dataSet)
        {
            LoadElement(keyword, dataSet);
            SetValueBytes(BitConverter.GetBytes(value), false);
        }

        internal DicomAttribute(Keyword keyword, uint value, DicomDataSet dataSet)
        {
            LoadElement(keyword, dataSet);
            SetValueBytes(BitConverter.GetBytes(value), false);
        }

        internal DicomAttribute(ushort group, ushort element, byte[] value, DicomDataSet dataSet)
        {
            LoadElement(group, element, dataSet);
            SetValueBytes(value, false);
        }

        internal DicomAttribute(Keyword keyword, byte[] value, DicomDataSet dataSet)
        {
            LoadElement(keyword, dataSet);
            SetValueBytes(value, false);
        }

        internal DicomAttribute(Keyword keyword, IEnumerable<DicomDataSet> items, DicomDataSet dataSet)
        {
            LoadElement(keyword, dataSet);
            // Stored directly, without the query item-count check the general constructor applies
            // to SQ values.
            sequence = items;
        }

        internal DicomAttribute(Keyword keyword, ushort[] values, DicomDataSet dataSet)
        {
            LoadElement(keyword, dataSet);
            // Each ushort becomes two bytes before storing.
            SetValueBytes(DicomMediaUtilities.CopyUShortsToBytes(values), false);
        }

        internal DicomAttribute(Keyword keyword, byte[] value, CVRType vr, DicomDataSet dataSet)
        {
            LoadElement(keyword, dataSet);
            SetVRByKeyword(keyword, vr);

            // Pixel Data is wrapped in a FrameReader read as implicit VR little endian; other
            // keywords keep the bytes as given, skipping the SetValueBytes step the other byte
            // constructors use.
            if (keyword == WelroVo.Enums.Keyword.PixelData)
                pixels = FrameReader.CreateFromSource(value, TransferSyntaxes.ImplicitVRLittleEndian, ParentDataSet, false);
            else
                data = value;
        }

        /// <summary>
        /// Converts an arbitrary value into this attribute's storage once the tag and VR are
        /// resolved.
        /// </summary>
        internal DicomAttribute(ushort group, ushort element, CVRType vr, object value, DicomDataSet dataSet)
        {
            LoadElement(group, element, dataSet);
            ResolveVR(group, element, vr);

            // For string VRs whose two datasets declare the same Specific Character Set, the
            // encoded bytes are copied unchanged; otherwise the decoded Value is taken and
            // formatted like any other input.
            if (value is DicomAttribute)
            {
                DicomAttribute attribute = value as DicomAttribute;
                if (VR2.IsString)
                    value = ParentDataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String == attribute.ParentDataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String ? attribute.RawData : attribute.Value;
                else
                    value = attribute.Value;
            }

            // Computed before the empty check; only the multi-element test below reads it.
            bool vrCheck = NeedsVrCheck(VR2, dataSet);

            // Only null and the exact empty string count as empty, and nothing is stored; a string
            // of spaces goes on to formatting.
            if (value == null || value as string == "")
            {
                IsEmptyValue = true;
                return;
            }

            // Strings are enumerable over chars, so they are excluded and handled as single
            // values; a byte array does count as a list.
            IEnumerable items = value is IEnumerable && !(value is string) ? value as IEnumerable : null;
            bool isList = items != null;

            bool typeFlag;
            int typeSize;
            TypeCode typeCode;
            // These describe the VR's binary element type and are passed on to ConvertToBytes.
            ParseVrTypeCode(out typeFlag, out typeSize, out typeCode);

            // Bytes supplied for a string VR are taken as already encoded and skip formatting.
            bool rawString = value is byte[] && VR2.IsString;

            // A multi-element array is refused when the VR check is off, except for raw string
            // bytes and the OB-or-OW (PD) VR, which takes pixel data as a whole.
            if (isList && !rawString && value is Array && !vrCheck && (value as Array).GetLongLength(0) > 1 && (ushort)VR2 != CVRType.OBorOW)
                throw new DicomException((DicomStreamBase)null, 18);

            switch ((ushort)VR2)
            {
                case CVRType.AE:
                case CVRType.AS:
                case CVRType.CS:
                case CVRType.DS:
                case CVRType.IS:
                case CVRType.LO:
                case CVRType.LT:
                case CVRType.PN:
                case CVRType.SH:
                case CVRType.ST:
                case CVRType.UC:
                case CVRType.UI:
                case CVRType.UR:
                case CVRType.UT:
                    {
                        if (rawString)
                        {
                            SetValueBytes(value as byte[], true);
                            return;
                        }

                        // A single value is formatted without trimming; an empty result flags the
                        // attribute empty instead of storing it.
                        if (!isList)
                        {
                            string single = FormatValue(value, VR2.IsText);
                            if (single.Length != 0)
                                SetStringValue(single, true);
                            else
                                IsEmptyValue = true;
                            return;
                        }

                        // Items are trimmed and joined with backslashes, null becoming an empty
                        // value: "A ", null, " B" gives A\\B. An empty list stores an empty string
                        // rather than setting IsEmptyValue.
                        string joined = "";
                        bool first = true;
                        foreach (object item in items)
                        {
                            string val = item == null ? "" : FormatValue(item, VR2.IsText);
                            if (!first)
                                joined += "\\";
                            first = false;
                            joined += val.Trim();
                        }
                        SetStringValue(joined, true);
                        return;
                    }

                case CVRType.DA:
                case CVRType.DT:
                case CVRType.TM:
                    {
                        if (rawString)
                        {
                            SetValueBytes(value as byte[], true);
                            return;
                        }

                        // Date, datetime and time values use the VR-aware formatter; unlike the
                        // text branch, items are not trimmed, null items go to the formatter as
                        // they are, and an empty result is still stored.
                        if (!isList)
                        {
                            SetStringValue(DicomMediaUtilities.FormatValue(value, VR2), true);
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

                case CVRType.AT:
                case CVRType.FD:
                case CVRType.FL:
                case CVRType.OB:
                case CVRType.OD:
                case CVRType.OF:
                case CVRType.OL:
                case CVRType.OW:
                case CVRType.SL:
                case CVRType.SS:
                case CVRType.UL:
                case CVRType.UN:
                case CVRType.US:
                case CVRType.USorSS:
                case CVRType.USorOW:
                case CVRType.ProprietaryFive:
                    {
                        int len;
                        if (!isList)
                        {
                            data = ConvertToBytes(value, typeCode, typeFlag);
                            len = 1;
                        }
                        else if (value is byte[])
                        {
                            // A byte array is copied into an even-length buffer, 5 bytes into 6;
                            // len counts bytes here, whereas the other two paths count values.
                            len = (value as byte[]).Length;
                            data = DicomMediaUtilities.CreateByteArray(DicomMediaUtilities.RoundUpToEvenFromInt(len));
                            Array.Copy(value as byte[], data, len);
                        }
                        else
                        {
                            // Any other list is converted item by item and concatenated, with len
                            // counting items.
                            len = 0;
                            MemoryStream stream = new MemoryStream();
                            foreach (object item in items)
                            {
                                byte[] itemBytes = ConvertToBytes(item, typeCode, typeFlag);
                                stream.Write(itemBytes, 0, itemBytes.Length);
                                ++len;
                            }
                            data = stream.ToArray();
                        }

                        // DICOM value fields have even length; an odd result, say 3 bytes, becomes
                        // 4, with Array.Resize filling the new byte with zero.
                        if ((data.Length & 1) > 0)
                        {
                            byte[] padded = data;
                            Array.Resize<byte>(ref padded, padded.Length + 1);
                            data = padded;
                        }

                        // len is checked as the value count against the dataset's validation
                        // options.
                        ValidateAt(len, null, dataSet.ValidationOptions);
                        return;
                    }

                case CVRType.SQ:
                    {
                        // A sequence may come as datasets or as encoded bytes, which are parsed;
                        // any other type is rejected.
                        IEnumerable<DicomDataSet> dataSets = value as IEnumerable<DicomDataSet>;
                        if (dataSets == null)
                        {
                            byte[] bytes = value as byte[];
                            if (bytes == null)
                                throw new DicomException((DicomStreamBase)null, 25);
                            ReadFromBytes(bytes, dataSet);
                            return;
                        }

                        sequence = dataSets;
                        int numItems;
                        DicomDataSetCollection collection = dataSets as DicomDataSetCollection;
                        // Only a DicomDataSetCollection reports its real count; any other
                        // enumerable is counted as one item without being enumerated.
                        if (collection is null) numItems = 1; else numItems = collection.Count;

                        // Query validation allows at most one item; the sequence is already
                        // assigned when this throws.
                        if (object.Equals(dataSet.ValidationOptions, ValidationOptions.Query) && numItems > 1)
                            throw new DicomException(600);
                        return;
                    }

                case CVRType.OBorOW:
                    // Combined OB-or-OW pixel data goes to a FrameReader read as implicit VR
                    // little endian, passing true where the byte-array Pixel Data constructor
                    // passes false.
                    pixels = FrameReader.CreateFromSource(value, TransferSyntaxes.ImplicitVRLittleEndian, ParentDataSet, true);
                    return;

                default:
                    // Any VR not listed above is rejected, with its name in the error.
                    throw new DicomException((DicomStreamBase)null, 70, VR2.ToString());
            }
        }
        #endregion
    }
}
