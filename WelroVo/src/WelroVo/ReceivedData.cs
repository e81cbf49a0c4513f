namespace WelroVo
{
    /// <summary>
    /// One message received on a presentation context, identified by PCID.
    /// </summary>
    internal class AssociationEvent
    {
        public bool EndsAssociation;

        public DicomDataSet DataSetCommand;

        public byte PCID;

        public bool ResponseFailed;

        /// <summary>
        /// Reads the command field as an unsigned 16-bit value and casts it; this throws if DataSetCommand is
        /// null or lacks that element.
        /// </summary>
        public WelroVo.Enums.DicomOperation Operation => (WelroVo.Enums.DicomOperation)DataSetCommand[WelroVo.Enums.Keyword.CommandField].GetFirstUInt16();
    }
}
