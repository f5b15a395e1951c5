/// <summary>
/// Names which player statistic to compare against others: a stat type, an optional class id, and,
/// for win streaks, a bucket start level and whether true-final-boss streaks are meant.
/// GetLocalizedStatType maps the stat type to a localization key and returns the localized label.
/// PlayerStats reads the other fields when it resolves a focus to a number.
/// </summary>
public sealed class PlayerStatFocus
{
    public PlayerStatType StatType { get; set; }
    public string ClassId { get; set; }
    public int WinStreakBucketStartLevel { get; set; }
    public bool WinStreakTrueFinalBoss { get; set; }

    public string GetLocalizedStatType ()
    {
        string key = string.Empty;
        switch (StatType)
        {
            case PlayerStatFocus.PlayerStatType.AscensionLevel:
                key = "ScreenGameOver_StatAscension_FriendComparison";
                break;
            case PlayerStatFocus.PlayerStatType.WinCount:
                key = "ScreenGameOver_StatWinCount_FriendComparison";
                break;
            case PlayerStatFocus.PlayerStatType.WinStreak:
                key = "ScreenGameOver_StatWinStreak_FriendComparison";
                break;
            case PlayerStatFocus.PlayerStatType.EndlessBattlesWon:
                key = "ScreenGameOver_StatEndlessBattlesWon_FriendComparison";
                break;
            // Score and any stat type not listed above fall through here, so they share the score
            // label.
            default:
                key = "ScreenGameOver_StatScore_FriendComparison";
                break;
        }

        return key.Localize();
    }

    public enum PlayerStatType
    {
        AscensionLevel,
        WinStreak,
        WinCount,
        Score,
        EndlessBattlesWon
    }
}
