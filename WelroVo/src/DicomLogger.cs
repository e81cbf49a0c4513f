/*
 * Writes timestamped log lines to a file or a caller-supplied stream, to an optional ILogger, and
 * to DicomGlobal's log event, all through WriteLog. StartLogging stores the settings in static
 * fields, opens the writer, writes a header of environment and registry values, and replays any
 * ERROR lines that were buffered while no output was enabled. A one-second timer calls
 * RollLogFile, which flushes the writer and restarts logging in a new file when the roll interval
 * changes bucket. Writer changes and line writes happen under lock(typeof(DicomLogger)). Process
 * exit forces StopLogging.
 */
using WelroVo;

using WelroVo.Enums;

using System;

using System.Collections.Generic;

using System.Linq;

using System.IO;

using System.Net.Sockets;

using System.Net;

using System.Reflection;

using System.Text;

using System.Threading;
using Microsoft.Extensions.Logging;
using LogLevel = WelroVo.Enums.LogLevel;

class DicomLogger
{
	internal enum DumpStyle {
		Plain,
		Separator,
		Indented
	}

	/// <summary>
	/// The single instance owns the writer, and its constructor hooks process exit so the file is
	/// closed even when the code never calls StopLogging.
	/// </summary>
	static readonly DicomLogger instance = new DicomLogger();

	/// <summary>
	/// Holds ERROR lines that arrived when IsEnabled was false; StartLogging writes them out and
	/// clears the list.
	/// </summary>
	static readonly List<string> storedErrors = new List<string>();

	/// <summary>
	/// Filled by LogLicenceMessage with "message : detail" entries; an empty detail gives just the
	/// message.
	/// </summary>
	internal static readonly List<string> ReportedMessages = new List<string>();

	static Timer flushTimer;

	/// <summary>
	/// Minutes since 2000 at which the current log started; RollLogFile compares it with the
	/// current minute in rollMinutes-sized buckets.
	/// </summary>
	static int logStartMinutes;

	/// <summary>
	/// Zero disables rolling in RollLogFile.
	/// </summary>
	static int rollMinutes;

	/// <summary>
	/// Along with the fields up to logStream, this keeps the last StartLogging arguments so
	/// RollLogFile can restart with the same settings.
	/// </summary>
	static string logDirectory = "";

	static LogLevel logLevel;

	static string timeFormat;

	static string timeStamp;

	static ILogger externalLogger;

	static Stream logStream;

	/// <summary>
	/// Set once a start happens with StartedFromConfig true; after that, non-forced starts and
	/// stops are refused unless StartedFromConfig is still true.
	/// </summary>
	static bool configLogStarted;

	/// <summary>
	/// Null means no file or stream output; IsFileEnabled checks it before anything is written.
	/// </summary>
	StreamWriter writer;

	/// <summary>
	/// Default mask used when a call passes a null target.
	/// </summary>
	static LogLevel currentLevel;

	internal static bool StartedFromConfig;

	internal DicomLogger()
	{
		AppDomain.CurrentDomain.ProcessExit += (sender, args) => {
			StopLogging(true);
		};
	}

	static StreamWriter GetWriter()
	{
		return instance.writer;
	}

	static void SetWriter(StreamWriter value)
	{
		instance.writer = value;
	}

	internal static LogLevel GetLevel()
	{
		return currentLevel;
	}

	static void SetLevel(LogLevel value)
	{
		currentLevel = value;
	}

	internal static void StopLogging(bool force)
	{
		// Proceeds if no config log was started, the caller is the config path itself, or force is
		// set; otherwise only a warning is logged.
		if (!configLogStarted || StartedFromConfig || force)
		{
			lock(typeof(DicomLogger))
			{
				if (GetWriter() != null && GetWriter().BaseStream.CanWrite)
				{
					// StreamWriter.Close also closes the underlying stream, including one passed
					// to StartLogging; the timer is disposed only on this path, that is, only when
					// a writable writer was closed.
					GetWriter().Close();
					SetWriter(null);

					if (flushTimer != null)
					{
						flushTimer.Dispose();
						flushTimer = null;
					}
				}
			}
		}
		else
			LogMessage(null, LogLevel.WARNING, "Log NOT stopped - cannot stop a log started from Config file");
	}

