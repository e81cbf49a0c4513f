/*
 * Decompression status ordered None, InProgress, AllDownloaded and Complete, zero to three, as
 * returned by DecompressState.
 */
namespace WelroVo.Enums
{
    public enum DecompressStatus
    {
        None = 0,
        InProgress = 1,
        AllDownloaded = 2,
        Complete = 3
    }
}
