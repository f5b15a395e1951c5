/*
 * Maps each MimeType to its content-type string. Evaluate throws KeyNotFoundException for any enum
 * value that is not listed in _MIME_TYPES.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace LansaLix.Networking
{
	public static class MimeTypeExtensions
	{
		public static string Evaluate(this MimeType m)
		{
			return _MIME_TYPES[m];
		}

		private static readonly Dictionary<MimeType, string> _MIME_TYPES = new()
		{
			{ MimeType.Json, "application/json" },
			{ MimeType.Text, "text/plain" },
			{ MimeType.MultipartForm, "multipart/form-data" },
			{ MimeType.Png, "image/png" }
		};
	}
}