	/// <summary>
	/// Logs the message with context, the stack trace and ToString, then recurses into flattened
	/// aggregate inners, loader exceptions and InnerException; each inner level adds '&gt;' to the
	/// context, so "Load" becomes "&gt;Load", then "&gt;&gt;Load".
	/// </summary>
	internal static void LogExceptionChain(ILogTarget target, Exception exception, string context)
	{
		LogMessage(target, LogLevel.ERROR, context + " : " + exception.Message);
		LogMessage(target, LogLevel.ERROR, exception.StackTrace);
		LogMessage(target, LogLevel.ERROR, exception.ToString());

		if (exception is AggregateException aggregate)
		{
			foreach(var inner in aggregate.Flatten().InnerExceptions)
				LogExceptionChain(target, inner, "AggregateException");
		}

		if (exception is System.Reflection.ReflectionTypeLoadException typeLoad)
		{
			Exception[] loaderExceptions = typeLoad.LoaderExceptions;
			for(int index = 0; index < loaderExceptions.Length; index++)
			{
				Exception loaderException = loaderExceptions[index];
				LogExceptionChain(target, loaderException, "LoaderException");
			}
		}

		if (exception.InnerException != null)
			LogExceptionChain(target, exception.InnerException, ">" + context);
	}

	internal static void WriteEntry(string name, string value)
	{
		GetWriter()?.WriteLine(name + ": " + value);
	}

	static void WriteRaw(string text)
	{
		GetWriter()?.WriteLine(text);
	}

	/// <summary>
	/// On UnauthorizedAccessException the caller's directory is replaced, through the ref
	/// parameter, by the current directory with a trailing separator; other exceptions reach
	/// StartLogging's catch.
	/// </summary>
	static void EnsureDirectory(ref string directory)
	{
		try
		{
			Directory.CreateDirectory(directory);
		}
		catch (UnauthorizedAccessException)
		{
			directory = Environment.CurrentDirectory + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(directory);
		}
	}

