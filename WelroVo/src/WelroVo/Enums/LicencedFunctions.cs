using System;

namespace WelroVo.Enums;

/// <summary>
/// A list of functionality to validate the license for.
/// </summary>
[Flags]
public enum LicencedFunctions
{
    // For backwards compatibility, the same values must not change for item id 1-5

    // flag 0 (1) is used previously for storage operations
    /// <summary>
    /// Defines the Read
    /// </summary>
    Read = 2,

    /// <summary>
    /// Defines the Write
    /// </summary>
    Write = 4,

    /// <summary>
    /// Defines the Initiator
    /// </summary>
    Initiator = 8,

    /// <summary>
    /// Defines the Acceptor
    /// </summary>
    Acceptor = 16,

    /// <summary>
    /// Defines the SCPS (Composite)
    /// </summary>
    CompositeSCP = 32,

    /// <summary>
    /// Defines the SCPN (Normalized)
    /// </summary>
    NormalisedSCP = 64,

    // Product bits (inside the 0x3fff function mask, clear of the 0x0800 diagnostic bit)
    /// <summary>
    /// Licence is for WelroVoCore
    /// </summary>
    WelroVoCore = 0x1000,

    /// <summary>
    /// Licence is for WelroVoNET
    /// </summary>
    WelroVoNET = 0x2000
}
