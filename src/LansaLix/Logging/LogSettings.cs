/*
 * Log settings that Unity can serialize, stored in a ScriptableObject asset created from the asset
 * menu.
 */
using System;
using UnityEngine;

namespace LansaLix.Logging
{
	[Serializable]
	[CreateAssetMenu(menuName = "LansaLix/Log Settings Data")]
	public class LogSettingsData : ScriptableObject
	{
#pragma warning disable 649
		public LogSettings logSettings;
#pragma warning restore 649
	}

	[Serializable]
	public sealed class LogSettings
	{
		public LogGroups logGroups;
		public LogLevel logLevel;
		public ShowDebugLogs showDebugLogs;
		public bool logToFile;
		[Tooltip("Directory under Application.persistentDataPath")]
		public string logFileDir = "debug-logs-editor";
		public string logFileName = "";

		/// <summary>
		/// Copies all six fields; a field added to LogSettings has to be added here too, or copies
		/// will lose it.
		/// </summary>
		public LogSettings Copy()
		{
			return new LogSettings
			{
				logGroups = logGroups,
				logLevel = logLevel,
				showDebugLogs = showDebugLogs,
				logToFile = logToFile,
				logFileDir = logFileDir,
				logFileName = logFileName,
			};
		}
	}
}
