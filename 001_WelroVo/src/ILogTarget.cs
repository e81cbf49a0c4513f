using WelroVo.Enums;

internal interface ILogTarget
{
    /// <summary>
    /// SpecialName marks these methods as special to tools that read the metadata.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    string Label();
    [System.Runtime.CompilerServices.SpecialName]
    LogLevel Level();
}
