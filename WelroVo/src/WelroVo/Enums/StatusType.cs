namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="StatusType" />
/// </summary>
public enum StatusType : int
{
    /// <summary>
    /// Defines the Unknown
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Defines the Pending
    /// </summary>
    Pending = 1,

    /// <summary>
    /// Defines the Failure
    /// </summary>
    Failure = 2,

    /// <summary>
    /// Defines the Warning
    /// </summary>
    Warning = 3,

    /// <summary>
    /// Defines the Success
    /// </summary>
    Success = 4,

    /// <summary>
    /// Defines the Cancel
    /// </summary>
    Cancel = 5
}
