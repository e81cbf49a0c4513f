/*
 * Checks the logging routes of DicomGlobal and DicomLogger, plus UID generation and the config
 * file read at start-up. Each logging test opens one sink with a level mask: a directory of log
 * files, a stream, an ILogger or LogEvent. It then writes lines tagged with fresh GUIDs so they
 * cannot match output from other tests, stops the sink and searches what it received. Sinks and
 * settings are process-wide, so tests that open or change one close or reset it before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using WelroVo;
using WelroVo.Enums;
using Xunit;
using LogLevel = WelroVo.Enums.LogLevel;

namespace WelroVo.Tests
{
    // Logging, global settings and the config file.
    public class LoggingTests
    {
        /// <summary>
        /// Every level is enabled and scopes are ignored, so the test sees exactly the text each
        /// call formats. Lines is locked both when adding and when the test reads it.
        /// </summary>
        sealed class ListLogger : ILogger
        {
            public readonly List<string> Lines = new List<string>();
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;
            public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                lock (Lines) Lines.Add(formatter(state, exception));
            }
        }

        [Fact]
        public void LogToFile_WritesEnabledLevelsOnly_AndStops()
        {
            string dir = Path.Combine(Path.GetTempPath(), "welrovo-log-" + Guid.NewGuid().ToString("N"));
            string shown = Guid.NewGuid().ToString(), hidden = Guid.NewGuid().ToString(), after = Guid.NewGuid().ToString();
            // The mask is the bitwise OR of level flags, so WARNING and ERROR lines pass and a
            // plain Log call, at LOG level, is dropped.
            DicomGlobal.LogToFile(dir, (int)(LogLevel.ERROR | LogLevel.WARNING));
            DicomLogger.LogMessage(null, LogLevel.WARNING, shown);
            DicomGlobal.Log(hidden); // LOG level: not enabled
            DicomGlobal.LogToFileStop();
            // This line is logged after the stop, so it must not reach the file.
            DicomGlobal.Log(after);

            // CurrentLogFileName still names the file after the stop. Its name is DO.Core followed
            // by groups of 8, 6 and 5 digits and a .0 counter, inside the requested directory.
            string file = DicomGlobal.CurrentLogFileName;
            Assert.Equal(dir, Path.GetDirectoryName(file));
            Assert.Matches(@"DO\.Core\.\d{8}\.\d{6}\.\d{5}\.0\.log$", file);
            string text = File.ReadAllText(file);
            // Each log opens with a header line naming the product.
            Assert.Contains("Product: WelroVo.Core", text);
            Assert.Contains(shown, text);
            Assert.DoesNotContain(hidden, text);
            Assert.DoesNotContain(after, text);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LogToStream_WritesHeaderAndLines()
        {
            var stream = new MemoryStream();
            string line = Guid.NewGuid().ToString();
            // LOW as the mask lets a plain Log line through. Each line shows its source in
            // parentheses, a dash when the call gives none.
            DicomGlobal.LogToStream(stream, (int)LogLevel.LOW);
            DicomGlobal.Log(line);
            DicomGlobal.LogToFileStop();
            string text = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            Assert.Contains("Product: WelroVo.Core", text);
            Assert.Contains("(-) " + line, text);
        }

        [Fact]
        public void ErrorsWithNoLogOpen_AreWrittenWhenALogOpens()
        {
            string error = Guid.NewGuid().ToString(), warning = Guid.NewGuid().ToString();
            // With no log open, errors are held and replayed under a Stored Errors heading when a
            // log next opens; warnings are not held.
            DicomLogger.LogMessage(null, LogLevel.ERROR, error);     // kept
            DicomLogger.LogMessage(null, LogLevel.WARNING, warning); // dropped
            var stream = new MemoryStream();
            DicomGlobal.LogToStream(stream, (int)LogLevel.LOW);
            DicomGlobal.LogToFileStop();
            string text = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            Assert.Contains("===Stored Errors===", text);
            Assert.Contains("(-) " + error, text);
            Assert.DoesNotContain(warning, text);
        }

        [Fact]
        public void LogToLogger_SendsLinesToILogger()
        {
            var logger = new ListLogger();
            string line = Guid.NewGuid().ToString();
            const string precise = "HH:mm:ss.fffffff"; // a time no earlier line shares
            // Seven fractional digits make this line's stamp differ from any earlier one. The
            // format is set back to HH:mm:ss in finally.
            DicomGlobal.SetRegString("LogFileTimeFormat", precise);
            DicomGlobal.LogToLogger(logger, LogLevels.Everything);
            // before is read after attaching the logger and before logging, so the line's stamp
            // must fall between it and the time read afterwards. The fixed-width format compares
            // as strings like the times it shows within one day, for example 10:15:02.1234567
            // before 10:15:02.1234570.
            string before = DateTime.Now.ToString(precise), stamp;
            try
            {
                DicomGlobal.Log(line);
            }
            finally
            {
                // Passing null and 0 detaches the logger so later tests do not write into it.
                DicomGlobal.LogToLogger(null, 0);
                DicomGlobal.SetRegString("LogFileTimeFormat", "HH:mm:ss");
            }
            // Each line carries the time it was logged, as the file does.
            lock (logger.Lines) stamp = Assert.Single(logger.Lines, l => l.EndsWith(" (-) " + line)).Split(' ')[0];
            Assert.InRange(stamp, before, DateTime.Now.ToString(precise));
        }

        [Fact]
        public void LogEvent_FiresForEventLogLevel()
        {
            var seen = new List<WelroVo.EventArguments.LogEventArgs>();
            string line = Guid.NewGuid().ToString();
            // The handler filters on its own GUID so events raised by other log calls are ignored.
            Delegates.LogHandler handler = e => { if (e.Text == line) seen.Add(e); };
            // EventLogLevel selects which levels raise LogEvent. With LOG only, the DEBUG call
            // raises nothing, so exactly one event is expected.
            DicomGlobal.EventLogLevel = LogLevel.LOG;
            DicomGlobal.LogEvent += handler;
            try
            {
                DicomGlobal.Log(line);
                DicomLogger.LogMessage(null, LogLevel.DEBUG, line); // not in EventLogLevel
            }
            finally
            {
                DicomGlobal.LogEvent -= handler;
                // Zero turns event raising off again for later tests.
                DicomGlobal.EventLogLevel = 0;
            }
            var e = Assert.Single(seen);
            Assert.Equal((int)LogLevel.LOG, e.Level);
            Assert.Equal("-", e.Source);
        }

        [Fact]
        public void NewUID_IsUnderUIDRoot()
        {
            // NewUID builds under UIDRoot. The checks ask for the root plus a dot as prefix,
            // digits separated by dots only, at most 64 characters, and two calls that differ.
            DicomGlobal.UIDRoot = "1.2.826.0.1.3680043.2.1143";
            try
            {
                string a = DicomGlobal.NewUID(), b = DicomGlobal.NewUID();
                Assert.StartsWith("1.2.826.0.1.3680043.2.1143.", a);
                Assert.Matches(@"^[0-9]+(\.[0-9]+)*$", a);
                Assert.True(a.Length <= 64);
                Assert.NotEqual(a, b);
            }
            finally
            {
                DicomGlobal.UIDRoot = "X";
            }
        }

        [Fact]
        public void ConfigFileBesideLibrary_IsAppliedAtStart()
        {
            // The config file must sit beside the library assembly. GlobalConfigTestWord reads
            // back as 0x2A (42) because the file is applied when DicomGlobal starts.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(DicomGlobal).Assembly.Location), "WelroVo.Config")));
            Assert.Equal(0x2A, DicomGlobal.GetRegWord("GlobalConfigTestWord"));
        }
    }
}
