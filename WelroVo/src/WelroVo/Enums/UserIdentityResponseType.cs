namespace WelroVo.Enums;

/// <summary>
/// The <see cref="UserIdentityResponseType"/> enumeration
/// </summary>
public enum UserIdentityResponseType : byte
{
    /// <summary>
    /// No response is required
    /// </summary>
    NoResponseRequested = 0,

    /// <summary>
    /// A response is required
    /// </summary>
    PositiveResponseRequested = 1
}
