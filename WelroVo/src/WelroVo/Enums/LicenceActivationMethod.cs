/*
 * Names seven licence activation routes, each pinned to a fixed integer from 0 to 6.
 */
namespace WelroVo.Enums
{
    // Internal enumeration for licence activation method
    internal enum LicenceActivationMethod
    {
        /// <summary>
        /// The explicit values keep each member's number stable even if members are reordered.
        /// </summary>
        ONLINE_ACTIVATION = 0,
        ONLINE_REACTIVATION = 1,
        ONLINE_DEACTIVATION = 2,
        OFFLINE_ACTIVATION = 3,
        SIGNED_ACTIVATION = 4,
        INTERNAL_VALIDATION = 5,
        USER_PROVIDED = 6
    };
}
