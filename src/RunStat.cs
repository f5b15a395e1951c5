/*
 * Tracks one best-ever statistic, identified by a type and an optional subtype string, and formats
 * it for display. The constructor picks a direction: high-better stats start at 0 and only rise,
 * while low-better stats start at Int32.MaxValue and only fall. SetStat, IsValueChanging and
 * HasValue all follow that direction, and the starting values double as the marker for no value
 * yet. Localization reads the type name and inserts a status effect or trigger name for the two
 * subtype-based kinds.
 */
using System;
using UnityEngine;

[Serializable]
public class RunStat
{
    /// <summary>
    /// Stored as integers when serialized; 1 and 15 are skipped through the explicit numbers, and
    /// inserting a member would shift every later value, so new members belong at the end.
    /// </summary>
    public enum StatType
    {
        CardsDrawn,
        HealingDone = 2,
        EnemiesKilledFirstFloor,
        EnemiesKilledTopFloor,
        EnemiesKilledByPyre,
        PyreHealingDone,
        FoodUnitsEaten,
        EmberSpentOnXCard,
        UnitsBumped,
        GoldEarned,
        DamageTaken,
        SmallestDeck,
        LargestDeck,
        FastestRunTimeWin,
        ImpsPlayed = 16,
        DamageDone,
        MaxUnitDamageDone,
        MaxSpellDamageDone,
        StatusEffectApplied,
        StatusEffectsAppliedTotal,
        TriggerFired,
        SpellsPlayed,
        FunGuy,
        DragonHoard,
        UnitsSummoned,
        BloodthirstyBladeAttackGain,
        LunaCyclestaffAttackGain,
        BoneDogPyreHealthGain,
        BountyStalkerAttackGain,
        OvergorgerAttackGain,
        PincushionAttackGain,
        PincushionHealthGain,
        ReformingOozeAttackGain,
        SteelsingerAttackGain,
        FanningTheFlameDamageGain,
        SubsumingBladeDamageGain,
        FelValorGain,
        TalosAttackGain,
        TalosHealthGain,
        BaronGraelEquipmentAttackGain,
        ArduhnConduitGain,
        LittleFadeAttackGain,
        LittleFadeSpikesGain,
        FenixAttackGain,
        BoleteAttackGain,
        BoleteHealthGain,
        AdvancedGrowthAttackGain,
        BloodApexAttackGain,
        MartyrsSignetHealthGain,
        TotalRuns,
        Covenant1to9Runs,
        Covenant10Runs,
        DailyChallengeRuns,
        TotalWins,
        TotalTitanWins,
        Covenant1to9Wins,
        Covenant10Wins,
        Covenant1to9TitanWins,
        Covenant10TitanWins,
        Covenant10RandomWins,
        Covenant10RandomTitanCleanWins,
        DailyChallengePlayedStreak,
        Covenant10RandomTrueFinalBossWinStreak,
        Covenant10RandomTrueFinalBossCleanWinStreak,
        ChargedEchoesGained,
        WurmkinEggsHatched,
        ForgePointsGained,
        MaxForgePointsSpent
    }
    
    [SerializeField]
    private bool highValuesAreBetter;
    
    [SerializeField]
    private StatType statType;
    
    [SerializeField]
    private string subType;

    /// <summary>
    /// The best value seen so far, or the starting sentinel if nothing was set.
    /// </summary>
    [SerializeField]
    protected int value;

    public bool HighValuesAreBetter()
    {
        return highValuesAreBetter;
    }
    
    public int GetValue()
    {
        return value;
    }
    
    public StatType GetStatType()
    {
        return statType;
    }

    public void SetStatType(StatType statType)
    {
        this.statType = statType;
    }
    
    public string GetSubType()
    {
        return subType;
    }

    public void SetSubType(string subType)
    {
        this.subType = subType;
    }

    public RunStat(bool highValuesAreBetter)
    {
        this.highValuesAreBetter = highValuesAreBetter;
        
        value = highValuesAreBetter ? 0 : Int32.MaxValue;
    }

    /// <summary>
    /// Keeps whichever value is better: for a high-better stat at 5, SetStat(3) leaves 5 and
    /// returns false, while SetStat(8) stores 8 and returns true.
    /// </summary>
    public bool SetStat(int newValue) // return true if changed
    {
        int originalValue = value;
        
        value = highValuesAreBetter ? Mathf.Max(value, newValue) : Mathf.Min(value, newValue);
        
        return value != originalValue;
    }
    
    /// <summary>
    /// Strict comparison, so an equal value does not count as a change.
    /// </summary>
    public bool IsValueChanging(int newValue)
    {
        return highValuesAreBetter ? newValue > value : newValue < value;
    }
    
    /// <summary>
    /// A high-better stat that truly reached 0 also reads as having no value.
    /// </summary>
    public bool HasValue()
    {
        return highValuesAreBetter ? value != 0 : value != Int32.MaxValue;
    }

    public string GetLocalizedStatType()
    {
        // The localized text serves as a format string, with the subtype name as its first
        // argument in the two cases below.
        string localizedStatType = $"StatType_{statType.ToString()}".Localize();
        
        if (statType == StatType.StatusEffectApplied)
        {
            return string.Format(localizedStatType, StatusEffectManager.GetLocalizedName(subType, 1, false, true));
        }

        // The subtype must parse as a CharacterTriggerData.Trigger name; if it does not, the
        // unformatted text is returned.
        if (statType == StatType.TriggerFired && Enum.TryParse<CharacterTriggerData.Trigger>(subType, out var trigger))
        {
            return string.Format(localizedStatType, CharacterTriggerData.GetKeywordText(trigger));
        }

        return localizedStatType;
    }

    public string GetLocalizedValue()
    {
        return HasValue() ? LocalizeValue(value) : null;
    }
    
    public string LocalizeValue(int value)
    {
        // This stat is stored in seconds, so 3725 becomes 1 hour, 2 minutes and 5 seconds before
        // formatting.
        if (statType == StatType.FastestRunTimeWin)
        {
            TimeSpan timeSpan = new TimeSpan(0, 0, value);
            return LocalizationUtil.FormatTimeSpan(timeSpan, true);
        }

        return LocalizationUtil.FormatNumber(value);
    }
}
