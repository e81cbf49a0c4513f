namespace WelroVo.Enums
{
    /// <summary>
    /// Level masks as int, for the logging calls that take an int level (DicomGlobal.LogToLogger, LogToFile, LogToStream).
    /// </summary>
    public static class LogLevels
    {
        /// <summary>
        /// Every LogLevel bit (ERROR through PROFILE)
        /// </summary>
        public const int Everything = 0xF7FF;
    }
}
