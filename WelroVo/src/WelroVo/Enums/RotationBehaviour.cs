namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="RotationBehaviour" />
/// </summary>
public enum RotationBehaviour : int
{
    /// <summary>
    /// Defines the FixedCentrePoint
    /// </summary>
    FixedCentrePoint = 0,

    /// <summary>
    /// Defines the BoundingBox
    /// </summary>
    BoundingBox = 1
}
