/*
 * Lists Unified Procedure Step states; the default value 0 is SCHEDULED.
 */
namespace WelroVo.Enums
{
    public enum UPSState
    {
        SCHEDULED = 0,
        INPROGRESS = 1,
        CANCELLED = 2,
        COMPLETED = 3,
    }
}
