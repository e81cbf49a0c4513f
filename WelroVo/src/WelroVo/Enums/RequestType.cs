namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="RequestType" />
/// </summary>
public enum RequestType : int
{
    /// <summary>
    /// Defines the Display
    /// </summary>
    Display = 0,

    /// <summary>
    /// Defines the Synchronous
    /// </summary>
    Synchronous = 1,

    /// <summary>
    /// Defines the Background
    /// </summary>
    Background = 2
}
