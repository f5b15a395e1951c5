/*
 * Keeps every log line in an unbounded in-memory list, each formatted with the same day, time and
 * frame prefix as the file provider and tagged with its level and LogGroups.None; CloseLog empties
 * the list.
 */
using System;
using System.Collections.Generic;

namespace LansaLix.Logging
{
	public class LogProviderMemory : ILogProvider
	{
		private int							_startingDayOfYear;
		private List<LogSystem.LogEntry>	_logs =			new List<LogSystem.LogEntry>();

		public LogProviderMemory()
		{
			_startingDayOfYear = DateTime.UtcNow.DayOfYear;
		}

		/// <summary>
		/// Returns the live list rather than a copy, so the caller sees later lines and the
		/// clearing done by CloseLog.
		/// </summary>
		public List<LogSystem.LogEntry> GetLogs()
		{
			return _logs;
		}

		public void Verbose(string log, LogOptions options)
		{
			_logs.Add(new LogSystem.LogEntry(LogType.Verbose, LogGroups.None, FormatLogLine("V", log), options));
		}

		public void Debug(string log, LogOptions options)
		{
			_logs.Add(new LogSystem.LogEntry(LogType.Debug, LogGroups.None, FormatLogLine("D", log), options));
		}

		public void Info(string log, LogOptions options)
		{
			_logs.Add(new LogSystem.LogEntry(LogType.Info, LogGroups.None, FormatLogLine("I", log), options));
		}

		public void Warning(string log, LogOptions options)
		{
			_logs.Add(new LogSystem.LogEntry(LogType.Warning, LogGroups.None, FormatLogLine("WARN", log), options));
		}

		public void Error(string log, LogOptions options)
		{
			_logs.Add(new LogSystem.LogEntry(LogType.Error, LogGroups.None, FormatLogLine("ERROR", log), options));
		}

		public void CloseLog()
		{
			_logs.Clear();
		}

		private string FormatLogLine(string levelPrefix, string log)
		{
			return LogProviderFile.FormatLogLine(levelPrefix, _startingDayOfYear, log);
		}
	}
}
