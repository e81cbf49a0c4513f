namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="RotationMode" />
/// </summary>
public enum RotationMode
{
    /// <summary>
    /// Defines the WithImage
    /// </summary>
    WithImage = 0,

    /// <summary>
    /// Defines the NoRotate
    /// </summary>
    NoRotate = 1,

    /// <summary>
    /// Defines the Default
    /// </summary>
    Default = 2,

    /// <summary>
    /// Defines the CentreToRotationPoint
    /// </summary>
    CentreToRotationPoint = 3
}
