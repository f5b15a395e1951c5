/*
 * Extension methods that map each RunType to its save file name and to the features and
 * progression a run of that type allows. Each method is a fixed switch or comparison on the enum
 * with no shared state, and GetClansThatCanBeDescribed builds on IsMultiplayer.
 */
using LansaLix;
using LansaLix.Logging;

public static class RunTypeUtil
{
	/// <summary>
	/// Custom and Class share one save file, while Share runs get one file per code, so an empty
	/// code logs an assertion yet still returns the bare prefix. Unlisted types log an error and
	/// return a placeholder name.
	/// </summary>
	public static string GetFileName(this RunType runType, string sharecode = "")
	{
		switch (runType)
		{
		case RunType.Custom:
		case RunType.Class:
			return "save-singlePlayer";
		case RunType.Daily:
			return "save-dailyChallenge";
		case RunType.Share:
			Log.Assert(!string.IsNullOrEmpty(sharecode), LogGroups.Engine, "Must pass in a sharecode to create the RunType.Share file name", LogOptions.None, "GetFileName", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Challenges\\RunType.cs", 59);
			return "save-shareCode-" + sharecode;
		case RunType.EditorSaveGame:
			return "save-editorLaunchSave";
		case RunType.MalickaChallenge:
			return "save-malickaChallenge";
		case RunType.RegionRun:
			return "save-regionRun";
		default:
			Log.Error(LogGroups.Engine, $"No file name for this run type: {runType}", LogOptions.None, "GetFileName", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Challenges\\RunType.cs", 68);
			return "save-none";
		}
	}

	/// <summary>
	/// Only Daily and Share count as multiplayer.
	/// </summary>
	public static bool IsMultiplayer(this RunType runType)
	{
		if (runType != RunType.Daily)
		{
			return runType == RunType.Share;
		}
		return true;
	}

	/// <summary>
	/// Daily, Share and MalickaChallenge return true; every other type, listed or not, returns
	/// false.
	/// </summary>
	public static bool DoesConsiderAllClansUnlocked(this RunType runType)
	{
		switch (runType)
		{
		case RunType.Class:
		case RunType.Custom:
		case RunType.EditorSaveGame:
		case RunType.RegionRun:
			return false;
		case RunType.Daily:
		case RunType.Share:
		case RunType.MalickaChallenge:
			return true;
		default:
			return false;
		}
	}

	public static ClassData.ClanEra GetClansThatCanBeDescribed(this RunType runType)
	{
		if (!runType.IsMultiplayer())
		{
			return ClassData.ClanEra.Young;
		}
		return ClassData.ClanEra.All;
	}

	/// <summary>
	/// True for every listed type and for Daily; EditorSaveGame and any other value get false.
	/// </summary>
	public static bool AllowXPGain(this RunType runType)
	{
		switch (runType)
		{
		case RunType.Class:
		case RunType.Custom:
		case RunType.Share:
		case RunType.MalickaChallenge:
		case RunType.RegionRun:
			return true;
		default:
			if (runType != RunType.Daily)
			{
				return false;
			}
			return true;
		}
	}

	public static bool AllowUnlockProgression(this RunType runType)
	{
		switch (runType)
		{
		case RunType.Class:
		case RunType.Custom:
		case RunType.Share:
		case RunType.MalickaChallenge:
		case RunType.RegionRun:
			return true;
		default:
			if (runType != RunType.Daily)
			{
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Covenant progression, endless mode, win streaks, player stats and logbook victories all
	/// require the Class run type.
	/// </summary>
	public static bool AllowCovenantProgression(this RunType runType)
	{
		return runType == RunType.Class;
	}

	/// <summary>
	/// RegionRun always allows mastery, and Class and Daily need ascension level 1 or more, so
	/// level 0 gives false; all other types give false.
	/// </summary>
	public static bool AllowCardMastery(this RunType runType, int ascensionLevel)
	{
		if (runType == RunType.RegionRun)
		{
			return true;
		}
		if (runType == RunType.Class || runType == RunType.Daily)
		{
			return ascensionLevel > 0;
		}
		return false;
	}

	public static bool AllowEndless(this RunType runType)
	{
		return runType == RunType.Class;
	}

	public static bool AllowWinStreak(this RunType runType)
	{
		return runType == RunType.Class;
	}

	public static bool AllowPlayerStats(this RunType runType)
	{
		return runType == RunType.Class;
	}

	public static bool AllowLogbookVictory(this RunType runType)
	{
		return runType == RunType.Class;
	}

	/// <summary>
	/// True for Class, Share and Custom only.
	/// </summary>
	public static bool AllowTrueFinalBoss(this RunType runType)
	{
		if (runType != RunType.Class && runType != RunType.Share)
		{
			return runType == RunType.Custom;
		}
		return true;
	}

	public static bool AllowRestartBattle(this RunType runType)
	{
		return true;
	}

	/// <summary>
	/// True for Class and Custom only.
	/// </summary>
	public static bool AllowGenerateChallengeButton(this RunType runType)
	{
		if (runType != RunType.Class)
		{
			return runType == RunType.Custom;
		}
		return true;
	}
}
