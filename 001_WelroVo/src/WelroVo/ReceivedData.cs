namespace WelroVo
{
    /// <summary>
    /// One message received on a presentation context, identified by PCID.
    /// </summary>
    internal class ReceivedData
    {
        public bool closed;

        public DicomDataSet msg;

        public byte PCID;

        /// <summary>
        /// Reads the command field as an unsigned 16-bit value and casts it; this throws if msg is
        /// null or lacks that element.
        /// </summary>
        public WelroVo.Enums.DicomOperation Operation => (WelroVo.Enums.DicomOperation)msg[WelroVo.Enums.Keyword.CommandField].ToUshort();
    }
}
