namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="QueryLevel" />
/// </summary>
public enum QueryLevel : int
{
    /// <summary>
    /// Defines the NONE
    /// </summary>
    NONE = 0,

    /// <summary>
    /// Defines the PATIENT
    /// </summary>
    PATIENT = 1,

    /// <summary>
    /// Defines the STUDY
    /// </summary>
    STUDY = 2,

    /// <summary>
    /// Defines the SERIES
    /// </summary>
    SERIES = 3,

    /// <summary>
    /// Defines the IMAGE
    /// </summary>
    IMAGE = 4,

    /// <summary>
    /// Defines the INSTANCE
    /// </summary>
    INSTANCE = 4,

    /// <summary>
    /// Defines the FRAME
    /// </summary>
    FRAME = 5
}
