namespace WelroVo
{
    /// <summary>
    /// A UID as it travels in association items and streams: the text without its trailing
    /// NUL or space padding.
    /// </summary>
    public struct DicomUid
    {
        private readonly string value;

        private DicomUid(string text)
        {
            value = text?.TrimEnd('\0', ' ') ?? "";
        }

        public static implicit operator DicomUid(string text) => new DicomUid(text);

        public static DicomUid FromString(string text) => new DicomUid(text);

        public static string ToUidString(DicomUid uid) => uid.value ?? "";

        public static bool AreEqual(DicomUid a, DicomUid b) => ToUidString(a) == ToUidString(b);

        public uint GetLength() => (uint)ToUidString(this).Length;

        public override string ToString() => ToUidString(this);
    }
}
