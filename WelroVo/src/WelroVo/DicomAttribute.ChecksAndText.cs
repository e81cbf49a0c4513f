using System;
using System.Linq;
using WelroVo.Enums;
using System.Runtime.InteropServices;

namespace WelroVo
{
    /// <summary>
    /// Represents an item of data
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        #region General DICOM code
        /// <summary>
        /// Checks whether the VR is encoded with a 4 byte length
        /// </summary>
        /// <param name="vr">the VR</param>
        /// <returns>true for a 4 byte length, false for a 2 byte length</returns>
        private bool ValidateVR(CVRType vr)
        {
            switch (vr)
            {
                // These VRs use a 2 byte reserved field followed by a 4 byte length in explicit VR
                // encoding.
                case CVRType.NoneCode:
                case CVRType.OB:
                case CVRType.OF:
                case CVRType.OL:
                case CVRType.OW:
                case CVRType.SQ:
                case CVRType.UN:
                case CVRType.UR:
                case CVRType.UT:
                    return true;

                case CVRType.AE:
                case CVRType.AS:
                case CVRType.AT:
                case CVRType.CS:
                case CVRType.DA:
                case CVRType.DS:
                case CVRType.DT:
                case CVRType.FD:
                case CVRType.FL:
                case CVRType.IS:
                case CVRType.LO:
                case CVRType.LT:
                case CVRType.PN:
                case CVRType.SH:
                case CVRType.SL:
                case CVRType.SS:
                case CVRType.ST:
                case CVRType.TM:
                case CVRType.UI:
                case CVRType.UL:
                case CVRType.US:
                case CVRType.USorSS:
                case CVRType.USorOW:
                    return false;

                // Blank, unknown and IU VRs are logged and read with a 2 byte length instead of
                // failing the parse.
                case CVRType.Blank:
                case CVRType.QuestionPair:
                case CVRType.ImplicitUidCode:
                    DicomLogger.LogMessage(null, LogLevel.WARNING,
                        "Invalid VR detected - treated as 2 byte - '" + vr + "'");
                    return false;

                // Any VR not listed above is assumed to use a 4 byte length, so values after it
                // are still read from the right offset; the warning is the only sign of this.
                default:
                    DicomLogger.LogMessage(null, LogLevel.WARNING,
                        "Invalid VR detected - treated as 4 byte - '" + vr + "'");
                    return true;
            }
        }
        #endregion

        internal uint GetTag()
        {
            return CombineTag(_Group, _Element);
        }

        internal static uint CombineTag(ushort group, ushort element)
        {
            // The group goes in the high 16 bits and the element in the low 16, so group 0x0010
            // with element 0x0020 gives 0x00100020.
            return ((uint)group << 16) + element;
        }
        #region validation
        private bool IsExemptVR(CVRType vr)
        {
            // When DS and IS are configured to be handled as strings, no VR is exempt.
            if (DicomGlobal.dsAndIsAsStrings) return false;

            switch (vr)
            {
                case CVRType.DS:
                case CVRType.IS:
                    return true;
                default:
                    return false;
            }
        }

        private bool IsShortLengthVR(CVRType vr)
        {
            switch (vr)
            {
                case CVRType.DA:
                case CVRType.DT:
                case CVRType.TM:
                    return true;
                default:
                    return false;
            }
        }
        #endregion

        /// <summary>
        /// Checks whether the length read for this attribute can be accepted
        /// </summary>
        /// <param name="phase"></param>
        /// <returns></returns>
        private bool IsValidLength(DicomStreamBase stream, uint length, ProcessPhase phase)
        {
            // Outside the read phase (Unset) the length is acceptable only once pixel storage has been
            // set up for this attribute.
            if (phase != ProcessPhase.Unset) return pixels != null;

            // Only a writable Pixel Data element (7FE0,0010) can have its length accepted while
            // reading; every other tag is rejected here.
            if (this._Group != 0x7FE0) return false;
            if (this._Element != 0x0010) return false;
            if (isReadOnly) return false;

            // At stage zero, or when icon lengths are not being ignored, any length is accepted
            // for pixel data.
            if (stream.Stage() == 0) return true;
            if (!stream.ReadBehaviours().IgnoreIconLengths) return true;

            // Past stage zero with IgnoreIconLengths set, only the undefined length 0xFFFFFFFF is
            // accepted, so pixel data with an explicit length is refused.
            return length == uint.MaxValue; // a pixel data tag of undefined length
        }

