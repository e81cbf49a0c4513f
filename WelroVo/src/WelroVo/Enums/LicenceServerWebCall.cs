namespace WelroVo.Enums;

/// <summary>
/// The <see cref="LicenceServerWebCall"/> enumeration
/// </summary>
internal enum LicenceServerWebCall
{
    /// <summary>
    /// The get active ram licenses
    /// </summary>
    GetActiveRamLicenses = 0,

    /// <summary>
    /// The get license
    /// </summary>
    GetLicense = 1,

    /// <summary>
    /// The get license2
    /// </summary>
    GetLicense2 = 2,

    /// <summary>
    /// The license diagnostic
    /// </summary>
    LicenseDiagnostic = 3,

    /// <summary>
    /// The offline activation
    /// </summary>
    OfflineActivation = 4,

    /// <summary>
    /// The ram license
    /// </summary>
    RamLicense = 5,

    /// <summary>
    /// The ram license2
    /// </summary>
    RamLicense2 = 6,

    /// <summary>
    /// The remove license
    /// </summary>
    RemoveLicense = 7,

    /// <summary>
    /// The remove ramlicense
    /// </summary>
    RemoveRAMLicense = 8,

    /// <summary>
    /// The sign executable
    /// </summary>
    SignExecutable = 9,

    /// <summary>
    /// The sign hash bytes
    /// </summary>
    SignHashBytes = 10,

    /// <summary>
    /// The sign hash string
    /// </summary>
    SignHashString = 11
}
