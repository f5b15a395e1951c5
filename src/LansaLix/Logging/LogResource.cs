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
	}

	public static class LogOptionsExtensions
	{
		public static bool IsEphemeral(this LogOptions logOptions)
		{
			return (logOptions & LogOptions.Ephemeral) != 0;
		}
	}
}
