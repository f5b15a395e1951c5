/*
 * Unity-serializable records for challenge runs, their leaderboards and per-battle results;
 * ToString prints them as JSON through JsonUtility. ChallengeDataArray and the wrapper classes
 * each hold a single field naming their contents. ChallengeData parses its start and end strings
 * on demand into cached DateTime fields and derives the current daily challenge id from UTC time.
 * Leaderboard entries can swap player names for stream-safe ones, and result records let a display
 * name be set per platform user id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public sealed class ChallengeDataArray
{
	[SerializeField]
	private ChallengeData[] shareCodeRuns;

	public ChallengeData[] GetChallengeDatas()
	{
		return this.shareCodeRuns;
	}

	/// <summary>
	/// Copies the list into a new array, so later changes to the source list are not reflected.
	/// </summary>
	public ChallengeDataArray(IReadOnlyList<ChallengeData> challengeDatas)
	{
		this.shareCodeRuns = challengeDatas.ToArray();
	}
}
[Serializable]
public sealed class ChallengeDataWrapper
{
	[SerializeField]
	private ChallengeData challengeData;

	public ChallengeData GetChallengeData()
	{
		return this.challengeData;
	}
}
[Serializable]
public sealed class ChallengeData
{
	public enum Category
	{
		Featured,
		Recent
	}

	/// <summary>
	/// The daily challenge id is the date written in this year, month, day format.
	/// </summary>
	public const string DailyChallengeIdFormat = "yyyyMMdd";

	/// <summary>
	/// The UTC hour at which a new daily challenge id begins; GenerateLatestDailyChallengeId uses
	/// the same value.
	/// </summary>
	private const int DailyChallengeUtcHourOffset = 17;

	[SerializeField]
	private long serverTimeInSeconds;

	[SerializeField]
	private string id;

	[SerializeField]
	private string startTime;

	[SerializeField]
	private string endTime;

	[SerializeField]
	private int targetPlayerRank;

	[SerializeField]
	private int leaderboardEntryCount;

	[SerializeField]
	private string category;

	[SerializeField]
	private int categoryIndex;

	[SerializeField]
	private InitiatorData initiatorData;

	[SerializeField]
	private StartingConditions startingConditions;

	/// <summary>
	/// A cache for the parsed start time; it is not serialized and stays at its default until
	/// GetStartTime first parses.
	/// </summary>
	private DateTime startDateTime;

	private DateTime endDateTime;

	public override string ToString()
	{
		return JsonUtility.ToJson(this);
	}

	public long GetServerTimeInSeconds()
	{
		return this.serverTimeInSeconds;
	}

	public string GetID()
	{
		return this.id;
	}

	public int GetTargetPlayerRank()
	{
		return this.targetPlayerRank;
	}

	public int GetLeaderboardEntryCount()
	{
		return this.leaderboardEntryCount;
	}

	public string GetCategory()
	{
		return this.category;
	}

	public int GetCategoryIndex()
	{
		return this.categoryIndex;
	}

	public InitiatorData GetInitiatorData()
	{
		return this.initiatorData;
	}

	/// <summary>
	/// Returns the stored conditions through a read-only interface, while GetStartingConditionsCopy
	/// gives a Copy the caller may change.
	/// </summary>
	public StartingConditions.IReadonly GetStartingConditions()
	{
		return this.startingConditions;
	}

	public StartingConditions GetStartingConditionsCopy()
	{
		return this.startingConditions.Copy();
	}

	/// <summary>
	/// Parses on first use and caches the result. A failed or missing parse leaves the default
	/// value, so parsing is retried on every call.
	/// </summary>
	public DateTime GetStartTime()
	{
		if (this.startDateTime == default(DateTime))
		{
			DateTime.TryParse(this.startTime, out this.startDateTime);
		}
		return this.startDateTime;
	}

	public DateTime GetEndTime()
	{
		if (this.endDateTime == default(DateTime))
		{
			DateTime.TryParse(this.endTime, out this.endDateTime);
		}
		return this.endDateTime;
	}

	/// <summary>
	/// Prefers the initiator's share code and falls back to the challenge id when that code is null
	/// or empty.
	/// </summary>
	public string GetSharecodeOrID()
	{
		if (string.IsNullOrEmpty(this.initiatorData.ShareCode))
		{
			return this.id;
		}
		return this.initiatorData.ShareCode;
	}

	public void SetPlatformUserDisplayName(string name)
	{
		this.initiatorData.SetPlatformUserDisplayName(name);
	}

	/// <summary>
	/// Before 17:00 UTC the previous day's challenge is still current: at 16:59 UTC the id is
	/// yesterday's date, and at 17:00 it is today's.
	/// </summary>
	public static string GenerateLatestDailyChallengeId()
	{
		DateTime dateTime = DateTime.UtcNow.Date;
		if (DateTime.UtcNow.Hour < 17)
		{
			dateTime = DateTime.UtcNow.Date.AddDays(-1.0);
		}
		return dateTime.ToString("yyyyMMdd");
	}

	public ChallengeData()
	{
	}

	public ChallengeData(StartingConditions startingConditions)
	{
		this.startingConditions = startingConditions;
	}
}
[Serializable]
public sealed class ChallengeLeaderboardDataWrapper
{
	[SerializeField]
	private ChallengeLeaderboardData challengeLeaderboardData;

	public ChallengeLeaderboardData GetChallengeLeaderboardData()
	{
		return this.challengeLeaderboardData;
	}
}
[Serializable]
public sealed class ChallengeLeaderboardData
{
	[Serializable]
	public sealed class LeaderEntry : IStreamSafeDataGetter
	{
		[SerializeField]
		private string playerId;

		[SerializeField]
		private string friendlyName;

		[SerializeField]
		private string runId;

		[SerializeField]
		private bool victory;

		[SerializeField]
		private int rank;

		[SerializeField]
		private int score;

		[SerializeField]
		private double runTime;

		[SerializeField]
		private int numBattleRestarts;

		[SerializeField]
		private int numUndos;

		/// <summary>
		/// Not serialized; it is set from outside through the SaveManager property.
		/// </summary>
		private SaveManager saveManager;

		public SaveManager SaveManager
		{
			get
			{
				return this.saveManager;
			}
			set
			{
				this.saveManager = value;
			}
		}

		public string GetPlayerId()
		{
			return this.playerId;
		}

		public string GetRunId()
		{
			return this.runId;
		}

		public bool GetVictory()
		{
			return this.victory;
		}

		public int GetRank()
		{
			return this.rank;
		}

		public int GetScore()
		{
			return this.score;
		}

		/// <summary>
		/// Stored as seconds, so 90.5 becomes a TimeSpan of one minute 30.5 seconds.
		/// </summary>
		public TimeSpan GetRunTime()
		{
			return TimeSpan.FromSeconds(this.runTime);
		}

		public int GetNumBattleRestarts()
		{
			return this.numBattleRestarts;
		}

		public int GetNumUndos()
		{
			return this.numUndos;
		}

		/// <summary>
		/// A run counts as clean only with zero battle restarts and zero undos.
		/// </summary>
		public bool IsClean()
		{
			if (this.numBattleRestarts == 0)
			{
				return this.numUndos == 0;
			}
			return false;
		}

		/// <summary>
		/// Streamer mode replaces the friendly name with one that StreamSafeIdUtility derives from
		/// the player id.
		/// </summary>
		public string GetPlayerName(bool isStreamerMode = false)
		{
			if (isStreamerMode)
			{
				return StreamSafeIdUtility.GetStreamSafeName(this.playerId);
			}
			return this.friendlyName;
		}

		public void SetPlayerName(string name)
		{
			this.friendlyName = name;
		}

		/// <summary>
		/// The color is derived from the player id, not from the name.
		/// </summary>
		public Color GetPlayerColor()
		{
			return StreamSafeIdUtility.GetColor(this.playerId);
		}
	}

	/// <summary>
	/// Where the target player sits on the leaderboard: page, rank and score.
	/// </summary>
	[Serializable]
	public sealed class TargetPlayerInfo
	{
		public int page;

		public int rank;

		public int score;
	}

	[SerializeField]
	private string challengeId;

	[SerializeField]
	private LeaderEntry[] leaderboard;

	[SerializeField]
	private int pageCount;

	[SerializeField]
	private int currentPage;

	[SerializeField]
	private TargetPlayerInfo targetPlayer;

	public override string ToString()
	{
		return JsonUtility.ToJson(this);
	}

	public string GetID()
	{
		return this.challengeId;
	}

	public LeaderEntry[] GetLeaderboardEntries()
	{
		return this.leaderboard;
	}

	public int GetTotalPageCount()
	{
		return this.pageCount;
	}

	public int GetCurrentPage()
	{
		return this.currentPage;
	}

	public TargetPlayerInfo GetTargetPlayerInfo()
	{
		return this.targetPlayer;
	}
}
[Serializable]
public class ChallengeResultsData
{
	/// <summary>
	/// Pairs a count with the index of the battle it belongs to.
	/// </summary>
	[Serializable]
	public sealed class BattleEndCount
	{
		[SerializeField]
		private int count;

		[SerializeField]
		private int battleIndex;

		public int GetCount()
		{
			return this.count;
		}

		public int GetBattleIndex()
		{
			return this.battleIndex;
		}
	}

	[Serializable]
	public class BattleEndPlayer
	{
		public string platformUserId = "";

		public string platformUserDisplayName = "";
	}

	[Serializable]
	public sealed class BattleEndNames
	{
		[SerializeField]
		private List<BattleEndPlayer> players;

		[SerializeField]
		private int battleIndex;

		public List<BattleEndPlayer> GetPlayers()
		{
			return this.players;
		}

		public int GetBattleIndex()
		{
			return this.battleIndex;
		}

		/// <summary>
		/// Updates the first player whose platform id matches; a null player list or no match
		/// changes nothing.
		/// </summary>
		public void SetPlatformUserDisplayName(string platformUserId, string name)
		{
			if (this.players != null)
			{
				BattleEndPlayer battleEndPlayer = this.players.Find((BattleEndPlayer x) => x.platformUserId == platformUserId);
				if (battleEndPlayer != null)
				{
					battleEndPlayer.platformUserDisplayName = name;
				}
			}
		}
	}

	[SerializeField]
	private string challengeId;

	[SerializeField]
	private string shareCode;

	[SerializeField]
	private BattleEndNames[] battleEndList;

	[SerializeField]
	private BattleEndCount[] battleEndCount;

	public string GetID()
	{
		return this.challengeId;
	}

	public string GetShareCode()
	{
		return this.shareCode;
	}

	public BattleEndNames[] GetBattleEndNames()
	{
		return this.battleEndList;
	}

	public BattleEndCount[] GetBattleEndCount()
	{
		return this.battleEndCount;
	}
}
/// <summary>
/// Holds one ChallengeResultsData under the field name challengeResults.
/// </summary>
public class ChallengeResultsWrapper
{
	public ChallengeResultsData challengeResults;
}
