namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event data for DicomGlobal.LogEvent: the level of the line, its source and its text.
    /// </summary>
    public class LogEventArgs
    {
        internal LogEventArgs(int level, string source, string text)
        {
            Level = level;
            Source = source;
            Text = text;
        }

        /// <summary>The LogLevel bits of the line.</summary>
        public int Level { get; }

        /// <summary>The object that logged the line ("-" for none).</summary>
        public string Source { get; }

        /// <summary>The logged text.</summary>
        public string Text { get; }
    }
}
