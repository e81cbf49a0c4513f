/*
 * Reasons for a UID change, lossy compression at zero or SOP class coercion at one.
 */
namespace WelroVo.Enums
{
    public enum ChangeUidReason
    {
        LossyCompression = 0,
        SopClassCoersion = 1
    }
}
