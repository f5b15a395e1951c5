/*
 * Builds the file parts of a multipart form upload. Each getter turns a log, screenshot, save,
 * metagame save or replay into a FormDataFile holding the bare file name, the file's bytes and the
 * form key that names the part. A missing input yields null rather than an exception.
 * GetMaxLogFileSize skips null parts, so a missing file simply drops out of the size budget.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using static LansaLix.Platform;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Networking;

// ReSharper disable once CheckNamespace
namespace LansaLix.Networking
{
	public class FormDataHelper
	{
		/// <summary>
		/// Returns null for null input. Otherwise it keeps only the last path segment as the part's
		/// file name, so the name carries no directory.
		/// </summary>
		public static FormDataFile GetLogFile(LogFileBytes logBytes)
		{
			FormDataFile logFile = null;

			if (logBytes != null)
			{
				logFile = new FormDataFile
				{
					FileName = Path.GetFileName(logBytes.FilePath),
					Bytes = logBytes.Bytes,
					Key = MultipartFormDataKey.LogFile
				};
			}

			return logFile;
		}

		public static async Task<FormDataFile> GetScreenshotFile(string screenshotFilePath)
		{
			FormDataFile formDataScreenshotFile = null;

			// A null or empty path counts as missing without touching storage. Only a non-empty
			// path is checked with SaveDataIO.FileExists, and the same pattern repeats in the
			// other getters.
			var isFileExists = !string.IsNullOrEmpty(screenshotFilePath);

			if (isFileExists)
				isFileExists = await SaveDataIO.FileExists(screenshotFilePath);

			if (isFileExists)
			{
				formDataScreenshotFile = new FormDataFile
				{
					FileName = Path.GetFileName(screenshotFilePath),
					Bytes = await GetFileBytes(screenshotFilePath), 
					Key = MultipartFormDataKey.Screenshot
				};
			}

			return formDataScreenshotFile;
		}

		/// <summary>
		/// When replayData is given, the bytes sent are the save's JSON with the replay merged in,
		/// not the file as stored.
		/// </summary>
		public static async Task<FormDataFile> GetSaveFile(string filePath, ReplayData replayData)
		{
			FormDataFile formDataSaveFile = null;

			var isFileExists = !string.IsNullOrEmpty(filePath);

			if (isFileExists)
				isFileExists = await SaveDataIO.FileExists(filePath);

			if (isFileExists)
			{
				formDataSaveFile = new FormDataFile
				{
					FileName = Path.GetFileName(filePath),
					Bytes = await GetSaveFileBytesWithReplayInserted(filePath, replayData),
					Key = MultipartFormDataKey.SaveFile
				};
			}

			return formDataSaveFile;
		}

		public static async Task<FormDataFile> GetMetagameSaveFile(string filePath)
		{
			FormDataFile formDataMetagameSaveFile = null;

			var isFileExists = !string.IsNullOrEmpty(filePath);

			if (isFileExists)
				isFileExists = await SaveDataIO.FileExists(filePath);

			if (isFileExists)
			{
				formDataMetagameSaveFile = new FormDataFile
				{
					FileName = Path.GetFileName(filePath),
					Bytes = await GetFileBytes(filePath),
					Key = MultipartFormDataKey.MetagameSaveFile
				};
			}

			return formDataMetagameSaveFile;
		}

		public static async Task<FormDataFile> GetReplayFile(string filePath)
		{
			FormDataFile formDataSaveFile = null;

			var isFileExists = !string.IsNullOrEmpty(filePath);

			if (isFileExists)
				isFileExists = await SaveDataIO.FileExists(filePath);

			if (isFileExists)
			{
				formDataSaveFile = new FormDataFile
				{
					FileName = Path.GetFileName(filePath),
					Bytes = await GetFileBytes(filePath),
					Key = MultipartFormDataKey.ReplayFile
				};
			}

			return formDataSaveFile;
		}

		/// <summary>
		/// Adds the request text's character count and the byte count of every non-null part, then
		/// subtracts the total from the fixed limit. Example: 1,000 characters plus parts of 2,000
		/// and 500 bytes give 9961472 - 3500 = 9957972. The result goes negative when the other
		/// content already exceeds the limit.
		/// </summary>
		public static int GetMaxLogFileSize(string requestText, params FormDataFile[] otherFormDatas)
		{
			var size = requestText?.Length ?? 0;

			foreach (var otherFormData in otherFormDatas)
			{
				size += otherFormData?.Bytes?.Length ?? 0;
			}

			// 9 MB - size of everything else we are sending
			return 9961472 - size;
		}

		private static async Task<byte[]> GetSaveFileBytesWithReplayInserted(string filepath, ReplayData replayData)
		{
			if (replayData == null)
			{
				return await GetFileBytes(filepath);
			}

			// Reads the file as text so the replay can be inserted into the JSON, then re-encodes
			// it as UTF-8 for the form part.
			var saveFileContent = await SaveDataIO.ReadAllText(filepath);

			saveFileContent = replayData.InsertIntoSaveDataJson(saveFileContent);

			return Encoding.UTF8.GetBytes(saveFileContent);
		}

		private static async Task<byte[]> GetFileBytes(string filepath)
		{
			return await SaveDataIO.GetFileBytes(filepath);
		}
	}
}
