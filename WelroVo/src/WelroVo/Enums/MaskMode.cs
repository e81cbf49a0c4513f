namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="MaskMode" />
/// </summary>
public enum MaskMode
{
    /// <summary>
    /// Defines the None
    /// </summary>
    None = 0,

    /// <summary>
    /// Defines the AverageSubtraction
    /// </summary>
    AverageSubtraction = 1,

    /// <summary>
    /// Defines the TimeDifference
    /// </summary>
    TimeDifference = 2,

    /// <summary>
    /// Defines the Minimum
    /// </summary>
    Minimum = 3,

    /// <summary>
    /// Defines the Maximum
    /// </summary>
    Maximum = 4,

    /// <summary>
    /// Defines the ReverseTimeDifference
    /// </summary>
    ReverseTimeDifference = 5
}
