namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="UIDType" />
/// </summary>
public enum UIDType : int
{
    /// <summary>
    /// Defines the Service
    /// </summary>
    Service = 0,

    /// <summary>
    /// Defines the Image8Bit
    /// </summary>
    Image8Bit = 1,

    /// <summary>
    /// Defines the Image16Bit
    /// </summary>
    Image16Bit = 2,

    /// <summary>
    /// Defines the Image32Bit
    /// </summary>
    Image32Bit = 3,

    /// <summary>
    /// Defines the NonImageObject
    /// </summary>
    NonImageObject = 4,

    /// <summary>
    /// Defines the Image1Bit
    /// </summary>
    Image1Bit = 5,

    /// <summary>
    /// Defines the TransferSyntax
    /// </summary>
    TransferSyntax = 10,

    /// <summary>
    /// Defines the MetaSOPClass
    /// </summary>
    MetaSOPClass = 11,

    /// <summary>
    /// Defines the ApplicationContext
    /// </summary>
    ApplicationContext = 12,

    /// <summary>
    /// Defines the WellKnownInstance
    /// </summary>
    WellKnownInstance = 13,

    /// <summary>
    /// Defines the FrameOfReference
    /// </summary>
    FrameOfReference = 14
}
