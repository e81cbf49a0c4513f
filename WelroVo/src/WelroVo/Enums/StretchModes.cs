using System;
using System.ComponentModel;

namespace WelroVo.Enums;

/// <summary>
/// The <see cref="StretchModes" />
/// </summary>
[Flags]
public enum StretchModes : int
{
    /// <summary>
    /// Defines the <see cref="NoStretch"/>
    /// </summary>
    NoStretch = 0,

    /// <summary>
    /// Defines the <see cref="StretchCentred"/>
    /// </summary>
    StretchCentred = 1 | 4 | 16,

    /// <summary>
    /// Defines the <see cref="StretchTopLeft"/>
    /// </summary>
    StretchTopLeft = 16,

    /// <summary>
    /// Defines the <see cref="TrueSize"/>
    /// </summary>
    TrueSize = 32,

    /// <summary>
    /// Defines the None.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Replaced by NoStretch")]
    None = 0
}
