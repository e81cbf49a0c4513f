internal sealed class DicomCoreConstants
{
    internal const string ComponentName = "WelroVo.Core";
    internal const int DefaultLength = 16;
    internal static string ImplementationUidPrefix;

    static DicomCoreConstants()
    {
        ImplementationUidPrefix = "1.2.826.0.1.3680043.1.2.100." + WelroVo.DicomGlobal.FileVersion;
    }
}
