/*
 * Filter modes with explicit, non-contiguous values: Gpu is 8, BiLinear 9 and BSpline2 100.
 */
namespace WelroVo.Enums
{
    public enum FilterMode
    {
        Default = 0,
        Replicate = 1,
        BSpline = 2,
        CubicSpline = 3,
        MovingAverage = 4,
        BSpline2 = 100,
        Gpu = 8,
        BiLinear = 9
    }
}
