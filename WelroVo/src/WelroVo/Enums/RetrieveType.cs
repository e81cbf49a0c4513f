namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="RetrieveType" />
/// </summary>
public enum RetrieveType
{
    /// <summary>
    /// Defines the Full
    /// </summary>
    Full = 0,

    /// <summary>
    /// Defines the NoBulkData
    /// </summary>
    NoBulkData = 1
}
