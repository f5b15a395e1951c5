/*
 * Classifies stat types for filtering in display and comparison lists. Each method is a fixed
 * switch, so any type not listed returns false.
 */
using LansaLix;

public static class RunStatUtil
{
    /// <summary>
    /// These types are skipped from displayed lists unless crew stats are requested.
    /// </summary>
    public static bool LegacyEraOnly(this RunStat.StatType statType)
    {
        switch (statType)
        {
            case RunStat.StatType.ImpsPlayed:
            case RunStat.StatType.FoodUnitsEaten:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Counts of runs, wins and streaks: only these appear on run-type screens, and comparison
    /// lists leave them out.
    /// </summary>
    public static bool IsRunTypesStat(this RunStat.StatType statType)
    {
        switch (statType)
        {
            case RunStat.StatType.TotalRuns:
            case RunStat.StatType.Covenant1to9Runs:
            case RunStat.StatType.Covenant10Runs:
            case RunStat.StatType.DailyChallengeRuns:
            case RunStat.StatType.TotalWins:
            case RunStat.StatType.TotalTitanWins:
            case RunStat.StatType.Covenant1to9Wins:
            case RunStat.StatType.Covenant10Wins:
            case RunStat.StatType.Covenant1to9TitanWins:
            case RunStat.StatType.Covenant10TitanWins:
            case RunStat.StatType.Covenant10RandomWins:
            case RunStat.StatType.Covenant10RandomTitanCleanWins:
            case RunStat.StatType.DailyChallengePlayedStreak:
            case RunStat.StatType.Covenant10RandomTrueFinalBossCleanWinStreak:
            case RunStat.StatType.Covenant10RandomTrueFinalBossWinStreak:
                return true;
            default:
                return false;
        }
    }
    
    /// <summary>
    /// These types are dropped from endless displays and comparisons.
    /// </summary>
    public static bool IsIgnoredInEndless(this RunStat.StatType statType)
    {
        switch (statType)
        {
            case RunStat.StatType.SmallestDeck:
            case RunStat.StatType.LargestDeck:
            case RunStat.StatType.FastestRunTimeWin:
                return true;
            default:
                return false;
        }
    }
    
    /// <summary>
    /// These types are shown only when PlatformServices reports DLC.Railforged installed.
    /// </summary>
    public static bool IsDlcRailforgedRequired(this RunStat.StatType statType)
    {
        switch (statType)
        {
            case RunStat.StatType.ForgePointsGained:
            case RunStat.StatType.MaxForgePointsSpent:
                return true;
            default:
                return false;
        }
    }
}
