/*
 * Sends log lines to the Unity console with the TraceTiming prefix, using LogWarning and LogError
 * for those levels; with errorsOnly set, only Error output reaches the console. CloseLog has
 * nothing to release.
 */
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace LansaLix.Logging
{
	public sealed class LogProviderUnityConsole : ILogProvider
	{
		private bool							errorsOnly;

		public LogProviderUnityConsole(bool setErrorsOnly)
		{
			errorsOnly = setErrorsOnly;
		}

		public void Verbose(string log, LogOptions options)
		{
			if (errorsOnly) { return; }

			UnityEngine.Debug.Log(AddPrefix(log));
		}

		public void Debug(string log, LogOptions options)
		{
			if (errorsOnly == false)
			{
				UnityEngine.Debug.Log(AddPrefix(log));
			}
		}

		public void Info(string log, LogOptions options)
		{
			if (errorsOnly == false)
			{
				UnityEngine.Debug.Log(AddPrefix(log));
			}
		}

		public void Warning(string log, LogOptions options)
		{
			if (errorsOnly == false)
			{
				UnityEngine.Debug.LogWarning(AddPrefix(log));
			}
		}

		public void Error(string log, LogOptions options)
		{
			UnityEngine.Debug.LogError(AddPrefix(log));
		}

		private static string AddPrefix(string log)
		{
			return TraceTiming.AddLogPrefix(log);
		}

		public void CloseLog()
		{

		}
	}
}
