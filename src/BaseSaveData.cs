/*
 * Holds the saved state of one run: build and save versions, run type as text, player identity, a
 * GUID run id, challenge id, score, completed battle records, initiator data and starting
 * conditions. Most getters and setters forward straight to the startingConditions field, which
 * owns the seed, class and subclass choices, levels, unlocks, ascension, covenants, mutators and
 * character ids. SetPlayerIdentity stamps the build version on both this object and the starting
 * conditions. The run type string is parsed back into the RunType enum, and that enum decides
 * which identifier GetChallengeOrShareId returns.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

// Base class for save data (a.k.a. data we save to the disk that we can reload)
// This is abstract because it's only meant to be implemented in GameRunData
public abstract class BaseSaveData : IDataID
{
    [SerializeField, HideInInspector] protected BuildVersion buildVersion;
    /// <summary>
    /// FormerlySerializedAs makes serialized data stored under the key "version" load into this
    /// field as well.
    /// </summary>
    [SerializeField, FormerlySerializedAs("version"), HideInInspector] protected int saveVersion = 0;

    // This helps File write easier and read all save versions.
    [SerializeField, ReadOnly, HideInInspector] protected string runType = RunType.Class.ToString();

    /// <summary>
    /// Both identity strings start empty rather than null and are filled by SetPlayerIdentity; the
    /// display name can also be changed on its own through SetPlatformUserDisplayName.
    /// </summary>
    [SerializeField, HideInInspector] protected string platformUserId = string.Empty;
    [SerializeField, HideInInspector] protected string platformUserDisplayName = string.Empty;

    /// <summary>
    /// Each new instance gets a fresh GUID string here; serialized data loaded into the object
    /// replaces it, and SetNewId regenerates it.
    /// </summary>
    [SerializeField, ReadOnly, HideInInspector] protected string id = Guid.NewGuid().ToString();
    [SerializeField, ReadOnly, HideInInspector] protected string challengeId = string.Empty;

    [SerializeField, ReadOnly, HideInInspector] protected int score = 0;

    /// <summary>
    /// Starts as an empty list, so GetBattleRecords on new data returns an empty list, not null.
    /// </summary>
    [SerializeField, HideInInspector] protected List<CompletedBattleRecord> completedBattles = new List<CompletedBattleRecord>();

    [SerializeField, HideInInspector] protected InitiatorData initiatorData;

    [SerializeField, HideInInspector] protected StartingConditions startingConditions;

    public void SetPlayerIdentity(string platformUserId, string platformUserDisplayName, BuildVersion setBuildVersion)
    {
        // buildVersion must be assigned before the SetVersion call below, which reads
        // buildVersion.number; swapping the order would pass the previous build's number.
        buildVersion = setBuildVersion.Copy();
        this.platformUserId = platformUserId;
        this.platformUserDisplayName = platformUserDisplayName; 
        
        startingConditions.SetVersion(buildVersion.number);
    }

    public void SetPlatformUserDisplayName(string platformUserDisplayName)
    {
        this.platformUserDisplayName = platformUserDisplayName;
    }

    public BuildVersion GetBuildVersion()
    {
        return buildVersion;
    }

    public string GetPlatformUserId()
    {
        return platformUserId;
    }

    public string GetPlatformUserDisplayName()
    {
        return platformUserDisplayName;
    }

    public string GetID()
    {
        return id;
    }

    public InitiatorData GetInitiatorData()
    {
        return initiatorData;
    }

    public List<string> GetCovenantIDs()
    {
        return startingConditions.Covenants;
    }

    public List<string> GetMutatorIDs()
    {
        return startingConditions.Mutators;
    }

    /// <summary>
    /// Returns the stored List itself, so records a caller adds or removes change this save's data.
    /// </summary>
    public List<CompletedBattleRecord> GetBattleRecords()
    {
        return completedBattles;
    }

    public StartingConditions GetStartingConditionsCopy()
    {
        return startingConditions.Copy();
    }

    /// <summary>
    /// Exposes the stored field typed as IReadonly; use GetStartingConditionsCopy when a
    /// StartingConditions to edit is needed.
    /// </summary>
    public StartingConditions.IReadonly GetStartingConditions()
    {
        return startingConditions;
    }

    public int GetSeed()
    {
        return startingConditions.Seed;
    }
    
    public void SetSeed(int setSeed)
    {
        startingConditions.SetSeed(setSeed);
    }

    public int GetVersion()
    {
        return saveVersion;
    }

    public void SetVersion(int setVersion)
    {
        saveVersion = setVersion;
    }

    public void SetMainClass(string setID, int championIndex, string randomId)
    {
        startingConditions.SetMainClass(setID, championIndex, randomId);
    }

    public string GetMainClassID()
    {
        return startingConditions.ClassId;
    }

    public int GetMainChampionIndex()
    {
        return startingConditions.MainChampionIndex;
    }

    public int GetStartingConditionsMainClassLevel()
    {
        return startingConditions.ClassLevel;
    }

    public int GetStartingConditionsClassLevel(string classId)
    {
        return startingConditions.GetClassLevel(classId);
    }

    public void SetSubClass(string setID, int championIndex, string randomId)
    {
        startingConditions.SetSubClass(setID, championIndex, randomId);
    }

    public string GetSubClassID()
    {
        return startingConditions.SubclassId;
    }

    public int GetSubChampionIndex()
    {
        return startingConditions.SubChampionIndex;
    }

    public void SetClassLevelsAndUnlocks(StartingConditions.UnlockInfo setUnlockInfo)
    {
        startingConditions.SetClassLevelsAndUnlocks(setUnlockInfo);
    }

    public bool IsClassUnlocked(string classId)
    {
        return startingConditions.IsClassUnlocked(classId);
    }

    public bool IsTrueFinalBossUnlocked()
    {
        return startingConditions.IsTrueFinalBossUnlocked();
    }

    public void SetAscensionLevel(int ascensionLevel)
    {
        startingConditions.SetAscensionLevel(ascensionLevel);
    }

    public virtual int GetAscensionLevel()
    {
        return startingConditions.AscensionLevel;
    }

    public void SetSpChallengeId(string id)
    {
        startingConditions.SetSpChallengeId(id);
    }

    public string GetSpChallengeId()
    {
        return startingConditions.SpChallengeId;
    }

    public int GetStartingConditionsSubClassLevel()
    {
        return startingConditions.SubclassLevel;
    }

    public void SetPyreCharacterId(string pyreCharacterId, string randomId)
    {
        startingConditions.SetPyreCharacterId(pyreCharacterId, randomId);
    }

    public void SetPyreOverrideCharacterId(string pyreOverrideCharacterId)
    {
        startingConditions.SetPyreOverrideCharacterId(pyreOverrideCharacterId);
    }

    public string GetPyreCharacterId()
    {
        return startingConditions.PyreCharacterId;
    }

    public void SetScore(int setScore)
    {
        score = setScore;
    }

    public string GetRunType()
    {
        return runType;
    }

    /// <summary>
    /// Stores the enum name, e.g. RunType.Share becomes "Share", which GetRunTypeEnum parses back.
    /// </summary>
    public void SetRunType(RunType t)
    {
        runType = t.ToString();
    }

    public RunType GetRunTypeEnum()
    {
        // Unparsable text falls back to RunType.Class, the same value runType holds by default;
        // e.g. an empty string yields Class.
        return System.Enum.TryParse<RunType>(GetRunType(), out var runType) ? runType : RunType.Class;
    }

    public string GetChallengeId()
    {
        return challengeId;
    }

    public void SetChallengeId(string setId)
    {
        challengeId = setId;
    }

    public string GetShareCode()
    {
        return initiatorData.ShareCode; 
    }

    public void SetInitiatorData(InitiatorData setInitatorData)
    {
        initiatorData = setInitatorData;
    }

    /// <summary>
    /// Only Daily runs yield the challenge id and only Share runs the initiator's share code; every
    /// other run type leaves id null. An empty result is also turned into null, so a Share run
    /// whose ShareCode is empty returns null.
    /// </summary>
    public string GetChallengeOrShareId() 
    {
        var id = default(string);
        switch (GetRunTypeEnum()) {
            case RunType.Daily: id = GetChallengeId(); break; 
            case RunType.Share: id = GetShareCode(); break; 
        }
        return string.IsNullOrEmpty(id) ? null : id;
    }

    public void SetStartingConditions(StartingConditions setConditions)
    {
        // Stores what Copy returns instead of the passed object; GetStartingConditionsCopy goes
        // through Copy the same way when handing it out.
        startingConditions = setConditions.Copy();
    }

    /// <summary>
    /// Replaces id with a new GUID; anything that matched this save by its earlier GetID value no
    /// longer will.
    /// </summary>
    public void SetNewId()
    {
        id = Guid.NewGuid().ToString();
    }
}
