/*
 * PlayerStatsArray holds a serialized array of JSON strings, and DeserializeDetails must run
 * before GetPlayerStats returns anything but null. Each string becomes a PlayerStats. PlayerStats
 * keeps per-class totals and two win-streak lists, and derives overall figures from them. It turns
 * a PlayerStatFocus into a single number and builds comparison results between its own stats and
 * the run that just ended. ClassStats folds a finished run into its totals, while WinStreak and
 * DailyChallengeRunStreak carry streak data and build localization keys.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public sealed class PlayerStatsArray
{
    /// <summary>
    /// Only this array is serialized, and each element holds one PlayerStats encoded as JSON.
    /// </summary>
    [SerializeField]
    string[] playerStatsJson;
    /// <summary>
    /// Not serialized, so it stays null until DeserializeDetails fills it.
    /// </summary>
    PlayerStats[] playerStats;

    public PlayerStats[] GetPlayerStats()
    {
        return playerStats;
    }

    public void DeserializeDetails()
    {
        // Reset first so that repeated calls do not keep entries from an earlier call.
        playerStats = new PlayerStats[0];
        foreach (var json in playerStatsJson)
        {
            var deserializedJson = JsonUtility.FromJson<PlayerStats>(json);
            // Strings that JsonUtility turns into null are dropped, so the result can be shorter
            // than the JSON array.
            if (deserializedJson != null)
            {
                playerStats = playerStats.Append(deserializedJson).ToArray();
            }
        }
    }
}

[System.Serializable]
public sealed class PlayerStats
{
    public int Rank { get; set; }
    /// <summary>
    /// Only the id is serialized, so the friendly name has to be supplied again through
    /// SetFriendlyName after loading.
    /// </summary>
    [SerializeField]
    string playerId;
    string playerFriendlyName;
    public string PlayerId => playerId;

    /// <summary>
    /// Falls back to the id when no name has been set or the name is empty.
    /// </summary>
    public string PlayerFriendlyName => !string.IsNullOrEmpty(playerFriendlyName) ? playerFriendlyName : playerId;

    /// <summary>
    /// Highest value across classes, 0 when there are none; classes at levels 3 and 7 give 7.
    /// </summary>
    public int MaxAscensionLevelOverall
    {
        get
        {
            if (classStats.Count > 0)
            {
                return classStats.Max(c => c.maxAscensionLevel);
            }
            return 0;
        }
    }

    /// <summary>
    /// A sum, unlike the other overall figures; classes with 2 and 5 wins give 7.
    /// </summary>
    public int WinCountOverall
    {
        get
        {
            if (classStats.Count > 0)
            {
                return classStats.Sum(c => c.winCount);
            }
            return 0;
        }
    }

    public int MaxScoreOverall
    {
        get
        {
            if (classStats.Count > 0)
            {
                return classStats.Max(c => c.maxScore);
            }
            return 0;
        }
    }

    public int MaxEndlessBattlesWonOverall
    {
        get
        {
            if (classStats.Count > 0)
            {
                return classStats.Max(c => c.endlessBattlesWon);
            }
            return 0;
        }
    }

    public List<ClassStats> ClassStats => classStats;

    public List<WinStreak> WinStreaksStats => winStreaksStats;

    /// <summary>
    /// JsonUtility fills these lists through SerializeField, and the constructor replaces them with
    /// the lists it is given.
    /// </summary>
    [SerializeField]
    List<ClassStats> classStats = new();

    [SerializeField]
    List<WinStreak> winStreaksStats = new();

    /// <summary>
    /// Has no public accessor; GetPlayerStatFocusValue reads it when a focus asks for
    /// true-final-boss streaks.
    /// </summary>
    [SerializeField]
    List<WinStreak> trueFinalBossWinStreakStats = new();

    /// <summary>
    /// Not serialized, so it has to be set again after deserialization.
    /// </summary>
    public Texture2D AvatarTexture { get; set; }

    public PlayerStats(string platformUserId, List<ClassStats> classStats, List<WinStreak> winStreaksStats, List<WinStreak> trueFinalBossWinStreakStats)
    {
        playerId = platformUserId;
        this.classStats = classStats;
        this.winStreaksStats = winStreaksStats;
        this.trueFinalBossWinStreakStats = trueFinalBossWinStreakStats;
    }

    public void SetFriendlyName(string friendlyName)
    {
        playerFriendlyName = friendlyName;
    }

    /// <summary>
    /// An empty or null ClassId selects the overall figures, and any other ClassId selects that
    /// class's entry. An unknown class, or a stat type not handled, yields 0.
    /// </summary>
    public int GetPlayerStatFocusValue(PlayerStatFocus playerStatFocus)
    {
        int value = 0;
        if (string.IsNullOrEmpty(playerStatFocus.ClassId))
        {
            switch (playerStatFocus.StatType)
            {
                case PlayerStatFocus.PlayerStatType.AscensionLevel:
                    value = MaxAscensionLevelOverall;
                    break;
                case PlayerStatFocus.PlayerStatType.WinCount:
                    value = WinCountOverall;
                    break;
                case PlayerStatFocus.PlayerStatType.WinStreak:
                    // The focus flag picks between the true-final-boss streaks and the regular
                    // streaks.
                    var stats = playerStatFocus.WinStreakTrueFinalBoss ? trueFinalBossWinStreakStats : winStreaksStats;
                    if (stats == null) return 0;
                    // Looks up the streak whose bucket start matches; with buckets 0 and 10 and a
                    // focus of 10, the length of the bucket-10 entry is returned. No match gives
                    // 0, and two entries with the same bucket make SingleOrDefault throw.
                    value = stats.SingleOrDefault(s => s.bucketStartLevel == playerStatFocus.WinStreakBucketStartLevel)?.length ?? 0;
                    break;
                case PlayerStatFocus.PlayerStatType.Score:
                    value = MaxScoreOverall;
                    break;
                case PlayerStatFocus.PlayerStatType.EndlessBattlesWon:
                    value = MaxEndlessBattlesWonOverall;
                    break;
            }
        }
        else
        {
            // SingleOrDefault throws if two entries share the class id; no match leaves value at
            // 0.
            ClassStats current = ClassStats.SingleOrDefault(c => c.classId == playerStatFocus.ClassId);
            if (current != null)
            {
                switch (playerStatFocus.StatType)
                {
                    case PlayerStatFocus.PlayerStatType.AscensionLevel:
                        value = current.maxAscensionLevel;
                        break;
                    case PlayerStatFocus.PlayerStatType.WinCount:
                        value = current.winCount;
                        break;
                    case PlayerStatFocus.PlayerStatType.WinStreak:
                        // Win streaks are kept only overall, so a class-specific win-streak focus
                        // gives 0.
                        break;
                    case PlayerStatFocus.PlayerStatType.Score:
                        value = current.maxScore;
                        break;
                    case PlayerStatFocus.PlayerStatType.EndlessBattlesWon:
                        value = current.endlessBattlesWon;
                        break;
                }
            }
        }

        return value;
    }

    public int? GetPlayerStatFocusAdditionalValue(PlayerStatFocus playerStatFocus)
    {
        return null;
    }

    /// <summary>
    /// Every focus uses the run's main class id. An endless run yields only an endless-battles
    /// comparison, and any other run yields a score comparison plus, on victory, ascension and
    /// win-count comparisons.
    /// </summary>
    public List<IStatComparisonResult> GetPlayerStatComparisons(PlayerStats currentPlayerStats, RunAggregateData currentRunData)
    {
        List<IStatComparisonResult> comparisons = new List<IStatComparisonResult>();
        if (currentRunData.IsEndless())
        {
            var endlessScoreFocus = new PlayerStatFocus { StatType = PlayerStatFocus.PlayerStatType.EndlessBattlesWon, ClassId = currentRunData.GetMainClassID() };
            var currentEndlessBattlesWon = currentRunData.GetEndlessBattlesWon();
            var comparisonEndlessBattlesWon = new PlayerStatComparisonResult(currentEndlessBattlesWon, this, endlessScoreFocus);
            // The comparison is kept only when its compare value is positive.
            if (comparisonEndlessBattlesWon.GetCompareValue() > 0)
            {
                comparisons.Add(comparisonEndlessBattlesWon);
            }
        }
        else
        {
            var scoreFocus = new PlayerStatFocus { StatType = PlayerStatFocus.PlayerStatType.Score, ClassId = currentRunData.GetMainClassID() };
            var currentGameScore = currentRunData.GetScore();
            var comparisonScore = new PlayerStatComparisonResult(currentGameScore, this, scoreFocus);
            if (comparisonScore.GetCompareValue() > 0)
            {
                comparisons.Add(comparisonScore);
            }
            if (currentRunData.GetVictory())
            {
                var ascensionLevelFocus = new PlayerStatFocus() { StatType = PlayerStatFocus.PlayerStatType.AscensionLevel, ClassId = currentRunData.GetMainClassID() };
                // Reads the best ascension level from currentPlayerStats, not from this instance.
                int currentPlayerAscensionLevel = currentPlayerStats.GetPlayerStatFocusValue(ascensionLevelFocus);
                // A run at level 5 against a stored best of 4 qualifies, while a run at 3 against
                // 4 does not.
                if (currentRunData.GetAscensionLevel() >= currentPlayerAscensionLevel)
                {
                    comparisons.Add(new PlayerStatComparisonResult(currentPlayerAscensionLevel, this, ascensionLevelFocus));
                }

                var winCountFocus = new PlayerStatFocus() { StatType = PlayerStatFocus.PlayerStatType.WinCount, ClassId = currentRunData.GetMainClassID() };
                // Added on every victory with no threshold, again using currentPlayerStats' value.
                comparisons.Add(new PlayerStatComparisonResult(currentPlayerStats.GetPlayerStatFocusValue(winCountFocus), this, winCountFocus));
            }
        }
        return comparisons;
    }
}

[System.Serializable]
public sealed class ClassStats
{
    [SerializeField]
    public string classId;
    [SerializeField]
    public int maxAscensionLevel;
    [SerializeField]
    public int winCount;
    [SerializeField]
    public int maxScore;
    [SerializeField]
    public int endlessBattlesWon;
    /// <summary>
    /// Merges one finished run into the totals: the maxima rise only if the run beats them, and the
    /// win count rises by one on victory. endlessBattlesWon is not touched here.
    /// </summary>
    public void UpdateFromCurrentRun(RunAggregateData currentRun)
    {
        maxAscensionLevel = Mathf.Max(currentRun.GetAscensionLevel(), maxAscensionLevel);
        winCount = currentRun.GetVictory() ? winCount + 1 : winCount;
        maxScore = Mathf.Max(currentRun.GetScore(), maxScore);
    }
}

[System.Serializable]
public sealed class WinStreak
{
    [SerializeField]
    // Length
    public int length;
    [SerializeField]
    public int bucketStartLevel;
    /// <summary>
    /// A plain property, so JsonUtility neither writes nor reads it.
    /// </summary>
    public bool trueFinalBossStreak { get; set; }
    /// <summary>
    /// Bucket 10 with trueFinalBossStreak set gives "WinStreak_TFB_BucketName10", and without it
    /// "WinStreak_BucketName10".
    /// </summary>
    public static string GetBucketNameKey(int bucketStartLevel, bool trueFinalBossStreak)
    {
        return string.Format(trueFinalBossStreak ? "WinStreak_TFB_BucketName{0}" : "WinStreak_BucketName{0}", bucketStartLevel);
    }
    public static string GetBucketDescriptionKey(int bucketStartLevel, bool trueFinalBossStreak)
    {
        return string.Format(trueFinalBossStreak ? "WinStreak_TFB_BucketDescription{0}" : "WinStreak_BucketDescription{0}", bucketStartLevel);
    }

    public static string GetDailyChallengeStreakTitleKey()
    {
        return "RunStreak_DailyChallengeTitle";
    }
    public static string GetDailyChallengeStreakDescriptionKey()
    {
        return "RunStreak_DailyChallengeDescription";
    }
}

/// <summary>
/// Plain serialized data for the daily challenge streak; this class has no logic of its own.
/// </summary>
[System.Serializable]
public sealed class DailyChallengeRunStreak
{
    [SerializeField]
    public int currentLength;
    [SerializeField]
    public int bestLength;
    [SerializeField]
    public int bucketStartLevel;
    [SerializeField]
    public string lastChallengeId;
    [SerializeField]
    public bool shouldShow;
}
