/*
 * Lists subscription targets; values start at 1, so the default 0 matches none.
 */
namespace WelroVo.Enums
{
    public enum SubscribeTargetResource
    {
        Worklist = 1,
        FilteredWorklist = 2,
        Workitem = 3,
    }
}
