/*
 * Writes formatted log lines to a file on disk, optionally rolling over to numbered files once a
 * size limit is passed, and packs the written files into a size-capped zip when asked. Write
 * passes every line to the ephemeral buffer first, then to the summary and the file unless the
 * line is ephemeral-only. The ephemeral buffer records a file index and position for each entry.
 * GetLogBytes takes that buffer and the list of rolled files and hands them to a pool thread,
 * where FileStreams opens the files read-only and cuts them at the first buffered entry, and
 * TryZipLogBytesInThread writes the summary, the file bytes and the buffered entries into one zip
 * entry. If the whole log does not fit, later attempts start further into the log, so the newest
 * lines are the ones kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;

namespace LansaLix.Logging
{
	public class LogProviderFile : ILogProvider
	{
		/// <summary>
		/// Read-only view over the rolled log files followed by the current one, treated as one
		/// concatenated byte range; fileLengths holds how many bytes of each stream count toward
		/// that range, which can be fewer than the file holds.
		/// </summary>
		public sealed class FileStreams : IDisposable
		{
			public List<FileStream>				fileStreams =			new List<FileStream>(8);
			public List<long>					fileLengths =			new List<long>(8);
			public LogFileEphemeralEntries.Copy	ephemeralEntries;
			/// <summary>
			/// Total size of the output: starts at the copy's numBytes and grows by each counted
			/// file length.
			/// </summary>
			public long							numBytes;

			public FileStreams(LogFileEphemeralEntries.Copy setEphemeralEntries)
			{
				ephemeralEntries =	setEphemeralEntries;
				numBytes =			setEphemeralEntries.numBytes;
			}

			public bool		HasEphemeral =>			ephemeralEntries.entries.Count > 0;
			public int		EphemeralFileIndex =>	ephemeralEntries.entries[0].fileIndex;
			public long		EphemeralFilePos =>		ephemeralEntries.entries[0].filePos;

			public void Add(string filePath)
			{
				// Files are added in log order, so once the file holding the first buffered entry
				// has been added, later files are skipped. Example: first entry in file 1, with
				// rolled files a and b and current file c: a counts fully, b is cut, and c is
				// never opened.
				if (HasEphemeral && EphemeralFileIndex < fileStreams.Count) { return; }

				var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				var fileLength = fileStream.Length;
				// The file holding the first buffered entry counts only up to that entry's
				// recorded position, because the buffered text is written after the file bytes in
				// the zip.
				if (HasEphemeral && EphemeralFileIndex == fileStreams.Count) { fileLength = EphemeralFilePos; }
				numBytes += fileLength;

				fileStreams.Add(fileStream);
				fileLengths.Add(fileLength);
			}

			public void Add(IEnumerable<string> filePaths)
			{
				foreach (var filePath in filePaths)
				{
					Add(filePath);
				}
			}

			public void Dispose()
			{
				foreach (var fileStream in fileStreams)
				{
					fileStream.Dispose();
				}
				fileStreams.Clear();
				numBytes = 0;
			}
		}

		/// <summary>
		/// Shared writer over Stream.Null that stands in while no file is open, so Write can call
		/// WriteLine without a null check; CloseLog compares against it so this writer is never
		/// closed.
		/// </summary>
		private static StreamWriter writerNone = new StreamWriter(Stream.Null);

		private StreamWriter							_fileWriter =		writerNone;
		private FileStream								_fileStream;
		private string									_filePath;
		private string									_originalFilePath;
		private int										_maxFileSizeBytes;
		/// <summary>
		/// Next number used by GetFilePathWithNextSequence; starts at 0 and only increases.
		/// </summary>
		private int										_fileSequence;
		private bool									_append;
		/// <summary>
		/// Files already rolled over, oldest first; a file's position in this list equals the file
		/// index the ephemeral buffer used while it was current.
		/// </summary>
		private List<string>							_previousLogFilePaths =	new List<string>();
		/// <summary>
		/// Each line's leading number is the days elapsed since this day of year.
		/// </summary>
		private int										_startingDayOfYear;

		private LogFileSummary							_summary =			new LogFileSummary();
		private LogFileEphemeralEntries					_ephemeral =		new LogFileEphemeralEntries();


		public LogProviderFile(string filePath, bool append = false, int maxFileSizeBytes = 0)
		{
			_originalFilePath =			Path.GetFullPath(filePath);
			_append =					append;
			_maxFileSizeBytes =			maxFileSizeBytes;
			_startingDayOfYear =		DateTime.UtcNow.DayOfYear;
			// The first file has index 0; after each rollover the index becomes the count of
			// rolled files, which matches the file's position in FileStreams (rolled files first,
			// current file last).
			_ephemeral.SetFileIndex(0);

			// With a size limit even the first file is numbered: game.log becomes game.0.log, then
			// game.1.log after the first rollover.
			_filePath = maxFileSizeBytes > 0 ? GetFilePathWithNextSequence(_originalFilePath) : _originalFilePath;
			InitializeStreamWriter();
		}

		public string GetFilePath()
		{
			return _filePath;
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
			// Every line reaches the ephemeral buffer together with the current stream before the
			// ephemeral check; ephemeral-only lines never reach the summary or the file.
			_ephemeral.Add(log, options, _fileStream);
			if (options.IsEphemeral())
				return;

			_summary.Add(log, options);

			try
			{
				_fileWriter.WriteLine(log);
			}
			catch (IOException)
			{
				// A failed write drops the line and skips the size check.
				return;
			}

			// The check runs after the write, so a file can end past the limit by up to one line.
			// Position includes each line because AutoFlush pushes it into the stream.
			if (_maxFileSizeBytes > 0 && _fileStream != null && _fileStream.Position > _maxFileSizeBytes)
			{
				CloseLog();
				var previousFilePath = _filePath;
				_previousLogFilePaths.Add(previousFilePath);
				// Set before the new file opens, so entries buffered from now on carry the new
				// file's index.
				_ephemeral.SetFileIndex(_previousLogFilePaths.Count);
				_filePath = GetFilePathWithNextSequence(_originalFilePath);
				InitializeStreamWriter();

				// These lines go through Write, so they also reach the ephemeral buffer and the
				// summary, and they open the new file.
				Verbose("*************************************************", LogOptions.None);
				Verbose("New sequenced log file started. Previous file: " + previousFilePath, LogOptions.None);
				Verbose("*************************************************", LogOptions.None);
			}
		}

		public void CloseLog()
		{
			if (_fileWriter != writerNone)
			{
				// Closing the writer also closes _fileStream; nulling _fileStream below makes
				// GetLogBytes return null and turns off the rollover check.
				_fileWriter.Close();
				_fileWriter = writerNone;
			}
			_fileStream?.Close();
			_fileStream = null;
		}

		private string FormatLogLine(string levelPrefix, string log)
		{
			return FormatLogLine(levelPrefix, _startingDayOfYear, log);
		}

		public static string FormatLogLine(string levelPrefix, int startingDayOfYear, string log, bool newline = false)
		{
			var frame = "--";
			try
			{
				frame = (UnityEngine.Time.frameCount % 100).ToString("D2");
			}
			catch { }
			var dayOfYear = (DateTime.UtcNow.DayOfYear - startingDayOfYear).ToString();
			var timestamp = DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
			var newlineTxt = newline ? Environment.NewLine : string.Empty;
			return dayOfYear + "T" + timestamp + " " + frame + " " + levelPrefix + " " + log + newlineTxt;
		}

		private void InitializeStreamWriter()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

			// Without append, FileMode.Create empties an existing file; with append the file is
			// opened or created and the position moved to its end, so new lines follow the old
			// content.
			var fileMode = _append ? FileMode.OpenOrCreate : FileMode.Create;
			// FileShare.Read lets FileStreams open the same file for reading while this stream is
			// writing.
			_fileStream = new FileStream(_filePath, fileMode, FileAccess.ReadWrite, FileShare.Read);
			_fileWriter = new StreamWriter(_fileStream);
			if (_append)
			{
				_fileStream.Position = _fileStream.Length;
			}

			_fileWriter.AutoFlush = true;
		}

		private string GetFilePathWithNextSequence(string filePath)
		{
			// The post-increment uses the current number and then advances it. ChangeExtension
			// replaces ".log" with ".3.log", so the number sits before the original extension.
			var extraExtension = string.Format(".{0}{1}", _fileSequence++, Path.GetExtension(filePath));
			return Path.ChangeExtension(filePath, extraExtension);
		}

		public async Task<LogFileBytes> GetLogBytes(int maxLogFileSize)
		{
			// Returns no result when the limit is not positive or no file is open, for example
			// after CloseLog.
			if (maxLogFileSize <= 0 || _fileStream == null) { return null; }

			List<string>	previousLogFilePaths;
			// The pooled list is returned when the method ends, which is after the await, so the
			// worker can read it for its whole run.
			using var poolContext = GenericPools.GetList(out previousLogFilePaths);
			previousLogFilePaths.AddRange(_previousLogFilePaths);

			// Taken on the calling thread before the worker starts; this fixes which entries and
			// positions the worker uses.
			var ephemeralEntries = _ephemeral.CopyBuffer();
			var logFile = await Task.Run(() => GetLogBytesInThread(_filePath, previousLogFilePaths, maxLogFileSize, _summary, ephemeralEntries));
			// A result carrying an error is logged and turned into null; a null from the worker,
			// meaning nothing fitted, passes through unchanged.
			if (logFile is { HasError: true })
			{
				Log.Warning(LogGroups.Engine, "Failed to get log file [DDI]: " + logFile.ErrorMsg);
				return null;
			}

			return logFile;
		}

		/// <summary>
		/// Runs on a pool thread. It first tries to zip everything; if that is over the limit, it
		/// retries up to three times from later points in the concatenated range and returns null
		/// if none fit. Any exception becomes an error result naming the log path.
		/// </summary>
		private static LogFileBytes GetLogBytesInThread(string filePath, List<string> previousLogFilePaths, int maxLogFileSize, LogFileSummary summary, LogFileEphemeralEntries.Copy ephemeralEntries)
		{
			try
			{
				using var fileStreamsSrc = new FileStreams(ephemeralEntries);
				fileStreamsSrc.Add(previousLogFilePaths);
				fileStreamsSrc.Add(filePath);

				var zipEntryName = Path.GetFileName(filePath);
				var zipFilePath = Path.ChangeExtension(filePath, ".zip");

				var summaryText = summary.CreateString(true, true);
				if (TryZipLogBytesInThread(fileStreamsSrc, 0, zipEntryName, maxLogFileSize, summaryText, out var bytesDest, out var numBytes))
				{
					return new LogFileBytes(zipFilePath, true, bytesDest);
				}

				// Fit the later part of the log file into the zip.
				// We trim a few bytes from the beginning to be sure the zip file fits.
				summaryText = summary.CreateString(true, true);
				var factorDecrease = 100f;
				for (var i = 0; i < 3; i++)
				{
					// factorDecrease estimates the compression ratio as raw bytes over the size of
					// the latest failed zip, capped at 90% and then 80% of the previous value in
					// later rounds. Example: 10,000,000 raw bytes zipping to 2,000,000 with a
					// 1,000,000 limit gives a ratio of 5, so 4,950,000 bytes are kept, starting at
					// 5,050,000 plus the summary length.
					factorDecrease = Math.Min(factorDecrease * (1f - i * 0.1f), (float)fileStreamsSrc.numBytes / numBytes);
					var maxNumBytes = (long)(maxLogFileSize * (factorDecrease * 0.99f));
					if (TryZipLogBytesInThread(fileStreamsSrc, fileStreamsSrc.numBytes - maxNumBytes + summaryText.Length, zipEntryName, maxLogFileSize, summaryText, out bytesDest, out numBytes))
					{
						return new LogFileBytes(zipFilePath, true, bytesDest);
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				return new LogFileBytes(filePath, ex.Message);
			}
		}

		/// <summary>
		/// Builds a zip in memory with one entry holding the summary text, the concatenated file
		/// bytes from posSrc onward, and then the buffered entries after a header line. Returns
		/// false with an empty array when the finished zip is larger than maxNumBytesDest; numBytes
		/// gives the zip size either way, so the caller can size its next try.
		/// </summary>
		private static bool TryZipLogBytesInThread(FileStreams fileStreamsSrc, long posSrc, string zipEntryName, int maxNumBytesDest, string summaryText, out byte[] bytesDest, out long numBytes)
		{
			using var zipMemoryStream = new MemoryStream();
			{
				// leaveOpen keeps the memory stream usable after the archive is disposed at the
				// end of its block, which writes the zip's trailing directory; only after that
				// does Length give the full zip size.
				using var zipArchive = new ZipArchive(zipMemoryStream, ZipArchiveMode.Create, true);
				{
					using Stream		zipFileStream =		zipArchive.CreateEntry(zipEntryName, System.IO.Compression.CompressionLevel.Fastest).Open();
					using StreamWriter	zipFileWriter =		new StreamWriter(zipFileStream, System.Text.Encoding.UTF8, 1024);

					if (summaryText.Length > 0)
					{
						zipFileWriter.Write(summaryText);
						// The writer buffers its text, so it is flushed before raw bytes are
						// copied into the same entry stream; otherwise the summary would land
						// after them.
						zipFileWriter.Flush();
					}

					var filePos = 0L;
					for (var i = 0; i < fileStreamsSrc.fileStreams.Count; ++i)
					{
						var fileStreamSrc = fileStreamsSrc.fileStreams[i];
						var fileLength = fileStreamsSrc.fileLengths[i];
						// Each file covers the range from filePos up to filePos plus fileLength.
						// Example: lengths 100 and 200 with posSrc 150 skip the first file and
						// copy 150 bytes of the second, starting at offset 50.
						if (posSrc < filePos + fileLength)
						{
							var posStart = 0L;
							if (posSrc > filePos)
							{
								posStart = posSrc - filePos;
							}
							var numBytesToWrite = fileLength - posStart;
							// numBytesToWrite comes from the counted length rather than the file's
							// current size, so a cut file stops at the first buffered entry.
							fileStreamSrc.Position = posStart;
							CoreUtil.CopyStream(fileStreamSrc, zipFileStream, numBytesToWrite);
						}

						filePos += fileLength;
					}

					if (fileStreamsSrc.ephemeralEntries.entries.Count > 0)
					{
						zipFileWriter.WriteLine("--- Log set to only show recent debug logs.  Recent Debug and Verbose logs start here ---");
						foreach (var ephemeralEntry in fileStreamsSrc.ephemeralEntries.entries)
						{
							zipFileWriter.WriteLine(ephemeralEntry.log);
						}
					}
				}
			}
			numBytes = zipMemoryStream.Length;
			if (numBytes > maxNumBytesDest)
			{
				bytesDest = Array.Empty<byte>();
				return false;
			}

			bytesDest = zipMemoryStream.ToArray();
			return true;
		}
	}
}
