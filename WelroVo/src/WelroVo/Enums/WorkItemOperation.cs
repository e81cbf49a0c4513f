/*
 * Names work-item operations; None (0) is the default, and the others run from 1 through 9.
 */
namespace WelroVo.Enums
{
    public enum WorkItemOperation
    {
        None = 0,
        Create = 1,
        Search = 2,
        ChangeState = 3,
        Update = 4,
        Retreive = 5,
        RequestCancellation = 6,
        Subscribe = 7,
        Unsubscribe = 8,
        SuspendGlobalSubscription = 9,
    }
}
