/*
 * Two cache points, BeforeLabels at zero and AfterLabels at one.
 */
namespace WelroVo.Enums
{
    public enum DrawCacheMode
    {
      BeforeLabels,
      AfterLabels
    }
}
