/*
 * Decodes an element's stored value into .NET objects according to its value representation (VR).
 * GetValue takes a request index n: -1 asks for the count, 0 for all values, and any other number
 * for one value counted from 1. It resolves the VR through the supplied data set. Text VRs are
 * split on backslashes and, for some VRs, parsed through ParseValue, with ParseValues building
 * typed arrays. Binary VRs are read through typed array and index helpers, while sequences and
 * pixel data take their own paths.
 */
using System;
using System.Numerics;
using System.Linq;
using System.Runtime;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace WelroVo
{
    /// <summary>
    /// Specifies the attributes of a Data Element.
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Each code packs a two-letter VR into a ushort with the first letter in the high byte, so
        /// 'A' &lt;&lt; 8 | 'T' is 0x4154; the switch below compares the ushort form of CVRType
        /// against these.
        /// </summary>
        const ushort VrCodeAT = 'A' << 8 | 'T';
        const ushort VrCodeFD = 'F' << 8 | 'D';
        const ushort VrCodeFL = 'F' << 8 | 'L';
        const ushort VrCodeIS = 'I' << 8 | 'S';
        const ushort VrCodeOB = 'O' << 8 | 'B';
        const ushort VrCodeOF = 'O' << 8 | 'F';
        const ushort VrCodeOL = 'O' << 8 | 'L';
        const ushort VrCodeOW = 'O' << 8 | 'W';
        const ushort VrCodeSL = 'S' << 8 | 'L';
        const ushort VrCodeSQ = 'S' << 8 | 'Q';
        const ushort VrCodeSS = 'S' << 8 | 'S';
        const ushort VrCodeUL = 'U' << 8 | 'L';
        const ushort VrCodeUS = 'U' << 8 | 'S';
        const ushort VrCodeZ2 = 'Z' << 8 | '2';
        const ushort VrCodeZ3 = 'Z' << 8 | '3';

        /// <summary>
        /// Returns the value of the element.
        /// </summary>
        /// <param name="n">-1 for the number of values, 0 for all values, otherwise the 1-based value index.</param>
        /// <param name="e">The data set used to resolve the value representation.</param>
        /// <param name="raw">When set, date and time values are not converted.</param>
        internal object GetValue(int n, DicomDataSet e, bool raw)
        {
            // A null data set is replaced so that the later VR and string lookups in this method
            // always receive an instance.
            if (e == null)
                e = emptyDataSet;

            // A null element reports a count of 0, and null for any value request.
            if (IsNull)
                return n == -1 ? (object)0 : null;

            bool allValues = NeedsVrCheck(VR2, e);
            // When NeedsVrCheck is false and the VR is not SQ, the element is treated as
            // single-valued: n of 0 becomes 1 so the first value is returned, and a count request
            // answers 1 without reading any data.
            if (!allValues && VR2 != VrCodeSQ)
            {
                if (n == 0)
                    n = 1;
                else if (n == -1)
                    return 1;
            }

            // pixel data
            if (_Group == 0x7FE0 && _Element == 0x0010)
                return n == -1 ? (object)1 : CreatePixelArray(e);

            CVRType c = GetImplicitVR(e);
            // asDate is true only for VRs accepted by IsShortLengthVR and only when raw is false;
            // in the whole-array case it selects DateTime parsing.
            bool asDate = IsShortLengthVR(c) && !raw;

            if (c.IsString)
            {
                string s = GetStringValue(e);
                if (allValues)
                {
                    // Empty entries are kept, so "A\B" gives two values and an empty string still
                    // gives one empty value, which the count reports as 1.
                    string[] sa = s.Split('\\', StringSplitOptions.None);
                    if (n == -1)
                        return sa.Length;
                    if (asDate || IsExemptVR(c))
                    {
                        // An index of 0 or past the end returns every value parsed rather than
                        // failing; with three values, n = 5 yields the full parsed array.
                        if (n <= 0 || n > sa.Length)
                        {
                            if (asDate)
                                return ParseValues<DateTime>(c, sa);
                            // IS values become int and other exempt VRs become double.
                            if (c == VrCodeIS)
                                return ParseValues<int>(c, sa);
                            return ParseValues<double>(c, sa);
                        }
                        // n counts from 1, so n = 2 parses sa[1].
                        return ParseValue(sa[n - 1], c);
                    }
                    if (n <= 0 || n > sa.Length)
                        return sa;
                    return sa[n - 1];
                }
                // Single-valued text is parsed whole, without splitting on backslashes.
                if (asDate || IsExemptVR(c))
                    return n == -1 ? (object)1 : ParseValue(s, c);
                return s;
            }

            switch ((ushort)c)
            {
                case VrCodeAT:
                    // For binary VRs, -1 gives the element count and 0 gives the whole array only
                    // when the element is multi-valued; otherwise element n - 1 is read. A
                    // single-valued element arrives here with n already 1 and so reads element 0.
                    if (n == -1) return GetUInt32Array().Length;
                    if (allValues && n == 0) return GetUInt32Array();
                    return GetWordPairUInt32(n - 1);
                case VrCodeFD:
                    if (n == -1) return GetDoubleValues().Length;
                    if (allValues && n == 0) return GetDoubleValues();
                    return GetDoubleAt(n - 1);
                case VrCodeFL:
                case VrCodeOF:
                    if (n == -1) return GetSingleValues().Length;
                    if (allValues && n == 0) return GetSingleValues();
                    return GetSingleAt(n - 1);
                case VrCodeOB:
                    // OB ignores n apart from the count and returns a copy of the raw bytes, so
                    // callers cannot change the stored buffer through the result.
                    if (n == -1) return data.Length;
                    return data.Clone() as byte[];
                case VrCodeOL:
                case VrCodeUL:
                    if (n == -1) return GetUInt32Values().Length;
                    if (allValues && n == 0) return GetUInt32Values();
                    return GetUInt32At(n - 1);
                case VrCodeOW:
                    // OW counts 16-bit words as half the byte length, so 10 bytes give 5, and it
                    // returns the full word array for any n other than -1.
                    if (n == -1) return data.Length / 2;
                    return GetUShortValues();
                case VrCodeSL:
                    if (n == -1) return GetInt32Values().Length;
                    if (allValues && n == 0) return GetInt32Values();
                    return GetInt32At(n - 1);
                case VrCodeSQ:
                    // Sequence items are counted and indexed through LINQ, and n of 0 returns the
                    // sequence object itself.
                    if (n == -1) return Enumerable.Count(sequence);
                    if (n == 0) return sequence;
                    return Enumerable.ElementAt(sequence, n - 1);
                case VrCodeSS:
                    if (n == -1) return GetInt16Values().Length;
                    if (allValues && n == 0) return GetInt16Values();
                    return GetInt16At(n - 1);
                case VrCodeUS:
                    if (n == -1) return GetUShortValues().Length;
                    if (allValues && n == 0) return GetUShortValues();
                    return GetUInt16At(n - 1);
                case VrCodeZ2:
                case VrCodeZ3:
                    // Z2 and Z3 produce null, even for a count request.
                    return null;
                default:
                    // An unrecognised VR reports one value and returns a fixed text marker instead
                    // of throwing.
                    if (n == -1) return 1;
                    return "Unknown Data Type";
            }
        }

        /// <summary>
        /// ParseValue must return a boxed value of exactly type T for every entry, or the unboxing
        /// cast throws InvalidCastException.
        /// </summary>
        T[] ParseValues<T>(CVRType c, string[] sb)
        {
            T[] a = new T[sb.Length];
            for (int n = 0; n < sb.Length; n++)
                a[n] = (T)ParseValue(sb[n], c);
            return a;
        }
    }
}
