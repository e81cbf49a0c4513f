using System;
using System.Globalization;
using WelroVo.Validation;
#nullable disable
namespace WelroVo
{
    /// <summary>
    /// Represents a DICOM attribute (element), composed of a tag and value.
    /// </summary>
    public partial class DicomAttribute : System.IDisposable
    {
        /// <summary>
        /// Parses a string value into a typed value according to the VR.
        /// </summary>
        /// <param name="value">The string value to parse.</param>
        /// <param name="vr">The VR that decides the type of the result.</param>
        /// <returns>The parsed value, or the original string if it could not be parsed.</returns>
        private object ParseValue(string value, CVRType vr)
        {
            // An attribute flagged empty yields null before the text is looked at; an empty string
            // that is not flagged comes back as an empty string, not null.
            if (IsEmptyValue)
                return null;
            if (value.Length == 0)
                return value;

            // Text that does not parse in the expected form is returned unchanged as a string, so
            // callers must handle both the typed value and the raw text.
            try
            {
                DateTime date;
                switch ((ushort)vr)
                {
                    case 0x4441: // DA
                        // NoCurrentDateDefault stops a time-only or partial value from picking up
                        // today's date, and AllowTrailingWhite accepts the space padding used for
                        // even-length values.
                        if (DateTime.TryParseExact(value, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date))
                            return date;
                        return value;
                    case 0x4453: // DS
                        double number;
                        // InvariantInfo keeps the decimal point a period whatever the machine
                        // culture is, so "1.5" never reads as fifteen.
                        if (double.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out number))
                            return number;
                        return value;
                    case 0x4454: // DT
                        if (DateTime.TryParseExact(value, DateTimeFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date))
                            return date;
                        return value;
                    case 0x4953: // IS
                        int integer;
                        if (int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out integer))
                            return integer;
                        return value;
                    case 0x544D: // TM
                        if (DateTime.TryParseExact(value, TimeFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date))
                            return date;
                        return value;
                    // Only DA, DS, DT, IS and TM are parsed here; any other VR is a caller error
                    // and raises error 106 rather than being returned as text.
                    default:
                        throw new DicomException((DicomErrorSource)null, 106);
                }
            }
            catch (FormatException)
            {
                return value;
            }
        }

        /// <summary>
        /// Determines whether the VR is one of the binary VRs (OB, PD, UN, Z5, OW, OF, OD).
        /// </summary>
        /// <param name="vr">The VR to test.</param>
        private bool IsStringVR(CVRType vr)
        {
            return vr == (ushort)0x4F42 // OB
                || vr == (ushort)0x5044 // PD
                || vr == (ushort)0x554E // UN
                || vr == (ushort)0x5A35 // Z5
                || vr == (ushort)0x4F57 // OW
                || vr == (ushort)0x4F46 // OF
                || vr == (ushort)0x4F44; // OD
        }

        /// <summary>
        /// Determines whether the VR read for this attribute needs to be checked against the dictionary.
        /// </summary>
        /// <param name="vr">The real VR of the attribute (i.e. VR read).</param>
        /// <param name="dataSet">The data set read from.</param>
        private bool NeedsVrCheck(CVRType vr, DicomDataSet dataSet)
        {
            // Odd groups with an element below 0x0100 are private creator entries, which have no
            // dictionary VR to check against.
            if ((_Group & 1) > 0 && (_Element & 0xFF00) == 0)
                return false;
            // Element 0 is a group length, so it is never checked.
            if (_Element == 0)
                return false;
            // Text VRs are accepted as read without consulting the dictionary.
            if (IsTextVR(vr))
                return false;

            CVRType dictionaryVR = CDataDict.FindVR(_Group, _Element, dataSet);
            // Any dictionary VM other than exactly "1" forces a check.
            if (CDataDict.FindVM(_Group, _Element, dataSet) != "1")
                return true;

            // When either the read VR or the dictionary VR is binary, a check is needed unless the
            // element was read as a sequence.
            if (IsStringVR(vr) || IsStringVR(dictionaryVR))
                return vr != (ushort)0x5351; // SQ

            if (!(vr == (ushort)0x5549)) // UI
                return false;
            // With no data set there are no validation options, so UI is left unchecked.
            if (dataSet == null)
                return false;
            return dataSet.ValidationOptions == ValidationOptions.Query;
        }

        /// <summary>
        /// Determines whether the VR is a text VR (ST, LT, UT or UR).
        /// </summary>
        /// <param name="vr">The VR to test.</param>
        private static bool IsTextVR(CVRType vr)
        {
            return vr == (ushort)0x5354 // ST
                || vr == (ushort)0x4C54 // LT
                || vr == (ushort)0x5554 // UT
                || vr == (ushort)0x5552; // UR
        }

        /// <summary>
        /// Gets the VR to use when the data set is encoded with implicit VR.
        /// </summary>
        /// <param name="dataSet">The data set currently being read.</param>
        /// <returns>The VR for this attribute.</returns>
        private CVRType GetImplicitVR(DicomDataSet dataSet)
        {
            // The VR comes from the implicit little endian lookup and is then passed through curve
            // resolution, so curve data gets a concrete VR.
            CVRType vr = GetVR(dataSet, UIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            vr = ResolveVR((ushort)vr, dataSet);
            return vr;
        }

        /// <summary>
        /// Resolves the VR of curve data elements from the curve's data value representation.
        /// </summary>
        /// <param name="vr">The VR found so far.</param>
        /// <param name="dataSet">The data set holding the attribute.</param>
        private CVRType ResolveVR(ushort vr, DicomDataSet dataSet)
        {
            // Only the repeating curve groups 50xx are affected; the low byte of the group may
            // vary.
            if ((_Group & 0xFF00) != 0x5000)
                return (CVRType)vr;
            if (_Element != 0x0112 && _Element != 0x0114 && _Element != 0x3000)
                return (CVRType)vr;
            // Without a data set the data value representation cannot be read, so OB is used.
            if (dataSet == null)
                return (CVRType)(ushort)0x4F42; // OB

            // Element 0103 of the same curve group holds the data value representation code that
            // decides the type.
            int representation = dataSet.GetAttribute(_Group, 0x0103).GetFirstUInt16();
            switch (representation)
            {
                case 0:
                    return (CVRType)(ushort)0x5553; // US
                case 1:
                    return (CVRType)(ushort)0x5353; // SS
                case 2:
                    return (CVRType)(ushort)0x464C; // FL
                case 3:
                    return (CVRType)(ushort)0x4644; // FD
                case 4:
                    return (CVRType)(ushort)0x534C; // SL
                // Unknown codes fall back to OB so the bytes are kept without interpretation.
                default:
                    return (CVRType)(ushort)0x4F42; // OB
            }
        }

        /// <summary>
        /// Determines whether this element is a Sequence Item-related element
        /// </summary>
        private bool IsDelimiterTag()
        {
            // Group FFFE holds Item (E000), Item Delimitation (E00D) and Sequence Delimitation
            // (E0DD); any other element in that group is not treated as a delimiter.
            if (_Group != 0xFFFE)
                return false;
            if (_Element == 0xE000)
                return true;
            if (_Element == 0xE00D)
                return true;
            return _Element == 0xE0DD;
        }
    }
}
