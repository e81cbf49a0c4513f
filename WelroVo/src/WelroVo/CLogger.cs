/*
 * Writes diagnostic text for the library to a log file, a caller-supplied stream, an external
 * logger object and a log event, each filtered by bitwise level masks. StartLog opens the output,
 * writes a header about the process and host, and starts a one-second timer whose Flush calls can
 * restart the log into a new file when the restart interval rolls over. Every message goes through
 * FinalLog, which takes a lock on the CLogger type so writes, restarts and StopLog do not
 * interleave. Errors raised while no output wants them are buffered and written out at the next
 * start.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.IO;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using LogLevel = WelroVo.Enums.LogLevel;

namespace WelroVo
{

    internal class CLogger
    {
        /// <summary>
        /// Tells LogElement which part of a sequence element is being logged: its opening, a
        /// divider between items, or its close.
        /// </summary>
        internal enum SequenceLog { START, DIVIDE, END }
        /// <summary>
        /// Created once during static initialisation; its constructor hooks process exit, and its
        /// instance field holds the shared writer used through LogWriter.
        /// </summary>
        private static readonly CLogger LogInstance = new CLogger();
        /// <summary>
        /// ERROR lines that arrive while no output wants them; FinalLog adds them under a lock on
        /// this list, and StartLog writes and clears them once an output exists.
        /// </summary>
        private static readonly List<string> StoredErrors = new List<string>();
        /// <summary>
        /// Receives licence detail lines from LogLicenceInfo, whether or not a file is open.
        /// </summary>
        internal static readonly List<string> DiagLog = new List<string>();
        private static Timer Timer;
        /// <summary>
        /// Minute count taken at the last start; Flush compares it with the current minute to
        /// decide when to roll over to a new file.
        /// </summary>
        private static int lastminute;
        /// <summary>
        /// Rollover period in minutes; zero turns rollover off.
        /// </summary>
        private static int restartinterval;
        /// <summary>
        /// init_path, init_level and init_stream keep StartLog's arguments so Flush can restart the
        /// log with the same settings.
        /// </summary>
        private static string init_path = "";
        private static LogLevel init_level;
        private static Stream init_stream;
        private static Object _logger;
        /// <summary>
        /// Set while configuration is being applied; a start made in that state sets BlockChanges.
        /// </summary>
        internal static bool InConfigFile = false;
        /// <summary>
        /// Once set, StopLog and StartLog refuse changes unless forced or made from configuration.
        /// </summary>
        private static bool BlockChanges;
        private static string logFileTimeFormat;
        /// <summary>
        /// Shared across calls and guarded by the type lock; the external logger line reuses the
        /// value last set in the file branch.
        /// </summary>
        private static string timestamp;
        private StreamWriter InstanceStream;

        /// <summary>
        /// Only the single static instance is made, so the process-exit handler is registered once.
        /// </summary>
        internal CLogger()
        {

            AppDomain.CurrentDomain.ProcessExit += delegate (Object x, EventArgs y)
                {
                    // Forced, so a log started from configuration is still closed when the process
                    // exits.
                    StopLog (true);
                };
        }

        private static StreamWriter LogWriter
        {
            get { return LogInstance.InstanceStream; }
            set { LogInstance.InstanceStream = value; }
        }

        internal static LogLevel InitialLogLevel { get; private set; }

        /// <summary>
        /// Without Force, a log started from configuration cannot be stopped outside configuration;
        /// it logs a warning instead. Closing the writer also disposes the flush timer, and the
        /// timer is left running when no writable writer exists.
        /// </summary>
        internal static void StopLog (bool Force)
        {
            if (BlockChanges && !InConfigFile && !Force)
            {
                Log (null, LogLevel.WARNING, "Log NOT stopped - cannot stop a log started from Config file");
                return;
            }
            lock (typeof (CLogger))
            {
                if (LogWriter != null && LogWriter.BaseStream.CanWrite)
                {
                    LogWriter.Close ();
                    LogWriter = null;
                    if (Timer != null)
                    {
                        Timer.Dispose ();
                        Timer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the message with the exception text, then the stack trace, then the full
        /// ToString, and recurses into nested exceptions. Each level of InnerException gets one
        /// more '&gt;' in front of the message, so "Load" becomes "&gt;Load" and then
        /// "&gt;&gt;Load".
        /// </summary>
        internal static void LogException (ILoggable a, Exception e, string msg)
        {
            Log (a, LogLevel.ERROR, msg + " : " + e.Message);
            Log (a, LogLevel.ERROR, e.StackTrace);
            Log (a, LogLevel.ERROR, e.ToString ());

            if (e is AggregateException)
            {
                // Flatten unwraps nested aggregates so every leaf exception is logged with the
                // label "AggregateException".
                using (IEnumerator<Exception> Enum = (e as AggregateException).Flatten ().InnerExceptions.GetEnumerator ())
                    while (Enum.MoveNext ())
                        LogException (a, Enum.Current, "AggregateException");
            }

            if (e is ReflectionTypeLoadException)
            {
                // Each loader exception is logged on its own with the label "LoaderException".
                Exception[] LoaderExceptions = (e as ReflectionTypeLoadException).LoaderExceptions;
                for (int i = 0; i < LoaderExceptions.Length; i++)
                {
                    Exception LoaderException = LoaderExceptions[i];
                    LogException (a, LoaderException, "LoaderException");
                }
            }

            if (e.InnerException != null)
                LogException (a, e.InnerException, ">" + msg);
        }

        /// <summary>
        /// Writes straight to the writer with no level check or timestamp; nothing is written when
        /// no writer is open.
        /// </summary>
        internal static void LogInfo (string item, string value)
        {
            LogWriter?.WriteLine (item + ": " + value);
        }

        private static void LogDirect (string item)
        {
            LogWriter?.WriteLine (item);
        }

        /// <summary>
        /// If the directory cannot be created for lack of permission, path is switched to the
        /// current directory so the caller writes the log there.
        /// </summary>
        private static void CreateLogfileDirectory (ref string path)
        {
            try
            {
                Directory.CreateDirectory (path);
            }
            catch (UnauthorizedAccessException)
            {
                path = $"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}";
                Directory.CreateDirectory (path);
            }
        }

        /// <summary>
        /// On an access error the same file name is retried in the current directory, and the
        /// caller's filename is updated to match.
        /// </summary>
        private static void CreateLogfile (ref string filename)
        {
            try
            {
                LogWriter = new StreamWriter (filename);
            }
            catch (UnauthorizedAccessException)
            {
                filename = Path.Combine (Environment.CurrentDirectory, System.IO.Path.GetFileName (filename));
                LogWriter = new StreamWriter (filename);
            }
        }

        /// <summary>
        /// Opens a new log for a file directory, a caller stream, a logger object, or any mix of
        /// them, and writes a header describing the process. When all three are null the current
        /// writer is detached instead. Flush also calls this with force set to roll the log over.
        /// </summary>
        internal static void StartLog (string path, Stream userStream, Object logger, LogLevel level, int restart, bool force)
        {
            try
            {
                if (BlockChanges && !InConfigFile && !force)
                {
                    Log (null, LogLevel.WARNING, "Logging NOT changed - cannot change a log started from Config file");
                    return;
                }
                // The first start made while configuration is applied locks later non-forced
                // changes out.
                if (InConfigFile)
                    BlockChanges = true;

                restartinterval = restart;
                lastminute = Utils.SystemMinutes ();
                init_path = path;
                init_level = level;
                init_stream = userStream;

                // The time format read here is used for every line's timestamp in FinalLog.
                logFileTimeFormat = DicomGlobal.GetRegString("LogFileTimeFormat", "HH:mm:ss");
                _logger = logger;
                lock ((typeof (CLogger)))
                {
                    InitialLogLevel = level;

                    if (userStream != null || path != null || _logger != null)
                    {
                        // Closes any existing writer and timer before the new one is made.
                        StopLog(force);

                        if (path != null)
                        {
                            // An empty path means the current directory, which is used as is
                            // without creating it.
                            if (string.IsNullOrEmpty(path))
                                path = Environment.CurrentDirectory;

                            if (!path.Equals(Environment.CurrentDirectory))
                                CreateLogfileDirectory(ref path);
                            int LogFileCount = 0; 
                            string NewFilename;
                            string LogFilePrefix = DicomGlobal.GetRegString("LogFNPrefix", "DO.Core");

                            // The name carries the date and time down to fractions of a second
                            // plus a counter; the counter is raised until a name is found that is
                            // not yet on disk, e.g. ".0.log" exists so ".1.log" is used.
                            while (true)
                            {
                                NewFilename = Path.Combine(path, $"{LogFilePrefix}.{DateTime.Now:yyyyMMdd.HHmmss.fffff}.{LogFileCount.ToString()}.log");
                                LogFileCount++;

                                if (!File.Exists(NewFilename))
                                    break;
                            }

                            CreateLogfile(ref NewFilename);
                            DicomGlobal.m_CurrentLogFileName = NewFilename;
                        }

                        if (userStream != null)
                        {
                            // UTF-8 without a byte-order mark that throws on invalid characters,
                            // with a 1024-character buffer and leaveOpen set, so closing the
                            // writer leaves the caller's stream open. When a path was also given,
                            // writes go to this writer from here on.
                            LogWriter = new StreamWriter(userStream, new UTF8Encoding(false, true), 1024, true);
                        }

                        LogInfo("Product", "WelroVo.Core");
                        LogInfo("Full Version ", Assembly.GetExecutingAssembly().ToString());
                        LogInfo("Assembly Version", DicomGlobal.AssemblyVersion);
                        LogInfo("File Version", DicomGlobal.FileVersion);
                        LogInfo("DLL directory", DicomGlobal.AssemblyDirectory);

                        // Host lookup failures are caught so a missing name service only changes
                        // the header line.
                        try
                        {
                            // Only IPv4 and IPv6 addresses are listed.
                            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                            {
                                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
                                     ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                    LogInfo("Local IP: ", ip.ToString());
                            }
                        }
                        catch (Exception)
                        {
                            LogInfo("Local IP: ", "Unobtainable");
                        }

                        var RunningInCont = DicomGlobal.RunningInDocker;

                        LogInfo("Running in Docker", RunningInCont.ToString());
                        LogInfo("Architecture", Environment.OSVersion.Version.ToString());
                        // IntPtr.Size is 4 or 8 bytes, giving "32 Bit" or "64 Bit".
                        LogInfo("Mode", $"{IntPtr.Size * 8} Bit");

                        // Format "X" prints the level's numeric value in hexadecimal.
                        LogInfo("LogLevel", "0x" + level.ToString("X"));
                        LogInfo("Language", DicomException.Str(0));
                        LogInfo("Processors", Environment.ProcessorCount.ToString());
                        LogInfo("ThreadCount", DicomGlobal.ThreadCount.ToString());

                        foreach (KeyValuePair<string, string> stringpair in DicomGlobal.RegStringTable)
                            LogInfo("REG String", $"{stringpair.Key} = {stringpair.Value}");

                        foreach (KeyValuePair<string, int> stringpair in DicomGlobal.RegWordTable)
                            LogInfo("REG Word", $"{stringpair.Key} = {stringpair.Value}");

                        // Calls Flush every second from the first second onwards; Flush also does
                        // the interval rollover.
                        Timer = new Timer(x => Flush(), null, 1000, 1000);

                        LogWriter?.Flush();

                        // Replays errors that were buffered while no output wanted them, framed by
                        // marker lines, and empties the buffer.
                        if (StoredErrors.Count > 0)
                        {
                            LogDirect("===Stored Errors===");
                            foreach (string Se in StoredErrors) LogDirect(Se);
                            StoredErrors.Clear();
                            LogDirect("===Stored Errors End===");
                        }
                    }
                    else
                    {
                        // With no path, stream or logger, the writer is flushed and its reference
                        // dropped; it is not closed here.
                        LogWriter?.Flush();
                        LogWriter = null;
                    }
                }
            }
            catch
            {
                // Any failure during start is swallowed here, leaving a single line on whatever
                // writer is open.
                LogInfo("Local system information: ", "Unobtainable");
            }
        }

        /// <summary>
        /// Logs one element with nesting shown as one '&gt;' per depth level. The level comes from
        /// the direction: READ maps to ELEMENTSIN, anything else to ELEMENTSOUT, and the rest of
        /// the method only goes on for READ or WRITE.
        /// </summary>
        public static void LogElement(DicomAttribute e, CAssociationBase a, Direction d, SequenceLog seq)
        {
            string TEXT = "";
            LogLevel Level = d == Direction.READ ? LogLevel.ELEMENTSIN : LogLevel.ELEMENTSOUT;

            if (!OverallLevelNeeded (a, Level))
                return;

            try
            {
                if (a == null)
                    return;
                if (d != Direction.READ && d != Direction.WRITE)
                    return;
                if (!(Level.HasFlag(LogLevel.ELEMENTSIN) && d == Direction.READ) &&
                    !(Level.HasFlag(LogLevel.ELEMENTSOUT) && d == Direction.WRITE))
                    return;

                // An association at depth 2 gives a line starting ">>", followed by the tags, the
                // VR and " : ".
                TEXT = new string('>', a.Depth) + e.Tags + " " + e.VR + " : ";

                // The two characters 'S' and 'Q' packed with 'S' in the high byte, so only
                // sequence elements take the switch below.
                if (e.vr1 != ('S' << 8 | 'Q'))
                {
                    TEXT += e.LogString();
                }
                else
                {
                    switch (seq)
                    {
                        case SequenceLog.START:
                            if (d == Direction.READ)
                                TEXT += "Sequence Start";
                            else if (e.sequence == null)
                                TEXT += "Empty Sequence";
                            else if (e.sequence is DicomDataSetCollection)
                                TEXT += $"Sequence Start - {(e.sequence as DicomDataSetCollection).Count} Items";
                            else
                                TEXT += "Sequence Start - indeterminate Items";
                            break;

                        case SequenceLog.DIVIDE:
                            TEXT += "--------------";
                            break;

                        case SequenceLog.END:
                            // With delayed sequence loading the item count is not known yet when
                            // the end is logged.
                            if (a.GetReadBehaviour().DelayedSequenceLoad)
                                TEXT += "Indeterminate items (sequence not yet parsed)";
                            else if (e.sequence is DicomDataSetCollection)
                                TEXT += $"Sequence End - {(e.sequence as DicomDataSetCollection).Count} Items";
                            else if (e.sequence != null)
                                TEXT += "Sequence End - indeterminate Items";
                            else
                                TEXT += "Sequence End - 0 Items";
                            break;
                    }
                }

                Log(a, d, Level, TEXT);
            }
            catch (Exception EX)
            {
                // Failures while formatting are logged as errors rather than thrown to the caller.
                Error(EX);
            }
        }


        /// <summary>
        /// Logs a heading line, then the string as four-digit hexadecimal UTF-16 code units, eight
        /// per line. With ten characters the first line holds eight codes and the last line two.
        /// The heading is written for GETLEN too, but no data follows it.
        /// </summary>
        public static void LogBinaryText(ILoggable a, Direction d, LogLevel level, string message, string str)
        {
            int i; char[] achars = null; StringBuilder sb = null;

            if (OverallLevelNeeded(a, level))
            {
                try
                {
                    Log(a, d, level, message);
                    if (d == Direction.GETLEN)
                        return;

                    if (string.IsNullOrEmpty(str))
                    {
                        Log(a, d, level, "No Data");
                        return;
                    }
                    sb = new StringBuilder();
                    sb.EnsureCapacity(64);
                    achars = str.ToCharArray();

                    for (i = 0; i < achars.Length; i++)
                    {
                        // At every eighth character the finished line is written and the builder
                        // cleared; the first pass only clears.
                        if (i % 8 == 0)
                        {
                            if (i > 0)
                                Log(a, d, level, sb.ToString());
                            sb.Length = 0;
                        }
                        sb.Append(((ushort)achars[i]).ToString("X4")).Append(" ");
                    }
                    Log(a, d, level, sb.ToString());
                }
                catch (Exception e)
                {
                    Error(e);
                }
            }
        }

        /// <summary>
        /// Logs bytes as two-digit hexadecimal, sixteen per line, each line starting with prefix.
        /// With length 20 the first line holds 16 bytes and the second 4. Only length bytes are
        /// read, so length must not exceed data.Length, and an index past the array is caught and
        /// logged as an error.
        /// </summary>
        public static void LogBinary(ILoggable a, Direction d, LogLevel level, string prefix, byte[] data, uint length)
        {
            int i = 0; StringBuilder sb = null;

            if (OverallLevelNeeded(a, level))
            {
                try
                {
                    if (d == Direction.GETLEN)
                        return;

                    if (data == null || data.Length == 0)
                    {
                        Log(a, d, level, $"{prefix} No Data");
                        return;
                    }
                    sb = new StringBuilder();
                    sb.EnsureCapacity(64);

                    for (i = 0; i < length; i++)
                    {
                        if (i % 16 == 0)
                        {
                            if (i > 0)
                                Log(a, d, level, sb.ToString());
                            sb.Length = 0;
                            sb.Append(prefix);
                        }
                        sb.Append(data[i].ToString("X2")).Append(" ");
                    }
                    Log(a, d, level, sb.ToString());
                }
                catch (Exception e)
                {
                    Error(e);
                }
            }
        }

        /// <summary>
        /// Does nothing unless licence logging is switched on; then the item goes to the file and
        /// to DiagLog, with " : value" appended only when a value is given.
        /// </summary>
        internal static void LogLicenceInfo(string item, string value = "")
        {
            if (DicomGlobal.LogLicenceDetails)
            {
                string itemstr = (item + (string.IsNullOrEmpty(value) ? string.Empty : " : " + value));
                LogInfo(item, value);
                DiagLog.Add(itemstr);
            }
        }

        /// <summary>
        /// GETLEN lines are dropped. READ lines get "IN  " and every other direction "OUT ", both
        /// four characters wide so the text lines up.
        /// </summary>
        public static void Log (ILoggable a, Direction d, LogLevel level, string text)
        {
            if (d != Direction.GETLEN)
            {
                FinalLog(a, level, $"{(d == Direction.READ ? "IN  " : "OUT ")}{text}");
            }
        }

        public static void Log(ILoggable a, LogLevel level, string text)
        {
            FinalLog(a, level, text);
        }

        /// <summary>
        /// Every message ends here. Inside the type lock it writes to the file and to the external
        /// logger when their masks match, then raises the log event outside the lock. When no
        /// output wants the message, ERROR lines are buffered instead. Exceptions are not passed to
        /// the caller; they go to ApplicationLog.
        /// </summary>
        private static void FinalLog(ILoggable a, LogLevel level, string text)
        {
            try
            {
                if (OverallLevelNeeded(a, level))
                {
                    lock (typeof(CLogger))
                    {
                        if (FileLevelNeeded(a, level))
                        {
                            try
                            {
                                DateTime t = DateTime.Now;
                                // A format string that DateTime rejects is not thrown; the format
                                // and error text are printed in place of the time.
                                timestamp = t.ToString(logFileTimeFormat);
                            }
                            catch (FormatException fEx)
                            {
                                timestamp = $"'{logFileTimeFormat}': " + fEx.Message;
                            }
                            LogWriter.WriteLine($"{timestamp} ({Utils.LogID(a)}) {text}");

                            // Levels in the global flush mask flush at once, so those lines reach
                            // the file without waiting for the timer.
                            if ((DicomGlobal.FlushLevel & level) != 0)
                                Flush();
                        }

                        if (LoggerLevelNeeded(a, level))
                        {
                            string str = timestamp + " (" + Utils.LogID(a) + ") " + text;

                            // Library levels are mapped onto the logger's own: ERROR and WARNING
                            // map directly, DEBUG, CODEC, JPIP and MEDIUM become debug, the
                            // detailed and byte-dump levels become trace, and any other value
                            // becomes information.
                            if (_logger is Microsoft.Extensions.Logging.ILogger lgr)
                            {
                                switch (level)
                                {
                                    case LogLevel.ERROR:
                                        lgr.LogError(str);
                                        break;
                                    case LogLevel.WARNING:
                                        lgr.LogWarning(str);
                                        break;
                                    case LogLevel.DEBUG:
                                    case LogLevel.CODEC:
                                    case LogLevel.JPIP:
                                    case LogLevel.MEDIUM:
                                        lgr.LogDebug(str);
                                        break;
                                    case LogLevel.DETAILED:
                                    case LogLevel.HIGH:
                                    case LogLevel.ELEMENTSIN:
                                    case LogLevel.ELEMENTSOUT:
                                    case LogLevel.LIMITEDBYTESIN:
                                    case LogLevel.LIMITEDBYTESOUT:
                                    case LogLevel.ALLBYTESIN:
                                    case LogLevel.ALLBYTESOUT:
                                    case LogLevel.CACHE:
                                    case LogLevel.PROFILE:
                                        lgr.LogTrace(str);
                                        break;
                                    default:
                                        lgr.LogInformation(str);
                                        break;
                                }
                            }
                            else if (_logger is Serilog.ILogger slgr)
                            {
                                switch (level)
                                {
                                    case LogLevel.ERROR:
                                        slgr.Error(str);
                                        break;
                                    case LogLevel.WARNING:
                                        slgr.Warning(str);
                                        break;
                                    case LogLevel.DEBUG:
                                    case LogLevel.CODEC:
                                    case LogLevel.JPIP:
                                    case LogLevel.MEDIUM:
                                        slgr.Debug(str);
                                        break;
                                    case LogLevel.DETAILED:
                                    case LogLevel.HIGH:
                                    case LogLevel.ELEMENTSIN:
                                    case LogLevel.ELEMENTSOUT:
                                    case LogLevel.LIMITEDBYTESIN:
                                    case LogLevel.LIMITEDBYTESOUT:
                                    case LogLevel.ALLBYTESIN:
                                    case LogLevel.ALLBYTESOUT:
                                    case LogLevel.CACHE:
                                    case LogLevel.PROFILE:
                                        slgr.Verbose(str);
                                        break;
                                    default:
                                        slgr.Information(str);
                                        break;
                                }
                            }
                        }
                    }

                    // The event check is separate from the masks, so events can fire when neither
                    // file nor logger wants the level.
                    if (DicomGlobal.EventLevelNeeded(level))
                        DicomGlobal.OnLogEvent((int)level, Utils.LogID(a), text);
                }
                else if (level == LogLevel.ERROR)
                {
                    lock (StoredErrors)
                    {
                        StoredErrors.Add(string.Format("{0:HH:mm:ss} ({1}) {2}", DateTime.Now, Utils.LogID(a), text));
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog((e?.ToString() ?? null) + " : " + text);
            }
        }

        private static void ApplicationLog (string message)
        {
        }

        /// <summary>
        /// Levels are bit masks: the message level is ANDed with the association's FileLogLevel, or
        /// with the level from start when there is no association, and the result only counts while
        /// a writer is open.
        /// </summary>
        private static bool FileLevelNeeded(ILoggable a, LogLevel level)
        {
            LogLevel loglevel = level;
            LogLevel loglevel2 = a != null ? a.FileLogLevel : InitialLogLevel;
            if ((loglevel & loglevel2) > 0)
            {
                return LogWriter != null;
            }
            return false;
        }

        /// <summary>
        /// Uses the same FileLogLevel mask as the file check, so the file and the external logger
        /// receive the same levels.
        /// </summary>
        private static bool LoggerLevelNeeded(ILoggable a, LogLevel level)
        {
            LogLevel loglevel = level;
            LogLevel loglevel2 = a != null ? a.FileLogLevel : InitialLogLevel;
            if ((loglevel & loglevel2) > 0)
            {
                return _logger != null;
            }
            return false;
        }

        /// <summary>
        /// A quick test callers use before building text. It returns true whenever an external
        /// logger is set, whatever the level, so FinalLog's LoggerLevelNeeded still does the real
        /// filtering.
        /// </summary>
        private static bool OverallLevelNeeded(ILoggable a, LogLevel level)
        {
            if (FileLevelNeeded(a, level))
            {
                return true;
            }
            if (DicomGlobal.EventLevelNeeded(level))
            {
                return true;
            }
            return _logger != null;
        }

        internal static bool GeneralLevelNeeded(LogLevel level)
        {
            return OverallLevelNeeded(null, level);
        }


        /// <summary>
        /// The format helpers check the level before calling string.Format, so no text is built for
        /// unwanted levels. A format string asking for more arguments than given throws to the
        /// caller before anything is logged.
        /// </summary>
        public static void LogN(ILoggable a, Direction d, LogLevel level, string text, int number)
        {
            if (OverallLevelNeeded(a, level) && d != Direction.GETLEN)
            {
                Log(a, d, level, string.Format(text, number));
            }
        }

        public static void LogS(ILoggable a, Direction d, LogLevel level, string text, string text1)
        {
            if (OverallLevelNeeded(a, level) && d != Direction.GETLEN)
            {
                Log(a, d, level, string.Format(text, text1));
            }
        }

        public static void LogNN(ILoggable a, Direction d, LogLevel level, string text, int number1, int number2)
        {
            if (OverallLevelNeeded(a, level) && d != Direction.GETLEN)
            {
                Log(a, d, level, string.Format(text, number1, number2));
            }
        }

        public static void LogNNN(ILoggable a, Direction d, LogLevel level, string text, int number1, int number2, int number3)
        {
            if (OverallLevelNeeded(a, level) && d != Direction.GETLEN)
            {
                Log(a, d, level, string.Format(text, number1, number2, number3));
            }
        }

        /// <summary>
        /// Called by the timer and by FinalLog. Integer division puts minutes into buckets: with an
        /// interval of 60 and a start at minute 125 (bucket 2), the first flush at or after minute
        /// 180 (bucket 3) closes the file and opens a new one. The lock is taken again inside
        /// StartLog, which works because Monitor locks can be re-entered by the same thread.
        /// </summary>
        internal static void Flush()
        {
            lock (typeof(CLogger))
            {
                if (LogWriter != null)
                {
                    if (restartinterval != 0 && (lastminute / restartinterval) != (Utils.SystemMinutes () / restartinterval))
                    {
                        LogWriter.WriteLine ("Log continues .......");
                        StartLog (init_path, init_stream, _logger, init_level, restartinterval, true);
                        // A new start may leave no writer, so the continuation line and the final
                        // flush use null checks.
                        LogWriter?.WriteLine ("Continuation Log .......");
                    }
                    LogWriter?.Flush();
                }
            }
        }

        /// <summary>
        /// Uses the association carried by a DicomException so the error line gets that
        /// association's ID and level mask.
        /// </summary>
        private static void Error (Exception e)
        {
            WelroVo.IO.CAssociationBase assoc = e is DicomException ? ((DicomException)e).Association : null;
            FinalLog(assoc, LogLevel.ERROR, $"Error Location 3: {e.Message}");
        }

        internal static void Debug (string Message)
        {
        }
    }
}
