using System;
using System.ComponentModel;

namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="RotateState" />
/// </summary>
public enum RotateState : int
{
    /// <summary>
    /// Defines the doRotateNormal
    /// </summary>
    [Obsolete("Use Normal Instead")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    doRotateNormal = 0,

    /// <summary>
    /// Defines the doRotateLeft
    /// </summary>
    [Obsolete("Use Left Instead")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    doRotateLeft = 1,

    /// <summary>
    /// Defines the doRotate180
    /// </summary>
    [Obsolete("Use Full Instead")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    doRotate180 = 2,

    /// <summary>
    /// Defines the doRotateRight
    /// </summary>
    [Obsolete("Use Right Instead")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    doRotateRight = 3,

    /// <summary>
    /// Defines the Normal
    /// </summary>
    Normal = doRotateNormal,

    /// <summary>
    /// Defines the Left
    /// </summary>
    Left = doRotateLeft,

    /// <summary>
    /// Defines the Full
    /// </summary>
    Full = doRotate180,

    /// <summary>
    /// Defines the Right
    /// </summary>
    Right = doRotateRight
}
