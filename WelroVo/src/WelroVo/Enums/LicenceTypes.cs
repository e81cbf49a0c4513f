namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="LicenceTypes" />
/// </summary>
public enum LicenceTypes
{
    /// <summary>
    /// Defines the Full Licence.
    /// </summary>
    Full = 0,

    /// <summary>
    /// Defines the Developer Licence.
    /// </summary>
    Developer = 1,

    /// <summary>
    /// Defines the Trial Licence.
    /// </summary>
    Trial = 2,

    /// <summary>
    /// Defines the Demo Licence.
    /// </summary>
    Demo = 3
}
