/*
 * Serializable summary of one run. ResetData builds it from a SaveData plus metagame and balance
 * data, overwriting every field, including inherited BaseSaveData ones. Fields are hidden and
 * read-only in the inspector and exposed through getters, and ToString produces the JSON.
 * MinimalData copies a flat, read-only subset.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[Serializable]
public sealed class RunAggregateData : BaseSaveData
{
#region Searchable Vars
    /// <summary>
    /// EditorManagedSaveData.DetectSaveDataType looks for this field's serialized key to recognise
    /// this type, so renaming the field breaks that detection.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private int numBattlesWon;
#endregion

#region Custom Serialization Vars

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<CardState> cards;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<RelicState> blessings;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<CovenantState> covenants;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<MutatorState> mutators;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<SoulState> souls;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private PyreArtifactState pyreArtifactState;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<int> hpOverTime;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private int gold;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<int> goldOverTime;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private bool victory;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private double runTime; // in seconds

    /// <summary>
    /// ResetData writes this in a fixed pattern with quoted separators, so the text does not follow
    /// the culture's own separators. GetSaveDate parses it back.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private string saveDate;
#endregion

#region Extraneous Data
    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private PlayerStats playerStats;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<CardState> mergedCards;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<CardState> graftedCards;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private List<CardState> boxedCards;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private bool endless;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private int endlessBattlesWon;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private ReplayData replayData;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private int numRestartsUsedThisRun;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private int numUndosUsedThisRun;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private bool isPublic;

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private bool isFull;        // Was this a full run

    [SerializeField]
    [HideInInspector]
    [ReadOnly]
    private bool isModded;       // Was this using mods

    #endregion

    public override string ToString() {
        return JsonUtility.ToJson(this);
    }

#region Getters
    
    public List<RelicState> GetBlessings() {
        return blessings;
    }

    public List<SoulState> GetSouls() {
        return souls;
    }

    public List<CardState> GetCards() {
        return cards;
    }

    public List<CardState> GetMergedCards() {
        return mergedCards;
    }

    public List<CardState> GetGraftedCards() {
        return graftedCards;
    }
    
    public List<CardState> GetBoxedCards() {
        return boxedCards;
    }

    public bool GetVictory() {
        return victory;
    }

    public int GetScore(){
        return score;
    }

    public int GetFinalGold() {
        return gold;
    }

    /// <summary>
    /// Stored as seconds, so a runTime of 90.5 becomes 1 minute 30.5 seconds.
    /// </summary>
    public TimeSpan GetRunTime() {
        return TimeSpan.FromSeconds(runTime);
    }

    public DateTime GetSaveDate() {
        // A missing or unparseable date falls back to the current value of
        // LocalizationUtil.GetUtcFromCultureCalendar(), so the result can differ between calls.
        if(!(DateTime.TryParse(saveDate, out DateTime result))) {
            return LocalizationUtil.GetUtcFromCultureCalendar();
        }

        return result;
    }
    public string GetSaveDateString() {
        return saveDate;
    }

    public int GetNumBattlesWon() {
        return numBattlesWon;
    }

    public PlayerStats GetPlayerStats() {
        return playerStats;
    }

    public bool IsEndless() {
        return endless;
    }

    public int GetEndlessBattlesWon() {
        return endlessBattlesWon;
    }

    public ReplayData GetReplayData() {
        return replayData;
    }

    public bool IsClean() {
        // True only with zero undos and zero restarts. Both counts come from the save's replay
        // data, even when ResetData does not keep the replay itself.
        return numUndosUsedThisRun == 0 && numRestartsUsedThisRun == 0;
    }

    public int GetNumRestartsUsedThisRun() {
        return numRestartsUsedThisRun;
    }

    public int GetNumUndosUsedThisRun() {
        return numUndosUsedThisRun;
    }

    public bool IsFull() {
        return isFull;
    }

    public bool IsPublic() {
        // Multiplayer run types count as public whatever the stored flag says, so SetPublic(false)
        // does not hide them.
        return RunTypeUtil.IsMultiplayer(GetRunTypeEnum()) || isPublic;
    }
#endregion

#region Setters

    public void SetPublic(bool isPublic) {
        this.isPublic = isPublic;
    }

    public void SetFull(bool isFull) {
        this.isFull = isFull;
    }

    /// <summary>
    /// After this, GetPlayerStats returns null until ResetData rebuilds the stats.
    /// </summary>
    public void ClearPlayerStats() {
        playerStats = null;
    }

#endregion

#region Initialization

    // Reset all fields to new data
    public void ResetData(SaveData saveData, MetagameSaveData metagameSaveData, BalanceData balanceData) 
    {
        // Inherited BaseSaveData fields come first, copied from the source save so the aggregate
        // keeps its id, user and build version.
        buildVersion = saveData.GetBuildVersion();
        platformUserId = saveData.GetPlatformUserId();
        platformUserDisplayName = saveData.GetPlatformUserDisplayName();
        id = saveData.GetID();
        saveVersion = saveData.GetVersion();
        // Score and victory are both evaluated against balanceData at this point, and the save's
        // endless flag is passed into scoring.
        score = saveData.GetScore(balanceData, saveData.IsEndless());
        runType = saveData.GetRunType();
        challengeId = saveData.GetChallengeId();
        startingConditions = saveData.GetStartingConditionsCopy();
        initiatorData = saveData.GetInitiatorData();
        completedBattles = saveData.GetBattleRecords();
        gold = saveData.GetGold();
        numBattlesWon = saveData.GetNumBattlesWon();
        cards = saveData.GetDeckState();
        mergedCards = saveData.GetMergedCardStates();
        graftedCards = saveData.GetGraftedCardStates();
        boxedCards = saveData.GetBoxedCardStates();
        blessings = saveData.GetBlessings();
        covenants = saveData.GetCovenants();
        mutators = saveData.GetMutators();
        souls = saveData.GetSouls();
        pyreArtifactState = saveData.GetPyreArtifactState();
        hpOverTime = saveData.GetTowerHPOverTime();
        goldOverTime = saveData.GetGoldOverTime();
        runTime = saveData.GetRunTime().TotalSeconds;
        // Stamped with the current time from LocalizationUtil rather than taken from the save.
        saveDate = LocalizationUtil.GetUtcFromCultureCalendar().ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffffff");
        victory = saveData.IsVictoriousAfterGameOver(balanceData);
        endless = saveData.IsEndless();
        endlessBattlesWon = saveData.GetRunState().GetEndlessBattlesWon();
        // Only Class and Share runs keep the save's replay, and other run types store an empty
        // ReplayData. The restart and undo counts below still come from the save's replay.
        replayData = saveData.GetRunTypeEnum() == RunType.Class || saveData.GetRunTypeEnum() == RunType.Share ? saveData.GetReplayData() : new ReplayData();
        numRestartsUsedThisRun = saveData.GetReplayData().GetNumRestartsUsedThisRun();
        numUndosUsedThisRun = saveData.GetReplayData().GetNumUndosUsedThisRun();
        // Visibility, completeness and mod flags are reset to private, full and unmodded whatever
        // the source save held.
        isPublic = false;
        isFull = true;
        isModded = false;
        // Best win streaks are fetched twice, once with false and once with true, and passed as
        // separate arguments.
        playerStats = new PlayerStats(saveData.GetPlatformUserId(), metagameSaveData.GetClassStats(), metagameSaveData.GetBestWinStreaks(false), metagameSaveData.GetBestWinStreaks(true));
    }

#endregion

#region Minimal Data
    /// <summary>
    /// Flat, read-only snapshot of a run's identifying and result fields. The parameterless
    /// constructor leaves every field at its default.
    /// </summary>
    public class MinimalData
    {
        public readonly string userId;
        public readonly string runId;
        public readonly int Score;
        public readonly string runType;
        public readonly string classId;
        public readonly int classLevel;
        public readonly string subclassId;
        public readonly int subclassLevel;
        public readonly int ascensionLevel;
        public readonly string spChallengeId;
        public readonly string shareCode;
        public readonly int numBattlesWon;
        public readonly string SaveDate;
        public readonly bool victory;
        public readonly bool endless;

        public MinimalData()
        {
        }

        public MinimalData(RunAggregateData run)
        {
            userId = run.GetPlatformUserId();
            runId = run.GetID();
            // As a nested class, this reads private fields directly, so the score is the value
            // stored by ResetData.
            Score = run.score;
            runType = run.runType;
            classId = run.startingConditions.ClassId;
            classLevel = run.startingConditions.ClassLevel;
            subclassId = run.startingConditions.SubclassId;
            subclassLevel = run.startingConditions.SubclassLevel;
            ascensionLevel = run.startingConditions.AscensionLevel;
            spChallengeId = run.startingConditions.SpChallengeId;
            // The share code is taken from the initiator data recorded when ResetData ran.
            shareCode = run.initiatorData.ShareCode;
            numBattlesWon = run.numBattlesWon;
            SaveDate = run.saveDate;
            victory = run.victory;
            endless = run.endless;
        }
    }
#endregion
}
