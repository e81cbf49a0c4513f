/*
 * Two codec usages, WelroVo at zero and Windows at one.
 */
namespace WelroVo.Enums
{
    public enum CodecUsage
    {
      WelroVo,
      Windows
    }
}
