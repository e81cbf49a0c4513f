namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="StatusCode" />
/// </summary>
public enum StatusCode : int
{
    /// <summary>
    /// Defines the NoSuchAttribute
    /// </summary>
    NoSuchAttribute = 0x0105,

    /// <summary>
    /// Defines the InvalidAttributeValue
    /// </summary>
    InvalidAttributeValue = 0x0106,

    /// <summary>
    /// Defines the AttributeListError
    /// </summary>
    AttributeListError = 0x0107,

    /// <summary>
    /// Defines the ProcessingFailure
    /// </summary>
    ProcessingFailure = 0x0110,

    /// <summary>
    /// Defines the DuplicateSOPInstance
    /// </summary>
    DuplicateSOPInstance = 0x0111,

    /// <summary>
    /// Defines the NoSuchObjectInstance
    /// </summary>
    NoSuchObjectInstance = 0x0112,

    /// <summary>
    /// Defines the NoSuchEventType
    /// </summary>
    NoSuchEventType = 0x0113,

    /// <summary>
    /// Defines the NoSuchArgument
    /// </summary>
    NoSuchArgument = 0x0114,

    /// <summary>
    /// Defines the InvalidArgumentValue
    /// </summary>
    InvalidArgumentValue = 0x0115,

    /// <summary>
    /// Defines the AttributeValueOutOfRange
    /// </summary>
    AttributeValueOutOfRange = 0x0116,

    /// <summary>
    /// Defines the InvalidObjectInstance
    /// </summary>
    InvalidObjectInstance = 0x0117,

    /// <summary>
    /// Defines the NoSuchSOPClass
    /// </summary>
    NoSuchSOPClass = 0x0118,

    /// <summary>
    /// Defines the ClassInstanceConflict
    /// </summary>
    ClassInstanceConflict = 0x0119,

    /// <summary>
    /// Defines the MissingAttribute
    /// </summary>
    MissingAttribute = 0x0120,

    /// <summary>
    /// Defines the MissingAttributeValue
    /// </summary>
    MissingAttributeValue = 0x0121,

    /// <summary>
    /// Defines the SOPClassNotSupported
    /// </summary>
    SOPClassNotSupported = 0x0122,

    /// <summary>
    /// Defines the NoSuchActionType
    /// </summary>
    NoSuchActionType = 0x0123,

    /// <summary>
    /// Defines the DuplicateInvocation
    /// </summary>
    DuplicateInvocation = 0x0210,

    /// <summary>
    /// Defines the UnrecognizedOperation
    /// </summary>
    UnrecognizedOperation = 0x0211,

    /// <summary>
    /// Defines the MistypedArgument
    /// </summary>
    MistypedArgument = 0x0212,

    /// <summary>
    /// Defines the ResourceLimitation
    /// </summary>
    ResourceLimitation = 0x0213,

    /// <summary>
    /// Defines the Cancel
    /// </summary>
    Cancel = 0xfe00,

    /// <summary>
    /// Warning (0xB000)
    /// </summary>
    Warning = 0xb000,

    /// <summary>
    /// Pending (0xFF00)
    /// </summary>
    Pending = 0xff00,

    /// <summary>
    /// Pending, with a warning that optional keys are not supported (0xFF01)
    /// </summary>
    PendingWarning = 0xff01,

    /// <summary>
    /// Defines the Success
    /// </summary>
    Success = 0x0000
}
