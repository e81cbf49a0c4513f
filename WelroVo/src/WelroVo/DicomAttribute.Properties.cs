using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.UIDs;
using System;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace WelroVo
{
    /// <summary>
    /// Represents a DICOM attribute
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Gets or sets the bulk data URI that may be needed for WADO.
        /// </summary>
        public string BulkDataUri
        {
            get
            {
                return bulkDataUri;
            }
            set
            {
                bulkDataUri = value;
            }
        }
        /// <summary>
        /// Gets the keyword of this attribute.
        /// </summary>
        public string Keyword
        {
            get
            {
                // The tag is packed as group in the high 16 bits and element in the low 16, e.g.
                // group 0x0010, element 0x0010 gives 0x00100010.
                Keyword result = (Keyword)((Group << 16) + Element);
                string name = result.ToString();
                // An enum value with no named member formats as its number, so a numeric string
                // means the tag has no keyword and null is returned.
                if (!int.TryParse(name, out int _))
                {
                    return name;
                }
                return null;
            }
        }
        /// <summary>
        /// Gets the raw data of this attribute.
        /// </summary>
        public byte[] ByteArrayData
        {
            get
            {
                // Pixel data is rebuilt from the decoded frames of the parent data set rather than
                // returned from the stored buffer.
                if (KeywordCode == WelroVo.Enums.Keyword.PixelData)
                {
                    return ExtractFrames(ParentDataSet);
                }
                return data;
            }
        }
        /// <summary>
        /// Gets the keyword of this attribute.
        /// </summary>
        public Keyword KeywordCode
        {
            get
            {
                return (Keyword)((Group << 16) + Element);
            }
        }
        /// <summary>
        /// Gets the group id of this attribute.
        /// </summary>
        public int Group
        {
            get
            {
                return _Group;
            }
        }
        /// <summary>
        /// Gets the element id of this attribute.
        /// </summary>
        public int Element
        {
            get
            {
                return _Element;
            }
        }
        /// <summary>
        /// Gets or sets the VR type.
        /// </summary>
        public string VR
        {
            get
            {
                return GetVR(null, TransferSyntaxes.ImplicitVRLittleEndian).ToString();
            }
            set
            {
                // The raw value is read before VR2 changes, so the bytes are still those of the
                // old type when they are parsed.
                object rawData = RawData;
                // Only on a change from another type to SQ are the stored bytes parsed as a
                // sequence; setting SQ again leaves the content as it is.
                if (VR2 != CVRType.SQ && value == "SQ")
                {
                    byte[] rawBytes = rawData as byte[];
                    if (rawBytes != null)
                    {
                        ReadFromBytes(rawBytes, ParentDataSet);
                    }
                }
                VR2 = (CVRType)value;
            }
        }
        /// <summary>
        /// Gets a flag indicating whether this attribute exists.
        /// </summary>
        public virtual bool Exists
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Gets a flag indicating whether this attribute exists and has a value.
        /// </summary>
        public bool ExistsWithValue
        {
            get
            {
                if (Exists)
                {
                    return !IsNull;
                }
                return false;
            }
        }
        internal string String
        {
            get
            {
                return GetStringValue(ParentDataSet);
            }
        }
        internal uint DataLength
        {
            get
            {
                if (data == null)
                {
                    return 0u;
                }
                return (uint)data.Length;
            }
        }
        /// <summary>
        /// Gets a flag indicating whether this attribute is null.
        /// </summary>
        public bool IsNull
        {
            get
            {
                // The shared empty attribute and an empty value always count as null, whatever the
                // type.
                if (ReferenceEquals(EmptyAttribute, this) || IsEmptyValue)
                {
                    return true;
                }
                // Only string types can be null through an empty text, so non-string types with
                // data are never null here.
                if (!GetImplicitVR(ParentDataSet).IsString)
                {
                    return false;
                }
                return GetStringValue(ParentDataSet) == "";
            }
        }
        internal int Count
        {
            get
            {
                if (IsEmptyValue)
                {
                    return 0;
                }
                // Values are separated by backslashes, so "A\B\C" counts 3; any text without a
                // backslash, empty or not, counts 1.
                string[] source = String.Trim().Split('\\');
                return source.Count<string>();
            }
        }
        /// <summary>
        /// Gets the value of this attribute.
        /// </summary>
        public object Value
        {
            get
            {
                return GetValue(0, ParentDataSet, false);
            }
        }
        /// <summary>
        /// Gets the value at the specified index.
        /// </summary>
        /// <param name="Index">The index.</param>
        public object this[int Index]
        {
            get
            {
                return GetValue(Index, ParentDataSet, false);
            }
        }
        /// <summary>
        /// Gets a flag indicating whether this attribute is multiple.
        /// </summary>
        public bool IsMultiple
        {
            get
            {
                return NeedsVrCheck(VR2, ParentDataSet);
            }
        }
        /// <summary>
        /// Gets a flag indicating whether this attribute is private.
        /// </summary>
        public bool IsPrivate
        {
            get
            {
                return (_Group & 1) > 0;
            }
        }
        /// <summary>
        /// Gets the name of this attribute.
        /// </summary>
        public string Description
        {
            get
            {
                if (_Element == 0)
                {
                    return "Group Length";
                }
                return CDataDict.FindDescription(_Group, _Element, ParentDataSet);
            }
        }
        /// <summary>
        /// Gets the VM of this attribute.
        /// </summary>
        public int VM
        {
            get
            {
                // Index -1 asks GetValue for the value count rather than for a value.
                return Convert.ToInt32(GetValue(-1, null, false));
            }
        }
        /// <summary>
        /// Gets the raw value of this attribute.
        /// </summary>
        public Array RawData
        {
            get
            {
                // Group 32736 and element 16 are the pixel data tag; when the parent holds decoded
                // pixels, every frame is read from them instead of the stored bytes.
                if (_Group == 32736 && _Element == 16 && ParentDataSet.Pixels != null)
                {
                    return ParentDataSet.Pixels.ReadAllFrames(ParentDataSet);
                }
                return data;
            }
        }
        /// <summary>
        /// Returns the lower limit of the value of this attribute. A date-time range is formed in the form of lower-upper.
        /// </summary>
        public DateTime DateTimeFrom
        {
            get
            {
                string rangeText = String;
                // A range that starts with "-" has no lower bound, so the minimum date stands in
                // for it.
                if (IsEmptyValue || rangeText.StartsWith("-"))
                {
                    return DicomGlobal.MinimumDateTime;
                }
                // Only the first "-" splits the range, so in "20200101-20201231" the lower part is
                // "20200101"; text with no "-" is a single value used as both bounds.
                int dashIndex = rangeText.IndexOf("-");
                object obj;
                if (dashIndex == -1)
                {
                    obj = ParseValue(rangeText, VR2);
                }
                else
                {
                    obj = ParseValue(rangeText.Substring(0, dashIndex), VR2);
                }
                // Text that does not parse to a date falls back to the minimum rather than
                // throwing.
                if (obj is DateTime)
                {
                    return (DateTime)obj;
                }
                return DicomGlobal.MinimumDateTime;
            }
        }
        /// <summary>
        /// Returns the upper limit fo the value of this attribute. A date-time range is formed in the form of lower-upper.
        /// </summary>
        public DateTime DateTimeTo
        {
            get
            {
                string rangeText = String;
                // A range that ends with "-" has no upper bound, so the maximum date stands in for
                // it.
                if (IsEmptyValue || rangeText.EndsWith("-"))
                {
                    return DicomGlobal.MaximumDateTime;
                }
                int dashIndex = rangeText.IndexOf("-");
                object obj;
                if (dashIndex == -1)
                {
                    obj = ParseValue(rangeText, VR2);
                }
                else
                {
                    // The upper part is everything after the first "-", so "20200101-20201231"
                    // gives "20201231".
                    obj = ParseValue(rangeText.Substring(dashIndex + 1), VR2);
                }
                if (obj is DateTime)
                {
                    return (DateTime)obj;
                }
                return DicomGlobal.MaximumDateTime;
            }
        }
        /// <summary>
        /// Gets or set a custom tag for this attribute.
        /// </summary>
        public object Tag
        {
            get
            {
                return rawValue;
            }
            set
            {
                rawValue = value;
            }
        }
        internal string Tags
        {
            get
            {
                // Builds the tag as four-digit upper-case hex, e.g. group 16 and element 32 give
                // "(0010,0020)".
                string[] parts = new string[5];
                parts[0] = "(";
                parts[1] = _Group.ToString("X4");
                parts[2] = ",";
                parts[3] = _Element.ToString("X4");
                parts[4] = ")";
                return string.Concat(parts);
            }
        }
        public void Dispose()
        {
            if (pixels != null)
            {
                pixels.Dispose();
                // Setting the field to null makes a second Dispose call do nothing.
                pixels = null;
            }
        }
        internal static byte[] ExtractFrames(DicomDataSet dataSet)
        {
            DecodedFrame frame = null;
            uint nativeFrameLength = dataSet.NativeFrameLength;
            int frameCount = dataSet.FrameCount;
            // The size is worked out in long, so a large frame length times the frame count does
            // not wrap around in uint or int arithmetic; e.g. 512000 bytes per frame times 10
            // frames gives 5120000.
            byte[] frameBytes = new byte[nativeFrameLength * (long)frameCount];
            for (int i = 0; i < dataSet.FrameCount; i++)
            {
                // Frame numbers start at 1, so loop index i asks for frame i + 1.
                frame = dataSet.Pixels.ConvertFrame(i + 1, dataSet, new PixelRequest(PixelRequest.FullArea, 1f, RequestType.Synchronous, i + 1, dataSet.Planes), true);
                if (dataSet.ShouldBe422)
                {
                    // The packed frame replaces the decoded one, and the decoded one is disposed
                    // here because nothing else refers to it.
                    DecodedFrame packed = FrameReader.PackBytes(nativeFrameLength, frame, dataSet);
                    frame.Dispose();
                    frame = packed;
                }
                // Exactly one native frame length is copied for each frame, at offset i times that
                // length, so every frame must yield at least that many bytes.
                Buffer.BlockCopy(frame.GetBytes(), 0, frameBytes, (int)(i * (long)nativeFrameLength), (int)nativeFrameLength);
                frame.Dispose();
            }
            return frameBytes;
        }
        private static DefaultAttribute CreateDefault()
        {
            return new DefaultAttribute();
        }
        /// <summary>
        /// Copies this attribute.
        /// </summary>
        /// <param name="recurse">if set to <c>true</c> [recurse].</param>
        /// <param name="dataSet">The data set.</param>
        internal DicomAttribute CloneAttribute(bool recurse, DicomDataSet dataSet)
        {
            // MemberwiseClone shares the buffers, sequence and pixels with the source; only a
            // recursive copy gets its own copies and the new parent.
            DicomAttribute result = MemberwiseClone() as DicomAttribute;
            if (recurse)
            {
                // Only the first non-null of data, sequence and pixels is copied deeply; the
                // others stay shared.
                if (data != null)
                {
                    result.data = result.data.Clone() as byte[];
                }
                else if (sequence != null)
                {
                    // The sequence is materialized first so that a copy is made of its full items.
                    result.sequence = result.MaterializeSequence().Clone(recurse) as DicomDataSetCollection;
                }
                else if (pixels != null)
                {
                    result.pixels = result.pixels.Clone(recurse);
                }
                // A shallow copy keeps the source's parent data set.
                result.ParentDataSet = dataSet;
            }
            return result;
        }
        /// <summary>
        /// Copies the ushort buffer as integer array.
        /// </summary>
        internal ushort[] GetUShortValues()
        {
            // Two bytes make one value, so an odd final byte is dropped; e.g. 7 bytes give 3
            // values.
            int count = data.Length / 2;
            ushort[] values = DicomMediaUtilities.CreateUInt16Array(count);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetUInt16At(i);
            }
            return values;
        }
    }
}
