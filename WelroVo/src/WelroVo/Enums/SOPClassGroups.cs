namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="SOPClassGroups" />
/// </summary>
public enum SOPClassGroups : int
{
    /// <summary>
    /// Defines the Services
    /// </summary>
    Services = 0,

    /// <summary>
    /// Defines the Images8Bit
    /// </summary>
    Images8Bit = 1,

    /// <summary>
    /// Defines the Images16Bit
    /// </summary>
    Images16Bit = 2,

    /// <summary>
    /// Defines the Images32Bit
    /// </summary>
    Images32Bit = 3,

    /// <summary>
    /// Defines the NonImageObjects
    /// </summary>
    NonImageObjects = 4,

    /// <summary>
    /// Defines the Images1Bit
    /// </summary>
    Images1Bit = 5,

    /// <summary>
    /// Defines the User1
    /// </summary>
    User1 = 101,

    /// <summary>
    /// Defines the User2
    /// </summary>
    User2 = 102,

    /// <summary>
    /// Defines the User3
    /// </summary>
    User3 = 103,

    /// <summary>
    /// Defines the ImplicitVrOnly
    /// </summary>
    ImplicitVrOnly = 8
}
