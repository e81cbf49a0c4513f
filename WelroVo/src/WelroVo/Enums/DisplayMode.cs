/*
 * Display modes, with Auto at zero, then RGB and Monochrome.
 */
namespace WelroVo.Enums
{
    public enum DisplayMode
    {
        Auto = 0,
        RGB = 1,
        Monochrome = 2
    }
}
