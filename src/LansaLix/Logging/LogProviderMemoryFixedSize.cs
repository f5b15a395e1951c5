/*
 * Keeps logs in a fixed amount of memory: normal lines go to a circular byte buffer, next to
 * separate fixed-size summary and ephemeral stores, and one lock covers Write and GetLogBytes.
 * GetLogBytes joins the summary, log and ephemeral bytes into one uncompressed array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace LansaLix.Logging
{
	public class LogProviderMemoryFixedSize : ILogProvider
	{
		private int							startingDayOfYear;
		private CircularBufferBytes			logs;
		/// <summary>
		/// Running total of all bytes ever appended, unaffected by the buffer wrapping; the
		/// ephemeral store receives it with each line.
		/// </summary>
		private int							numBytesWritten;
		private LogFileSummaryFixedSize		summary;
		private LogFileEphemeralEntriesFixedSize	ephemeral;

		private readonly object threadLock = new object();

		public LogProviderMemoryFixedSize(int maxNumBytes)
		{
			startingDayOfYear = DateTime.UtcNow.DayOfYear;

			// Only half of maxNumBytes is split here. Example: 1,000,000 gives 500,000, split into
			// errors 2,000, warnings 20,000 and ephemeral 102,400 (all at their caps), leaving
			// 375,600 for the log buffer.
			var halfNumBytes = maxNumBytes / 2;
			var maxNumSummaryErrors = Math.Min(2000, (int)(halfNumBytes * 0.05f));
			var maxNumSummaryWarnings = Math.Min(20000, (int)(halfNumBytes * 0.2f));
			var maxNumEphemeral = Math.Min(102400, (int)(halfNumBytes * 0.6f));
			var maxNumLog = halfNumBytes - maxNumSummaryErrors - maxNumSummaryWarnings - maxNumEphemeral;

			summary = new LogFileSummaryFixedSize(maxNumSummaryErrors, maxNumSummaryWarnings);
			ephemeral = new LogFileEphemeralEntriesFixedSize(maxNumEphemeral);
			logs = new CircularBufferBytes(maxNumLog);
		}

		public void Verbose(string log, LogOptions options)
		{
			Write(FormatLogLine("V", log), options);
		}

		public void Debug(string log, LogOptions options)
		{
			Write(FormatLogLine("D", log), options);
		}

		public void Info(string log, LogOptions options)
		{
			Write(FormatLogLine("I", log), options);
		}

		public void Warning(string log, LogOptions options)
		{
			Write(FormatLogLine("WARN", log), options);
		}

		public void Error(string log, LogOptions options)
		{
			Write(FormatLogLine("ERROR", log), options);
		}

		public void Write(string log, LogOptions options)
		{
			lock (threadLock)
			{
				var logBytes = Encoding.UTF8.GetBytes(log);

				ephemeral.Add(logBytes, options, numBytesWritten);
				if (options.IsEphemeral()) { return; }

				summary.Add(logBytes, options);
				logs.Append(logBytes);
				numBytesWritten += logBytes.Length;
			}
		}

		public void CloseLog()
		{
			logs.Clear();
			numBytesWritten = 0;
			summary.Clear();
			ephemeral.Clear();
		}

		private string FormatLogLine(string levelPrefix, string log)
		{
			// newline is true because lines are stored as raw bytes with no separator added
			// between them.
			return LogProviderFile.FormatLogLine(levelPrefix, startingDayOfYear, log, newline: true);
		}

		public Task<LogFileBytes> GetLogBytes(int maxLogFileSize)
		{
			lock (threadLock)
			{
				// Leaves out the log bytes the ephemeral store reports for numBytesWritten; Max
				// stops the count from going below zero.
				var numOutLogBytes = Math.Max(0, logs.Size - ephemeral.GetNumBytesToTrimFromLog(numBytesWritten));
				// Output is truncated to maxLogFileSize, not zipped, and is built under the same
				// lock as Write.
				var outBytes = new byte[Math.Min(summary.GetNumBytes() + numOutLogBytes + ephemeral.GetNumBytes(), maxLogFileSize)];
				var outBytesPos = summary.Write(outBytes, 0);
				outBytesPos += logs.CopyTo(outBytes, outBytesPos, numOutLogBytes);
				outBytesPos += ephemeral.Write(outBytes, outBytesPos);

				return Task.FromResult(new LogFileBytes("MemoryLogFile.log", false, outBytes));
			}
		}
	}
}
