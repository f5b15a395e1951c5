/*
 * Holds a collection of RunStat records keyed by type and optional subtype, with lookup, update,
 * comparison and cleanup. Writes go through SetRunStatValue, which creates a record through the
 * nested factory when none exists, so each record keeps the direction chosen at creation.
 * Comparison methods pair this set's records with those of a second RunStats by type and subtype.
 * Dedupe collapses records sharing a key to the single best one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using static LansaLix.AppManager;
using UnityEngine;

[Serializable]
public class RunStats
{
    [SerializeField]
    private List<RunStat> stats = new List<RunStat>();

    /// <summary>
    /// First match wins; a null subType matches a record of that type with any subtype.
    /// </summary>
    public RunStat GetRunStat(RunStat.StatType statType, string subType = null)
    {
        return stats.Where(s => s.GetStatType() == statType && (subType == null || s.GetSubType() == subType)).FirstOrDefault();
    }

    /// <summary>
    /// The created stat is not stored, so reads through this method leave the list unchanged.
    /// </summary>
    public RunStat GetOrCreateRunStat(RunStat.StatType statType, string subType = null)
    {
        return GetRunStat(statType, subType) ?? RunStatFactory.Generate(statType, subType);
    }

    /// <summary>
    /// Missing stats read as 0, even for low-better types whose starting value is Int32.MaxValue.
    /// </summary>
    public int GetRunStatValue(RunStat.StatType statType, string subType = null)
    {
        var runStat = GetRunStat(statType, subType);

        return runStat?.GetValue() ?? 0;
    }

    public bool SetRunStatValue(RunStat.StatType statType, int value, string subType = null)
    {
        RunStat runStat = GetRunStat(statType, subType);
        
        if (runStat == null)
        {
            runStat = RunStatFactory.Generate(statType, subType);
            stats.Add(runStat);
        }

        // Returns whether the stored value moved, as reported by RunStat.SetStat.
        return runStat?.SetStat(value) ?? false;
    }

    public void IncrementRunStatValue(RunStat.StatType statType, int value, string subType = null)
    {
        // Example: GoldEarned at 10 incremented by 5 stores 15. Because SetStat keeps the better
        // value, a negative increment cannot lower a high-better stat.
        int currentValue = GetRunStatValue(statType, subType);
        SetRunStatValue(statType, currentValue + value, subType);
    }

    /// <summary>
    /// Empty when existingRunStats is null; otherwise a stat is returned if its key is absent there
    /// or its value would beat the existing one.
    /// </summary>
    public List<RunStat> GetStatsThatAreNewOrChanging(RunStats existingRunStats)
    {
        List<RunStat> runStats = new List<RunStat>();
        
        if (existingRunStats != null)
        {
            foreach (var stat in stats)
            {
                var existingStat = existingRunStats.GetRunStat(stat.GetStatType(), stat.GetSubType());

                if (existingStat != null)
                {
                    if (existingStat.IsValueChanging(stat.GetValue()))
                    {
                        runStats.Add(stat);
                    }
                }
                else
                {
                    runStats.Add(stat);
                }
            }
        }
        
        return runStats;
    }
    
    public List<IStatComparisonResult> GetStatsForComparison(RunStats existingRunStats, bool isEndless)
    {
        List<IStatComparisonResult> runStats = new List<IStatComparisonResult>();
        
        if (existingRunStats != null)
        {
            foreach (var stat in stats)
            {
                if (stat.GetStatType().IsRunTypesStat())
                {
                    continue;
                }

                if (isEndless && stat.GetStatType().IsIgnoredInEndless())
                {
                    continue;
                }

                if (stat.GetStatType().IsDlcRailforgedRequired() && !PlatformServices.IsDlcInstalled(DLC.Railforged))
                {
                    continue;
                }
                
                var existingStat = existingRunStats.GetRunStat(stat.GetStatType(), stat.GetSubType());
                // A stat missing from existingRunStats is compared against 0.
                runStats.Add(new RunStatComparisonResult(stat, existingStat?.GetValue() ?? 0));
            }
        }
        
        return runStats;
    }

    public bool Dedupe()
    {
        // Keeps the first record of each type-and-subtype key; Tuple equality compares both parts
        // by value.
        var groupedStats = stats.GroupBy(s => new Tuple<RunStat.StatType, string>(s.GetStatType(), s.GetSubType())).Select(group => group.First());
        bool changed = false;
        
        // Equal counts mean every key is unique, so nothing is removed.
        if (groupedStats.Count() != stats.Count())
        {
            foreach (RunStat runStat in groupedStats)
            {
                // check if the original list had more than one of these
                var records = stats.Where(s => s.GetStatType() == runStat.GetStatType() && s.GetSubType() == runStat.GetSubType());

                if (records.Count() != 1)
                {
                    if (runStat.HighValuesAreBetter())
                    {
                        // Records are sorted best first and all but the first are removed; for a
                        // low-better stat holding 40 and 30, the 40 record goes.
                        RemoveStats(records.OrderByDescending(s => s.GetValue()).Skip(1)); // higher is better, so keep the first one
                    }
                    else
                    {
                        RemoveStats(records.OrderBy(s => s.GetValue()).Skip(1)); // lower is better, so keep the first on
                    }
                    changed = true;
                }
            }
        }

        return changed;
    }

    private void RemoveStats(IEnumerable<RunStat> statsToRemove)
    {
        foreach (var statToRemove in statsToRemove)
        {
            stats.Remove(statToRemove);
        }
    }

    /// <summary>
    /// Only FastestRunTimeWin and SmallestDeck are created low-better; every other type,
    /// LargestDeck included, is high-better.
    /// </summary>
    private static class RunStatFactory
    {
        public static RunStat Generate(RunStat.StatType statType, string subType = null)
        {
            RunStat runStat;
        
            switch (statType)
            {
                case RunStat.StatType.FastestRunTimeWin:
                case RunStat.StatType.SmallestDeck:
                    runStat = new RunStat(false);
                    break;
                default:
                    runStat = new RunStat(true);
                    break;
            }
        
            runStat.SetStatType(statType);
            runStat.SetSubType(subType);

            return runStat;
        }
    }
}
