namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="ProgressiveStatus" />
/// </summary>
public enum ProgressiveStatus : int
{
    /// <summary>
    /// Defines the NotStarted Status.
    /// </summary>
    NotStarted,

    /// <summary>
    /// Defines the Incomplete Status.
    /// </summary>
    Incomplete,

    /// <summary>
    /// Defines the RequiredResolution Status.
    /// </summary>
    RequiredResolution,

    /// <summary>
    /// Defines the WholeImage Status.
    /// </summary>
    WholeImage
}
