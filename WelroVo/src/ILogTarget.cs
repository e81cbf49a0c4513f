/*
 * Declares a read-only contract pairing a text label with a log level.
 */
using WelroVo.Enums;

internal interface ILogTarget
{
    string Label { get; }
    LogLevel Level { get; }
}
