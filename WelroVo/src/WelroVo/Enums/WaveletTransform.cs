namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="WaveletTransform" />
/// </summary>
public enum WaveletTransform : byte
{
    /// <summary>
    /// Defines the Irreversible
    /// </summary>
    Irreversible = 0,

    /// <summary>
    /// Defines the Reversible
    /// </summary>
    Reversible = 1,

    /// <summary>
    /// Defines the None
    /// </summary>
    None = 2
}