        /// <summary>
        /// Returns the specified index within the multiple value array represented by the tag
        /// </summary>
        /// <param name="Index">the 1 based index within the array</param>
        /// <returns>the value as a string</returns>
        internal string GetValuePart(int Index)
        {
            if (IsEmptyValue) return "";

            // The value is trimmed before it is split on backslashes, so padding on the first and
            // last values is dropped, but padding between values is kept.
            string[] pVals = String.Trim().Split('\\');
            // The index is 1 based; zero, negative or out-of-range indexes give an empty string
            // rather than an exception.
            if (Index > 0 && Index <= pVals.Length) return pVals[Index - 1];

            return "";
        }

        /// <summary>
        /// Gets a value converted to its "real" contextual type. In other words if your tag has a VR of DA the DateTime object  with DateTime Kind of unspecified
        /// will be returned. If you need to store it back to the attribute it is very important to first change the kind to UTC and then trun the DateTime into a string, otherwise
        /// you will have to store the value back to the dataset BEFORE you call generated meta header. Otherwise the VR may change when you call the header and the DataSet will have an inconsistent
        /// view (i.e. will not be valid. You are warned)
        /// </summary>
        /// <param name="ds">the DataSet (if available, otherwise null. Performance may be better if the DataSet is supplied)</param>
        /// <returns></returns>
        public object ValueInContext(DicomDataSet ds)
        {
            return this.GetValue(0, ds, false);
        }

        /// <summary>
        /// Gets the number of values contained within this attribute. This is an optimised call that
        /// avoids creation of an object
        /// </summary>
        /// <returns></returns>
        internal int GetValueCount()
        {
            // Unlike GetValuePart there is no empty check here, and an empty string still splits
            // into one element, so the count is never below 1.
            return (String.Split('\\')).Length;
        }

        /// <summary>
        /// Gets the value indicated as an int.
        /// </summary>
        /// <param name="Index">the index</param>
        /// <returns>the converted value</returns>
        internal int GetIntValue(int Index)
        {
            // Int32.Parse throws on the empty string returned for a missing index or empty value,
            // and also on padded text.
            return Int32.Parse(this.GetValuePart(Index));
        }

        /// <summary>
        /// Takes a group/element and returns a string representation of (XXXX,YYYY) of that attribute
        /// </summary>
        /// <param name="tag">the attribute</param>
        /// <returns>the text string</returns>
        internal static string FormatTag(uint tag)
        {
            // For 0x00100020 this gives "(0010,0020)"; hex digits are upper case and padded to
            // four.
            return String.Format("({0:X4},{1:X4})", tag >> 16, tag & 0xffff);
        }

        /// <summary>
        /// Converts the tag's value to a string representation for logging, de-identified where configured
        /// </summary>
        /// <returns></returns>
        internal string GetLoggableValue()
        {
            // Keywords listed for de-identification are replaced by the configured text, or
            // "{De-identified}" by default, so the value never reaches the log.
            if (DicomGlobal.DeidentifyInLog.Contains(KeywordCode)) return DicomGlobal.GetRegString("DeIdentifyText", "{De-identified}");
            return FormatValue("{0:G} ({0:X}H)", "{0:d} ({1})", "{0:HH:mm:ss} ({1})");
        }

        /// <summary>
        /// Converts this value to a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return FormatValue("{0:g}", "{0:d}", "{0:HH:mm:ss}");
        }
        /// <summary>
        /// Converts this attribute based on a .NET string format. This is useful for display purposes.
        /// </summary>
        /// <param name="Format">the format</param>
        /// <returns>the string conversion</returns>
        public string ToString(string Format)
        {
            // Dates use the short date pattern "d" and times the short time pattern "t"; only
            // other values use the caller's format.
            return FormatValue(Format, "d", "t");
        }
    }
}
