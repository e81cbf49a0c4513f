namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="ViewerMode" />
/// </summary>
public enum ViewerMode
{
    /// <summary>
    /// Defines the Default
    /// </summary>
    Default = 0
}
