/*
 * Holds serializable run-wide bookkeeping for relics: extra capacity per floor, one-shot flags and
 * plain counters. Capacity is granted through a gate.
 * AcquirePermissionToAddAdditionalCapacityAtBeginningOfBattle latches a flag so that only the
 * first caller in a battle gets true. AddAdditionalCapacityAfterBattle clears that flag and adds
 * capacity to one floor slot. The other members are plain getters and setters.
 */
using System;
using UnityEngine;
using LansaLix.Logging;

[Serializable]
public sealed class RelicPersistentState
{
    /// <summary>
    /// There are three slots, indexed by room index. Reads outside that range return 0, and writes
    /// outside it are logged and dropped.
    /// </summary>
    [SerializeField]
    private int[] additionalCapacityForFloor = new int[3];
    [SerializeField]
    private bool hasAppliedCapacityToThisBattle;
    [SerializeField]
    private bool hasPyreResurrectionTriggeredThisRun;
    [SerializeField]
    private bool hasHealthBuffPerCardInDeckBeenAppliedThisRun;
    [SerializeField]
    private int additionalPyreHealthCostForSkipping;
    [SerializeField]
    private string replacementMainClassId;
    [SerializeField]
    private int countRandomAlliedChampionUpgradesApplied;
    [SerializeField]
    private int countCardPurgesThisRun;
    [SerializeField]
    private int pyreDamageIncrease;
    [SerializeField]
    private int limitedPostBattleRewardsGiven;
    [SerializeField]
    private int goldSpent;

    public int GetAdditionalCapacity(int roomIndex)
    {
        if (!this.additionalCapacityForFloor.HasIndex(roomIndex))
        {
            return 0;
        }
        return this.additionalCapacityForFloor[roomIndex];
    }

    /// <summary>
    /// This is a one-shot gate. The first call returns true and sets the flag, and later calls
    /// return false until AddAdditionalCapacityAfterBattle clears it. For example, three calls in
    /// one battle give true, false, false.
    /// </summary>
    public bool AcquirePermissionToAddAdditionalCapacityAtBeginningOfBattle()
    {
        if (this.hasAppliedCapacityToThisBattle)
        {
            return false;
        }
        this.hasAppliedCapacityToThisBattle = true;
        return true;
    }

    public void AddAdditionalCapacityAfterBattle(int roomIndex, int additionalCapacity)
    {
        // The flag is cleared before the index check, so an invalid roomIndex still reopens the
        // gate for the next battle.
        this.hasAppliedCapacityToThisBattle = false;
        if (!this.additionalCapacityForFloor.HasIndex(roomIndex))
        {
            Log.Error(LogGroups.Gameplay, "Invalid roomIndex " + roomIndex, LogOptions.None, "AddAdditionalCapacityAfterBattle", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicPersistentState.cs", 97);
            return;
        }
        // Capacity accumulates. Two battles that each add 1 to room 2 leave that slot at 2.
        this.additionalCapacityForFloor[roomIndex] += additionalCapacity;
    }

    public bool HasPyreResurrectionTriggeredThisRun()
    {
        return this.hasPyreResurrectionTriggeredThisRun;
    }

    /// <summary>
    /// These run-level flags can only be set to true here; nothing in this class sets them back to
    /// false.
    /// </summary>
    public void SetPyreResurrectionTriggeredThisRun()
    {
        this.hasPyreResurrectionTriggeredThisRun = true;
    }

    public bool HasHealthBuffPerCardInDeckBeenAppliedThisRun()
    {
        return this.hasHealthBuffPerCardInDeckBeenAppliedThisRun;
    }

    public void SetHealthBuffPerCardInDeckBeenAppliedThisRun()
    {
        this.hasHealthBuffPerCardInDeckBeenAppliedThisRun = true;
    }

    public int GetAdditionalPyreHealthCostForSkipping()
    {
        return this.additionalPyreHealthCostForSkipping;
    }

    /// <summary>
    /// The setters below overwrite their value, so callers that want an increment must read, add
    /// and write the result back.
    /// </summary>
    public void SetAdditionalPyreHealthCostForSkipping(int value)
    {
        this.additionalPyreHealthCostForSkipping = value;
    }

    public string GetReplacementMainClassId()
    {
        return this.replacementMainClassId;
    }

    public void SetReplacementMainClassId(string value)
    {
        this.replacementMainClassId = value;
    }

    public int GetCountRandomAlliedChampionUpgradesApplied()
    {
        return this.countRandomAlliedChampionUpgradesApplied;
    }

    public void SetCountRandomAlliedChampionUpgradesApplied(int value)
    {
        this.countRandomAlliedChampionUpgradesApplied = value;
    }

    public int GetCountCardPurgesThisRun()
    {
        return this.countCardPurgesThisRun;
    }

    public void SetCountCardPurgesThisRun(int value)
    {
        this.countCardPurgesThisRun = value;
    }

    public int GetPyreDamageIncrease()
    {
        return this.pyreDamageIncrease;
    }

    public void SetPyreDamageIncrease(int value)
    {
        this.pyreDamageIncrease = value;
    }

    public int GetLimitedPostBattleRewardsGiven()
    {
        return this.limitedPostBattleRewardsGiven;
    }

    public void SetLimitedPostBattleRewardsGiven(int value)
    {
        this.limitedPostBattleRewardsGiven = value;
    }

    public int GetGoldSpent()
    {
        return this.goldSpent;
    }

    public void SetGoldSpent(int value)
    {
        this.goldSpent = value;
    }
}
