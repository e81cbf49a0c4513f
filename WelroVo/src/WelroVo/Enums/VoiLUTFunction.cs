namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="VoiLUTFunction" />
/// </summary>
public enum VoiLUTFunction : int
{
    /// <summary>
    /// Defines the Linear
    /// </summary>
    Linear = 0,

    /// <summary>
    /// Defines the Sigmoid
    /// </summary>
    Sigmoid = 1
}
