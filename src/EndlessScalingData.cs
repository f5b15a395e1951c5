/*
 * Holds designer-set stat multipliers for endless play and resolves which multiplier set applies
 * to a given loop and stage. Each public getter calls GetScaling and reads one field of the set it
 * returns. Loop 0 uses a neutral set, stages inside the authored list index into it, and later
 * stages start from the list's last entry and multiply once by scalingMultForAdditionalStages per
 * extra stage. Results for those extra stages are written into one shared instance, so a returned
 * set is valid only until the next call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LansaLix.Logging;

[CreateAssetMenu(menuName = "Hades/EndlessScalingData", order = 2411)]
public sealed class EndlessScalingData : ScriptableObject
{
    /// <summary>
    /// One set of multipliers, also reused as the per-extra-stage growth factor in
    /// scalingMultForAdditionalStages.
    /// </summary>
    [Serializable]
    public class StageScalingData
    {
        public float attackScaling = 1.1f;
        public float healthScaling = 1.1f;
        public float statusScaling = 1f;
        public float cardEffectBuffDamageScaling = 1f;
        public float cardEffectHealScaling = 1f;
        public float cardEffectDamageScaling = 1f;
    }

    /// <summary>
    /// Authored sets in stage order across loops, indexed by (loopIndex - 1) * runLength +
    /// distance, so one loop spans runLength entries.
    /// </summary>
    [SerializeField]
    private List<StageScalingData> scalingForStages = new List<StageScalingData>();

    [SerializeField]
    private StageScalingData scalingMultForAdditionalStages = new StageScalingData();

    /// <summary>
    /// Returned for loop 0, and every field is 1, so nothing is scaled before endless loops begin;
    /// it is also the starting point when the authored list is empty.
    /// </summary>
    private readonly StageScalingData beforeEndlessScaling = new StageScalingData
    {
        attackScaling = 1f,
        healthScaling = 1f,
    };

    /// <summary>
    /// Reused output for stages beyond the authored list; each such call overwrites it.
    /// </summary>
    private readonly StageScalingData tempScaling = new StageScalingData();

    public int GetScalingForStagesCount()
    {
        return scalingForStages.Count;
    }

    public float GetAttackScaling(int loopIndex, int distance, int runLength) =>
        GetScaling(loopIndex, distance, runLength).attackScaling;
    
    public float GetHealthScaling(int loopIndex, int distance, int runLength) =>
        GetScaling(loopIndex, distance, runLength).healthScaling;
    
    public float GetStatusScaling(int loopIndex, int distance, int runLength) =>
        GetScaling(loopIndex, distance, runLength).statusScaling;
    
    public float GetCardEffectBuffDamageScaling(int loopIndex, int distance, int runLength) =>
        GetScaling(loopIndex, distance, runLength).cardEffectBuffDamageScaling;
    
    public float GetCardEffectHealScaling(int loopIndex, int distance, int runLength) =>
        GetScaling(loopIndex, distance, runLength).cardEffectHealScaling;
    
    public float GetCardEffectDamageScaling(int loopIndex, int distance, int runLength) =>
        GetScaling(loopIndex, distance, runLength).cardEffectDamageScaling;

    private StageScalingData GetScaling(int loopIndex, int distance, int runLength)
    {
        if (loopIndex < 0)
        {
            Log.Error(LogGroups.Gameplay, "EndlessScalingData.GetScaling: loopIndex invalid [DDI] " + loopIndex);
        }
        if (distance < 0 || distance >= runLength)
        {
            Log.Error(LogGroups.Gameplay, $"EndlessScalingData.GetScaling: distance invalid [DDI] distance {distance}, runLength {runLength}");
        }
        if (runLength < 6 || runLength > 10)
        {
            Log.Error(LogGroups.Gameplay, $"EndlessScalingData.GetScaling: runLength probably invalid value [DDI] {runLength}");
        }
        // Bad input is logged above but then clamped, so the lookup continues with the nearest
        // valid values.
        loopIndex = Math.Max(0, loopIndex);
        distance = Math.Clamp(distance, 0, runLength - 1);
        runLength = Math.Max(1, runLength);
        
        if (loopIndex == 0)
        {
            return beforeEndlessScaling;
        }

        // Example: loopIndex 2, distance 3 and runLength 8 give 1 * 8 + 3 = 11.
        int stageIndex = (loopIndex - 1) * runLength + distance;

        if (stageIndex < scalingForStages.Count)
        {
            return scalingForStages[stageIndex];
        }
        
        StageScalingData lastScaling = scalingForStages.Count > 0 ? scalingForStages[^1] : beforeEndlessScaling;
        // Counts steps past the last authored index: with 10 entries and stageIndex 11 this is 11
        // - 9 = 2, so a 1.1 attack growth turns the last entry's attack into last * 1.21. With an
        // empty list it is stageIndex + 1.
        int numOfAdditionalStages = stageIndex - (scalingForStages.Count - 1);
        
        tempScaling.attackScaling = lastScaling.attackScaling;
        tempScaling.healthScaling = lastScaling.healthScaling;
        tempScaling.statusScaling = lastScaling.statusScaling;
        tempScaling.cardEffectBuffDamageScaling = lastScaling.cardEffectBuffDamageScaling;
        tempScaling.cardEffectHealScaling = lastScaling.cardEffectHealScaling;
        tempScaling.cardEffectDamageScaling = lastScaling.cardEffectDamageScaling;

        for (int i = 0; i < numOfAdditionalStages; i++)
        {
            tempScaling.attackScaling *= scalingMultForAdditionalStages.attackScaling;
            tempScaling.healthScaling *= scalingMultForAdditionalStages.healthScaling;
            tempScaling.statusScaling *= scalingMultForAdditionalStages.statusScaling;
            tempScaling.cardEffectBuffDamageScaling *= scalingMultForAdditionalStages.cardEffectBuffDamageScaling;
            tempScaling.cardEffectHealScaling *= scalingMultForAdditionalStages.cardEffectHealScaling;
            tempScaling.cardEffectDamageScaling *= scalingMultForAdditionalStages.cardEffectDamageScaling;
        }
        
        return tempScaling;
    }
}
