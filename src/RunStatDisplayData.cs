/*
 * Produces the display order for run statistics from an editor-ordered list of stat types, plus
 * separate lists for per-status-effect and per-trigger stats. The main list filters each type with
 * the RunStatUtil classifiers and the DLC check. It fills gaps with fresh, unstored stats, so
 * every type that passes appears. The subtype lists are empty on run-type screens and otherwise
 * hold only stats already recorded.
 */
using System;
using System.Collections.Generic;
using Malee;
using LansaLix;
using UnityEngine;

[CreateAssetMenu(fileName = "RunStatDisplayData", menuName = "Hades/RunStatDisplayData", order = 2408)]
public class RunStatDisplayData : ScriptableObject
{
    [Serializable]
    public sealed class ReorderableEntryList : ReorderableArray<RunStat.StatType>{}

    [SerializeField]
    private StatusEffectsData statusEffectsData;
    
    /// <summary>
    /// Editor-arranged display order; GenerateList can rebuild it from the enum.
    /// </summary>
    [SerializeField]
    [Reorderable("_editorLabel")] 
    private ReorderableEntryList statOrder;

    public List<RunStat> GetOrderedRunStats(RunStats currentRunStats, bool includeCrewStats, bool isRunTypesStats, bool isEndless)
    {
        List<RunStat> orderedRunStats = new List<RunStat>();

        foreach (var statType in statOrder)
        {
            if (!includeCrewStats && statType.LegacyEraOnly())
            {
                continue;
            }

            if (isRunTypesStats && !statType.IsRunTypesStat())
            {
                continue;
            }
            
            if (isEndless && statType.IsIgnoredInEndless())
            {
                continue;
            }

            if (statType.IsDlcRailforgedRequired() && !AppManager.PlatformServices.IsDlcInstalled(DLC.Railforged))
            {
                continue;
            }
            
            // GetOrCreateRunStat does not add to currentRunStats, so an unrecorded type shows a
            // new stat at its starting value with HasValue false.
            orderedRunStats.Add(currentRunStats.GetOrCreateRunStat(statType));
        }
        
        return orderedRunStats;
    }
    
    public List<RunStat> GetOrderedStatusEffectRunStats(RunStats currentRunStats, bool isRunTypesStats)
    {
        List<RunStat> orderedStatusEffectRunStats = new List<RunStat>();
        
        if (!isRunTypesStats)
        {
            // Order follows statusEffectsData, with each status id as the subtype; GetRunStat
            // returns null for statuses never recorded.
            foreach (var statusEffectData in statusEffectsData.GetStatusEffectData())
            {
                orderedStatusEffectRunStats.AddIfNotNull(currentRunStats.GetRunStat(RunStat.StatType.StatusEffectApplied, statusEffectData.GetStatusId()));
            }
        }
        
        return orderedStatusEffectRunStats;
    }
    
    public List<RunStat> GetOrderedTriggerRunStats(RunStats currentRunStats, bool isRunTypesStats)
    {
        List<RunStat> orderedTriggerRunStats = new List<RunStat>();
        
        if (!isRunTypesStats)
        {
            // Order follows the enum's declared values, with each trigger's name as the subtype.
            foreach (CharacterTriggerData.Trigger trigger in Enum.GetValues(typeof(CharacterTriggerData.Trigger)))
            {
                orderedTriggerRunStats.AddIfNotNull(currentRunStats.GetRunStat(RunStat.StatType.TriggerFired, trigger.ToString()));
            }
        }
        
        return orderedTriggerRunStats;
    }

    [ContextMenu("Regenerate statOrder list")]
    private void GenerateList()
    {
        // Discards any manual ordering; the two subtype-based types are left out because their own
        // methods list them.
        statOrder.Clear();
        
        foreach (RunStat.StatType statType in Enum.GetValues(typeof(RunStat.StatType)))
        {
            switch (statType)
            {
                // handled
                case RunStat.StatType.StatusEffectApplied:
                case RunStat.StatType.TriggerFired:
                    break;
                default:
                    statOrder.Add(statType); // some will need to be manually moved or removed if not for this excel sheet
                    break;
            }
        }
    }    
}
