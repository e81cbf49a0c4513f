using System;

namespace WelroVo
{
    /// <summary>
    /// Anything a DicomException can be raised by (a stream, an association); it is kept on the
    /// exception as its Association.
    /// </summary>
    public interface DicomErrorSource
    {
    }

    /// <summary>
    /// Error codes that are raised by name.
    /// </summary>
    public enum DicomError
    {
        Invalid = 1,
        NullReference = 2,
        SizesDiffer = 3,
        UnsupportedFormat = 4,
        NoPixelDataToRender = 5,
        MissingRequiredElementInPresentationState = 6,
        InvalidFrameNumber = 7,
        Unspecified = 9,
        AssociationTypeException = 10
    }

    /// <summary>
    /// The library's own exception: a numeric code and the values that go with it.
    /// </summary>
    public class DicomException : Exception
    {
        public DicomException(int code, params object[] values)
            : this((DicomErrorSource)null, code, values)
        {
        }

        public DicomException(DicomError error, params object[] values)
            : this((DicomErrorSource)null, (int)error, values)
        {
        }

        public DicomException(DicomErrorSource source, DicomError error, params object[] values)
            : this(source, (int)error, values)
        {
        }

        public DicomException(DicomErrorSource source, int code, params object[] values)
            : base(Str(code, values))
        {
            Code = code;
            Association = source as DicomStreamBase;
        }

        /// <summary>Wraps an exception raised while serving an association.</summary>
        internal DicomException(DicomErrorSource source, Exception inner)
            : base(inner.Message, inner)
        {
            Association = source as DicomStreamBase;
        }

        /// <summary>The error code.</summary>
        public int Code { get; }

        /// <summary>The stream or association the error was raised on, if any.</summary>
        internal DicomStreamBase Association { get; set; }

        /// <summary>Set when the error made the association send an A-ABORT.</summary>
        internal bool CausedAbort { get; set; }

        /// <summary>The message for a code: the code and the values raised with it.</summary>
        public static string Str(int code, params object[] values)
        {
            string text = "DICOM error " + code;
            if (values != null && values.Length > 0)
                text += ": " + string.Join(", ", values);
            return text;
        }
    }
}
