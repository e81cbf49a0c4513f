/*
 * Builds a short display string for a DICOM attribute's value, and turns a lazily enumerated
 * sequence into a concrete collection. FormatValue tests its cases in a fixed order (null, pixel
 * data, sequence, unknown bytes, multi-valued arrays, then single values by VR), and the first
 * match returns. MaterializeSequence stores a DicomDataSetCollection back into the sequence field,
 * after which FormatValue can report the dataset count. DefinedVM and DefinedVR look up dictionary
 * definitions by keyword.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        internal string FormatValue(string numberFormat, string dateFormat, string timeFormat)
        {
            // Each VR code packs its two ASCII letters into a ushort, high byte first, so a VR
            // check is a single integer comparison with VR2. For example, 'U' << 8 | 'S' is
            // 0x5553.
            const ushort AT = 'A' << 8 | 'T';
            const ushort DA = 'D' << 8 | 'A';
            const ushort OL = 'O' << 8 | 'L';
            const ushort SL = 'S' << 8 | 'L';
            const ushort SQ = 'S' << 8 | 'Q';
            const ushort SS = 'S' << 8 | 'S';
            const ushort TM = 'T' << 8 | 'M';
            const ushort UI = 'U' << 8 | 'I';
            const ushort UL = 'U' << 8 | 'L';
            const ushort UN = 'U' << 8 | 'N';
            const ushort US = 'U' << 8 | 'S';

            System.Text.StringBuilder sb;
            int end;
            int i;
            Array a;
            int length;
            System.Text.StringBuilder sbValues;
            int max;
            int count;
            object v;

            if (IsNull)
                return "{null}";

            // Tag (7FE0,0010) is Pixel Data, which is labelled instead of having its bytes listed.
            if (_Group == 0x7FE0 && _Element == 0x0010)
                return "Pixel data";

            if (VR2 == SQ)
            {
                if (sequence == null)
                    return "Sequence";

                // Only a materialized collection has a known count. Other sequences are not
                // enumerated here just to count them.
                if (sequence is DicomDataSetCollection)
                    return $"Sequence of {(sequence as DicomDataSetCollection).Count} datasets";

                return "Sequence of datasets";
            }

            if (VR2 == UN)
            {
                count = data.Length;
                sb = new StringBuilder(string.Format("Unknown data type : {0} bytes : ", count));
                if (count > 0)
                {
                    // At most the first 10 bytes are shown, in hex.
                    end = Math.Min(count, 10);
                    sb.Append(" (");
                    for (i = 0; i < end; ++i)
                    {
                        sb.Append(data[i].ToString("X2"));
                        // The test uses count, not end, so a truncated list keeps a separator
                        // before the ellipsis. For example, 12 bytes gives "(00, ..., 09, ...)".
                        if (i != count - 1)
                            sb.Append(", ");
                    }
                    if (count != end)
                        sb.Append("...");
                    sb.Append(")");
                }
                return sb.ToString();
            }

            if (IsMultiple)
            {
                // A multi-valued attribute whose Value is not an Array falls back to its own
                // ToString.
                a = Value as Array;

                if (a == null)
                    return Value.ToString();

                length = a.Length;

                sbValues = new StringBuilder(string.Format("Array of {0} elements", length));

                if (length > 0)
                {
                    // Up to 5 elements are listed, with the same trailing-separator behaviour as
                    // the byte list above.
                    max = Math.Min(length, 5);
                    sbValues.Append(" (");

                    for (i = 0; i < max; ++i)
                    {
                        v = a.GetValue(i);
                        if (v == null)
                            sbValues.Append("{null}");
                        else if (VR2 == AT)
                            sbValues.Append(FormatTag((uint)v));
                        else
                            sbValues.Append(v);

                        if (i != length - 1)
                            sbValues.Append(", ");
                    }

                    if (length != max)
                        sbValues.Append("...");

                    sbValues.Append(")");
                }

                return sbValues.ToString();
            }

            if (VR2 == AT)
                return FormatTag((uint)Value);

            // Date & Time fields could be formatted
            if (VR2 == DA)
                return string.Format(dateFormat, Value, String);

            if (VR2 == TM)
                return string.Format(timeFormat, Value, String);

            // A UID with an entry in the global name table gets that name added in parentheses.
            if (VR2 == UI && DicomGlobal.uidNames.ContainsKey(Value.ToString()))
                return Value?.ToString() + " (" + DicomGlobal.uidNames[Value.ToString()] + ")";

            if (Value == null)
                return "";

            // numberFormat applies only to the integer VRs listed here, and an empty string turns
            // it off.
            if (numberFormat != "" && (VR2 == US || VR2 == UL || VR2 == OL || VR2 == SS || VR2 == SL))
                return string.Format(numberFormat, Value);

            return Value.ToString();
        }

        internal DicomDataSetCollection MaterializeSequence()
        {
            DicomDataSetCollection dds = null;

            // A null sequence returns null, and an already materialized collection is returned as
            // it is.
            if (sequence == null || sequence is DicomDataSetCollection)
                return (sequence as DicomDataSetCollection);

            dds = new DicomDataSetCollection();

            // Every item is copied in enumeration order, and the enumerator is disposed even if
            // enumeration throws.
            IEnumerator<DicomDataSet> e = sequence.GetEnumerator();
            try
            {
                while (e.MoveNext())
                {
                    DicomDataSet item = e.Current;
                    ((Collection<DicomDataSet>)dds).Add(item);
                }
            }
            finally
            {
                if (e != null)
                    e.Dispose();
            }

            // Caching the collection in the field means later calls skip enumeration and
            // FormatValue can count the datasets.
            sequence = dds;

            return sequence as DicomDataSetCollection;
        }

        public static string DefinedVM(Keyword Keyword)
        {
            return CDataDict.FindVM(Keyword, null);
        }

        public static string DefinedVR(Keyword Keyword)
        {
            // Returns null when the dictionary lookup returns null.
            return CDataDict.FindVR(Keyword, null)?.ToString();
        }
    }
}
