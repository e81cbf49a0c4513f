namespace WelroVo.Enums;

/// <summary>
/// The <see cref="LicenceSourceType"/> enumeration
/// </summary>
internal enum LicenceSourceType
{
    /// <summary>
    /// Defines the STANDARD
    /// </summary>
    STANDARD = 0,

    /// <summary>
    /// Defines the SIGNED
    /// </summary>
    SIGNED = 1,

    /// <summary>
    /// Defines the CONCURRENT
    /// </summary>
    CONCURRENT = 2
}
