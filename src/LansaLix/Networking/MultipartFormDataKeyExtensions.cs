/*
 * Gives each multipart form key its field name and its content type, resolving the type through
 * MimeTypeExtensions. Both tables must list the same keys, because a key missing from either makes
 * GetName or GetContentType throw KeyNotFoundException.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace LansaLix.Networking
{
	public static class MultipartFormDataKeyExtensions
	{
		public static string GetName(this MultipartFormDataKey k)
		{
			return _KEYS_TO_NAMES[k];
		}

		public static string GetContentType(this MultipartFormDataKey k)
		{
			return _KEYS_TO_MIME_TYPES[k].Evaluate();
		}

		/// <summary>
		/// Save, replay and metagame save parts are sent as text/plain, the screenshot as image/png
		/// and the content part as JSON.
		/// </summary>
		private static readonly Dictionary<MultipartFormDataKey, MimeType> _KEYS_TO_MIME_TYPES = new()
		{
			{ MultipartFormDataKey.Content, MimeType.Json },
			{ MultipartFormDataKey.LogFile, MimeType.Text },
			{ MultipartFormDataKey.Screenshot, MimeType.Png },
			{ MultipartFormDataKey.SaveFile, MimeType.Text },
			{ MultipartFormDataKey.ReplayFile, MimeType.Text },
			{ MultipartFormDataKey.MetagameSaveFile, MimeType.Text }
		};

		private static readonly Dictionary<MultipartFormDataKey, string> _KEYS_TO_NAMES = new()
		{
			{ MultipartFormDataKey.Content, "content" },
			{ MultipartFormDataKey.LogFile, "logFile" },
			{ MultipartFormDataKey.Screenshot, "screenshot" },
			{ MultipartFormDataKey.SaveFile, "saveFile" },
			{ MultipartFormDataKey.ReplayFile, "replayFile" },
			{ MultipartFormDataKey.MetagameSaveFile, "metagameSaveFile" }
		};
	}
}