	/// <summary>
	/// Keeps the file name but moves it to the current directory when access is denied, and updates
	/// the caller's fileName so the path that gets recorded matches the file that was opened.
	/// </summary>
	static void OpenLogFile(ref string fileName)
	{
		try
		{
			SetWriter(new StreamWriter(fileName));
		}
		catch (UnauthorizedAccessException)
		{
			fileName = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(fileName));
			SetWriter(new StreamWriter(fileName));
		}
	}

	internal static void StartLogging(string directory, Stream stream, ILogger logger, LogLevel level, int rollInterval, bool force)
	{
		try
		{
			if (force || !configLogStarted || StartedFromConfig)
			{
				// Marks a config-started log so that later non-forced calls are refused once
				// StartedFromConfig is cleared.
				if (StartedFromConfig)
					configLogStarted = true;

				// These values are stored before the lock and before any output check, so
				// RollLogFile reuses them even when no output is opened.
				rollMinutes = rollInterval;
				logStartMinutes = DicomMediaUtilities.GetMinutesSince2000();
				logDirectory = directory;
				logLevel = level;
				timeFormat = DicomGlobal.GetRegString("LogFileTimeFormat", "HH:mm:ss");
				externalLogger = logger;
				logStream = stream;

				lock(typeof(DicomLogger))
				{
					SetLevel(level);

					// With no directory, stream or logger, the else branch flushes the writer and
					// drops the reference without closing it.
					if (directory != null || stream != null || logger != null)
					{
						// Closes the previous writer so the new one replaces it.
						StopLogging(force);

						if (directory != null)
						{
							// An empty directory means the current directory, and that directory
							// is not created again.
							if (String.IsNullOrEmpty(directory))
								directory = Environment.CurrentDirectory;

							if (!directory.Equals(Environment.CurrentDirectory))
								EnsureDirectory(ref directory);

							// Builds a name from the current time down to fifths of a millisecond
							// plus an attempt counter; if the name exists, the counter goes up and
							// the time is read again until an unused name is found.
							int attempt = 0;
							string fileName;
							do
							{
								fileName = Path.Combine(directory, $"DO.Core.{DateTime.Now:yyyyMMdd.HHmmss.fffff}.{attempt.ToString()}.log");
								attempt++;
							}
							while (File.Exists(fileName));

							OpenLogFile(ref fileName);
							// Records the final path, which OpenLogFile may have moved to the
							// current directory.
							DicomGlobal.logFilePath = fileName;
						}

						// When both a directory and a stream are given, this writer replaces the
						// file writer for all later lines.
						if (stream != null)
							SetWriter(new StreamWriter(stream));

						// Now log some information
						WriteEntry("Product", "WelroVo.Core");
						WriteEntry("Full Version ", Assembly.GetExecutingAssembly().ToString());
						WriteEntry("Assembly Version", DicomGlobal.AssemblyVersion);
						WriteEntry("File Version", DicomGlobal.FileVersion);
						WriteEntry("DLL directory", DicomGlobal.AssemblyDirectory);
						try
						{
							IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
							for (int index = 0; index < addresses.Length; index++)
							{
								IPAddress address = addresses[index];
								if (address.AddressFamily == AddressFamily.InterNetwork ||
									address.AddressFamily == AddressFamily.InterNetworkV6)
								{
									WriteEntry("Local IP: ", address.ToString());
								}
							}
						}
						catch (Exception)
						{
							WriteEntry("Local IP: ", "Unobtainable");
						}

						WriteEntry("Running in Docker", DicomGlobal.RunningInDocker.ToString());
						WriteEntry("Architecture", Environment.OSVersion.Version.ToString());
						// Pointer size in bytes times eight, so 8 gives "64 Bit".
						WriteEntry("Mode", (IntPtr.Size * 8).ToString() + " Bit");
						// Hex formatting of an int-based enum pads to eight digits, so a level of
						// 6 is written as 0x00000006.
						WriteEntry("LogLevel", "0x" + level.ToString("X"));
						WriteEntry("Language", DicomException.Str(0));

						WriteEntry("Processors", Environment.ProcessorCount.ToString());
						WriteEntry("ThreadCount", DicomGlobal.ThreadCount.ToString());

						foreach (KeyValuePair<string, string> setting in DicomGlobal.regStrings)
							WriteEntry("REG String", setting.Key + " = " + setting.Value);

						foreach (KeyValuePair<string, int> setting in DicomGlobal.regWords)
							WriteEntry("REG Word", setting.Key + " = " + setting.Value.ToString());

						// Fires every second even when only an external logger is set; RollLogFile
						// does nothing without a writer.
						flushTimer = new Timer(state => RollLogFile(), null, 1000, 1000);

						GetWriter()?.Flush();

						// Replayed lines keep their original HH:mm:ss stamps; WriteRaw writes
						// nothing without a writer, but the list is cleared either way.
						if (storedErrors.Count > 0)
						{
							WriteRaw("===Stored Errors===");
							foreach (string storedError in storedErrors)
								WriteRaw(storedError);
							storedErrors.Clear();
							WriteRaw("===Stored Errors End===");
						}
					}
					else
					{
						GetWriter()?.Flush();
						SetWriter(null);
					}
				}
			}
			else
			{
				LogMessage(null, LogLevel.WARNING, "Logging NOT changed - cannot change a log started from Config file");
			}
		}
		catch
		{
			// Any failure during start is swallowed; this line appears only if a writer already
			// exists.
			WriteEntry("Local system information: ", "Unobtainable");
		}
	}

	public static void LogAttribute(DicomAttribute attribute, DicomStreamBase stream, ProcessPhase phase, DumpStyle style)
	{
		// Unset maps to ELEMENTSIN and every other phase to ELEMENTSOUT; a null stream casts to a
		// null target, which falls back to the global level.
		LogLevel level = phase == ProcessPhase.Unset ? LogLevel.ELEMENTSIN : LogLevel.ELEMENTSOUT;
		if (!IsEnabled((ILogTarget) stream, level))
			return;

		try
		{
			if (stream == null)
				return;

			// Only Unset and Pending phases get past here, because other phases receive
			// ELEMENTSOUT but fail the Pending test.
			if (!((level.HasFlag(LogLevel.ELEMENTSIN) && phase == ProcessPhase.Unset) ||
				  (level.HasFlag(LogLevel.ELEMENTSOUT) && phase == ProcessPhase.Pending)))
				return;

			// The nesting depth is shown as repeated '>', so stage 2 gives ">>" before the tag.
			string line = new string('>', stream.Stage()) + attribute.Tags + " " + attribute.VR + " : ";

			if (attribute.VR2 != 0x5351) // "SQ"
				line += attribute.GetLoggableValue();
			else
			{
				// For sequences, a summary replaces the value: Plain reports the start and the
				// item count when known, and Indented reports the end.
				switch (style)
				{
					case DumpStyle.Plain:
						if (phase == ProcessPhase.Unset)
							line += "Sequence Start";
						else if (attribute.sequence == null)
							line += "Empty Sequence";
						else if (attribute.sequence is DicomDataSetCollection items)
							line += $"Sequence Start - {items.Count} Items";
						else
							line += "Sequence Start - indeterminate Items";
						break;

					case DumpStyle.Separator:
						line += "--------------";
						break;

					case DumpStyle.Indented:
						// While sequence loading is delayed, the collection is not counted.
						if (stream.GetReadOptions().DelayedSequenceLoad)
							line += "Indeterminate items (sequence not yet parsed)";
						else if (attribute.sequence is DicomDataSetCollection endItems)
							line += $"Sequence End - {endItems.Count} Items";
						else if (attribute.sequence != null)
							line += "Sequence End - indeterminate Items";
						else
							line += "Sequence End - 0 Items";
						break;
				}
			}

			// LogEntry adds an "IN  " or "OUT " prefix according to the phase.
			LogEntry((ILogTarget) stream, phase, level, line);
		}
		catch(Exception ex)
		{
			LogInternalError(ex);
		}
	}

	public static void LogHexChars(ILogTarget target, ProcessPhase phase, LogLevel level, string prefix, string text)
	{
		if (!IsEnabled(target, level))
			return;

		try
		{
			// The prefix goes on its own line before the character dump.
			LogEntry(target, phase, level, prefix);
			if (phase == ProcessPhase.Active)
				return;

			if (!String.IsNullOrEmpty(text))
			{
				StringBuilder line = new StringBuilder();
				line.EnsureCapacity(64);
				Char[] characters = text.ToCharArray();
				// Each character becomes four hex digits, eight per line; for example, a
				// 10-character text gives one line of 8 and one of 2.
				for (Int32 index = 0; index < characters.Length; index++)
				{
					if ((index % 8) == 0)
					{
						if (index > 0)
							LogEntry(target, phase, level, line.ToString());
						line.Length = 0;
					}
					line.Append(((UInt16) characters[index]).ToString("X4")).Append(" ");
				}
				LogEntry(target, phase, level, line.ToString());
			}
			else
				LogEntry(target, phase, level, "No Data");
		}
		catch(Exception ex)
		{
			LogInternalError(ex);
		}
	}

	public static void LogBytes(ILogTarget target, ProcessPhase phase, LogLevel level, string prefix, byte[] data, uint length)
	{
		if (!IsEnabled(target, level))
			return;

		try
		{
			if (phase == ProcessPhase.Active)
				return;

			if (data != null && data.Length != 0)
			{
				StringBuilder line = new StringBuilder();
				line.EnsureCapacity(64);
				// The loop is bounded by length, not data.Length; a larger length throws, and
				// LogInternalError logs the exception. Each line of 16 bytes starts with the
				// prefix, so 20 bytes give lines of 16 and 4, and a length of 0 with data gives
				// one empty line.
				for (int index = 0; index < length; index++)
				{
					if ((index % 16) == 0)
					{
						if (index > 0)
							LogEntry(target, phase, level, line.ToString());
						line.Length = 0;
						line.Append(prefix);
					}
					line.Append(data[index].ToString("X2")).Append(" ");
				}
				LogEntry(target, phase, level, line.ToString());
			}
			else
				LogEntry(target, phase, level, prefix + " No Data");
		}
		catch(Exception ex)
		{
			LogInternalError(ex);
		}
	}

	internal static void LogLicenceMessage(string message, string detail = "")
	{
		if (DicomGlobal.LogLicenceDetails)
		{
			// This path skips level checks and time stamps and writes straight to the writer.
			string entry = message + (String.IsNullOrEmpty(detail) ? String.Empty : " : " + detail);

			WriteEntry(message, detail);

			ReportedMessages.Add(entry);
		}
	}

	public static void LogEntry(ILogTarget target, ProcessPhase phase, LogLevel level, string text)
	{
		// Active-phase lines are dropped here, which is why the Log helpers can return early on
		// Active.
		if (phase != ProcessPhase.Active)
			WriteLog(target, level, (phase == ProcessPhase.Unset ? "IN  " : "OUT ") + text);
	}

	public static void LogMessage(ILogTarget target, LogLevel level, string text)
	{
		WriteLog(target, level, text);
	}

	static void WriteLog(ILogTarget target, LogLevel level, string text)
	{
		try
		{
			if (!IsEnabled(target, level))
			{
				// Only ERROR lines are buffered, and they are stamped with a fixed HH:mm:ss rather
				// than timeFormat.
				if (level == LogLevel.ERROR)
				{
					lock (storedErrors)
					{
						storedErrors.Add($"{DateTime.Now:HH:mm:ss} ({DicomMediaUtilities.ToDisplayText(target)}) {text}");
					}
				}
				return;
			}

			lock(typeof(DicomLogger))
			{
				// The time stamp is made once for the line, for both the file and the external logger.
				try
				{
					// A bad LogFileTimeFormat does not stop logging; the stamp becomes the format
					// text quoted with the error message.
					timeStamp = DateTime.Now.ToString(timeFormat);
				}
				catch (FormatException ex)
				{
					timeStamp = $"'{timeFormat}': {ex.Message}";
				}
				if (IsFileEnabled(target, level))
				{
					GetWriter().WriteLine($"{timeStamp} ({DicomMediaUtilities.ToDisplayText(target)}) {text}");

					// When the FlushLevel mask shares bits with this level, the line is flushed at
					// once, and the log may roll; the lock is reentrant, so RollLogFile can take
					// it again.
					if ((DicomGlobal.FlushLevel & level) != 0)
						RollLogFile();
				}

				if (IsLoggerEnabled(target, level))
					externalLogger.LogInformation($"{timeStamp} ({DicomMediaUtilities.ToDisplayText(target)}) {text}");
			}

			// The event is raised outside the lock, using DicomGlobal's own level test.
			if (DicomGlobal.IsLogLevelEnabled(level))
				DicomGlobal.RaiseLogEvent((int) level, DicomMediaUtilities.ToDisplayText(target), text);
		}
		catch (Exception ex)
		{
			TraceFailure(ex?.ToString() + " : " + text);
		}
	}

	static void TraceFailure(string message)
	{
	}

	static bool IsFileEnabled(ILogTarget target, LogLevel level)
	{
		// Masks the message level with the target's level, or the global one for a null target;
		// for example, 0x4 against 0x6 passes, but 0x1 against 0x6 does not.
		if ((level & (target?.Level ?? GetLevel())) > 0)
			return GetWriter() != null;
		return false;
	}

	static bool IsLoggerEnabled(ILogTarget target, LogLevel level)
	{
		if ((level & (target?.Level ?? GetLevel())) > 0)
			return externalLogger != null;
		return false;
	}

	/// <summary>
	/// Broader than the per-output checks: any external logger makes every level pass, and WriteLog
	/// then filters each output separately.
	/// </summary>
	static bool IsEnabled(ILogTarget target, LogLevel level)
	{
		if (IsFileEnabled(target, level))
			return true;
		if (DicomGlobal.IsLogLevelEnabled(level))
			return true;
		return externalLogger != null;
	}

	internal static bool IsLevelEnabled(LogLevel level)
	{
		return IsEnabled(null, level);
	}

	/// <summary>
	/// Like its three siblings, this formats only when logging is enabled and the phase is not
	/// Active, so the placeholders in format must match the argument count.
	/// </summary>
	public static void LogFormattedInt(ILogTarget target, ProcessPhase phase, LogLevel level, string format, int value)
	{
		if (!IsEnabled(target, level)) return;
		if (phase == ProcessPhase.Active)
			return;
		LogEntry(target, phase, level, string.Format(format, value));
	}

	public static void LogFormattedString(ILogTarget target, ProcessPhase phase, LogLevel level, string format, string value)
	{
		if (!IsEnabled(target, level)) return;
		if (phase == ProcessPhase.Active)
			return;
		LogEntry(target, phase, level, string.Format(format, value));
	}

	public static void LogFormattedTwoInts(ILogTarget target, ProcessPhase phase, LogLevel level, string format, int first, int second)
	{
		if (!IsEnabled(target, level)) return;
		if (phase == ProcessPhase.Active)
			return;
		LogEntry(target, phase, level, string.Format(format, first, second));
	}

	public static void LogFormattedThreeInts(ILogTarget target, ProcessPhase phase, LogLevel level, string format, int first, int second, int third)
	{
		if (!IsEnabled(target, level)) return;
		if (phase == ProcessPhase.Active)
			return;
		LogEntry(target, phase, level, string.Format(format, first, second, third));
	}

	internal static void RollLogFile()
	{
		lock(typeof(DicomLogger))
		{
			if (GetWriter() != null)
			{
				// Integer division buckets the minutes: with rolling every 60 minutes, a start at
				// minute 1000 is bucket 16, so by minute 1020 (bucket 17) a new file starts.
				// Stream output never rolls.
				if ((rollMinutes != 0) && logStream == null && (logStartMinutes / rollMinutes) != (DicomMediaUtilities.GetMinutesSince2000() / rollMinutes))
				{
					// The first marker ends the old file and the second opens the new one, since
					// StartLogging with force closes the old writer and writes a fresh header.
					GetWriter().WriteLine("Log continues .......");
					StartLogging(logDirectory, null, externalLogger, logLevel, rollMinutes, true);
					GetWriter()?.WriteLine("Continuation Log .......");
				}

				GetWriter()?.Flush();
			}
		}
	}

	static void LogInternalError(Exception exception)
	{
		DicomStreamBase stream;

		// A DicomException carries its association, so the error is filtered by that association's
		// level; other exceptions use the global level.
		if (exception is DicomException)
		{
			stream = ((DicomException) exception).Association;
		}
		else
			stream = null;

		WriteLog((ILogTarget) stream, LogLevel.ERROR, "Error Location 3: " + exception.Message);
	}

	internal static void LogHeading(String heading)
	{
	}
}
