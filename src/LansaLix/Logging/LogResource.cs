using UnityEngine;
using System;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using System.Diagnostics;
using System.IO.Compression;

namespace LansaLix.Logging
{
	[Flags]
	public enum LogOptions
	{
		None =				0,
		/// <summary>
		/// Bit 0 is unused, and values are meant to be combined as flags.
		/// </summary>
		NoLogTypePrefix =	1 << 1,
		/// <summary>
		/// Ephemeral lines skip the summary and file or buffer, and appear only in bug report
		/// output.
		/// </summary>
		Ephemeral =			1 << 2,
		/// <summary>
		/// Also written to the log file summary; Essential lines are kept there above all others.
		/// </summary>
		Summary =			1 << 3,
		Essential =			1 << 4,
		/// <summary>
		/// Keeps a warning out of the warning collector.
		/// </summary>
		DontCollectWarning =	1 << 5,
		/// <summary>
		/// Read by the log system alone, above the low eight bits that reach the providers: the
		/// same error from the same line is dropped for a while, and a message is kept in preview
		/// mode.
		/// </summary>
		ReduceDuplicates =	1 << 8,
		AllowInPreviewMode =	1 << 9,
	}

	public static class LogOptionsExtensions
	{
		public static bool IsEphemeral(this LogOptions logOptions)
		{
			return (logOptions & LogOptions.Ephemeral) != 0;
		}
	}
}
