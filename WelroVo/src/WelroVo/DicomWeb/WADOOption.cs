namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Four retrieval options, with NativeDICOM at zero, then MetaDataOnly, Rendered and Thumbnail.
    /// </summary>
    public enum WADOOption
    {
        NativeDICOM = 0,
        MetaDataOnly = 1,
        Rendered = 2,
        Thumbnail = 3
    }
}
