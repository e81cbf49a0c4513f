/*
 * Internal three-step status, NonInitialised, InProgress and Complete, valued zero to two.
 */
namespace WelroVo.Enums
{
    internal enum JpipStatus
    {
        NonInitialised = 0,
        InProgress = 1,
        Complete = 2
    }
}
