namespace WelroVo.Enums;

/// <summary>
/// The <see cref="Progression" /> enumeration
/// </summary>
public enum Progression : byte
{
    /// <summary>
    /// Layer, Resolution, Component, Position
    /// </summary>
    LRCP = 0,

    /// <summary>
    /// Resolution, Layer, Component, Position
    /// </summary>
    RLCP = 1,

    /// <summary>
    /// Resolution, Position, Component, Layer
    /// </summary>
    RPCL = 2,

    /// <summary>
    /// Position, Resolution, Component, Layer
    /// </summary>
    PCRL = 3,

    /// <summary>
    /// Component, Position, Resolution, Layer
    /// </summary>
    CPRL = 4
}
