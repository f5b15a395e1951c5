/*
 * Holds the player's progress that lasts across runs, as one serializable object. It covers class
 * levels and XP, covenant (ascension) levels, win streaks, logbook class-combination wins, card
 * mastery and discovery, unlock counters, challenges, DLC toggles, cosmetics, souls and dialogue
 * state. End-of-run results come in through TrackClassVictory, TrackClassDefeat and the
 * tracked-value helpers, which fan out to streak buckets, class stats, combination records,
 * mastery lists and covenant progression. Mutators mark the object through SetDirty or
 * SetValueAndDirty, so the owner can check Dirty, write the data and then call HandleSaved to
 * clear it. Results waiting to be shown collect in checklistChangesToShow (kept in memory only)
 * and pendingUnlocks (serialized) until the Get-and-clear methods drain them.
 */
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ink.Runtime;
using LansaLix;
using UnityEngine;
using UnityEngine.Assertions;

[Serializable]
public sealed class MetagameSaveData
{
	/// <summary>
	/// Progress for one class, found by a linear search on classID. level starts at
	/// INITIAL_CLASS_LEVEL, so a newly created entry reads as level 1 with 0 XP. These are the same
	/// defaults GetLevel and GetXP return for a class that has no entry yet.
	/// </summary>
	[Serializable]
	sealed class ClassXPData
	{
		public string classID;
		public int xp;
		public int level = INITIAL_CLASS_LEVEL;
	}

	/// <summary>
	/// One logbook record per (classID, subclassID, championIndex) triple. TrackClassCombinationWin
	/// only ever raises highestAscensionLevel. isTfbVictory holds the flag from the run that last
	/// changed the record.
	/// </summary>
	[Serializable]
	sealed class ClassCombination
	{
		public string classID;
		public string subclassID;
		public int highestAscensionLevel;
		public int championIndex;
		public bool isTfbVictory;
	}
	/// <summary>
	/// Not marked Serializable. GetClassCombinationWinAscensionLevel builds a fresh instance on
	/// each call, so changing the returned object does not touch the stored ClassCombination. A
	/// highestAscensionLevel of NO_WINS means no record exists.
	/// </summary>
	public sealed class ClassCombinationWinData
	{
		public int highestAscensionLevel;
		public bool isTfbVictory;
	}

	[Serializable]
	public sealed class ConsecutiveWinData
	{
		public string classId;
		public int streakCount;
		public int lowestAscensionLevel;
	}

	/// <summary>
	/// Counter for one TrackedValue. Non-soul counters are kept one per value in trackedValues.
	/// Soul counters are kept in groups of three tiers inside TrackedSoulValueData instead.
	/// </summary>
	[Serializable]
	public sealed class TrackedValueData
	{
		public TrackedValue trackedValue;
		public int value;
	}

	/// <summary>
	/// Keyed by the pair (trackedValue, dataId). It stores the highest ascension level at which
	/// that item was part of a win, starting from NO_WINS so that any real level replaces it.
	/// </summary>
	[Serializable]
	public sealed class TrackedValueWonWithData
	{
		public TrackedWonWithType trackedValue;
		public string dataId;
		public int highestAscensionLevel;
	}

	/// <summary>
	/// A queued unlock notification. AddPendingUnlock treats the feature + dataId + index triple as
	/// its identity and drops exact duplicates.
	/// </summary>
	[Serializable]
	public sealed class UnlockedFeatureData
	{
		public UnlockedFeature feature;
		public string dataId;
		public int index;
	}

	[Serializable]
	public sealed class DiscoveredCharacterData
	{
		public string characterDataId;
	}

	[Serializable]
	public sealed class LastStatHighlight
	{
		public StatComparisonType comparisonType;
		public StatResultType friendResultType;
	}
	/// <summary>
	/// When rooms are added through GetOrCreateEquippedRoomCosmetic, the list holds at most one
	/// entry per floorIndex, because that method searches before it adds.
	/// </summary>
	[Serializable]
	public sealed class EquippedTrainCosmetics
	{
		public string classId;
		public List<EquippedTrainRoom> rooms = new List<EquippedTrainRoom>();
	}
	[Serializable]
	public sealed class EquippedTrainRoom
	{
		public int floorIndex;
		public string roomDataId;
	}

	/// <summary>
	/// SetCurrentRolledDialogue keeps one entry per triggerType by removing older entries with the
	/// same trigger before adding.
	/// </summary>
	[Serializable]
	public sealed class RolledDialogue
	{
		public DialogueTriggerType triggerType;
		public DialogueSlotType slotType;
		public string dialogueDataId;
	}

	/// <summary>
	/// isValid stays false on a new save until TrackPreviousRun fills in the other fields. Readers
	/// should check it before trusting classId or championIndex.
	/// </summary>
	[Serializable]
	public sealed class PreviousRunTracking
	{
		public bool isValid;
		public bool wasVictory;
		public bool wasTrueFinalBoss;
		public string classId;
		public int championIndex;
		public string subClassId;
	}

	/// <summary>
	/// All three tiers share the same TrackedValue. FindSoulTrackedValueData matches on trackedT1
	/// only. Tier numbers 2 and 3 select trackedT2 and trackedT3; any other tier, including 0,
	/// selects trackedT1.
	/// </summary>
	[Serializable]
	public sealed class TrackedSoulValueData
	{
		public TrackedValueData trackedT1;
		public TrackedValueData trackedT2;
		public TrackedValueData trackedT3;
	}

	/// <summary>
	/// Set by SetDirty whenever persistent state changes, and cleared only by HandleSaved. It tells
	/// the owning save code that a write is pending.
	/// </summary>
	public bool Dirty { get; private set; }

	/// <summary>
	/// By numeric value these are the first (100) and last (195) members of the soul block of
	/// TrackedValue. The block has gaps, and KillLifemother (196) through SoulsUnlocked (200) lie
	/// outside it.
	/// </summary>
	public const TrackedValue FIRST_SOUL_TRACKED_VALUE = TrackedValue.SoulKillLifemotherUsingUmbra;
	public const TrackedValue LAST_SOUL_TRACKED_VALUE = TrackedValue.SoulEnemyUnitsKilledUsingWurm;

	/// <summary>
	/// The top covenant level. The stored maxAscensionLevel can reach 11 after a win at 10.
	/// GetMaxAscensionLevel hides that extra step unless includePostMaxLevelVictory is passed.
	/// </summary>
	public const int MAX_ASCENSION_LEVEL = 10;
	public const int INITIAL_CLASS_LEVEL = 1;

	/// <summary>
	/// Must stay in ascending order, because GetWinStreakBucketStartLevel scans from the end. With
	/// {1, 10}, levels 1–9 share bucket 1, levels 10 and up use bucket 10, and level 0 gets
	/// NO_WINSTREAK_BUCKET.
	/// </summary>
	public static readonly List<int> WINSTREAK_BUCKET_START_LEVELS = new List<int>() { 1, 10 };

	/// <summary>
	/// These DLCs count as enabled no matter what enabledDLCs holds. SetDLCEnabled refuses to
	/// toggle them, and GetEnabledDlcs yields them first.
	/// </summary>
	private static readonly List<DLC> alwaysEnabledDlcs = new List<DLC>() { DLC.Railforged };

	private const int INITIAL_CLASS_XP = 0;
	private const int INITIAL_ASCENSION_LEVEL = 0;
	/// <summary>
	/// Lower clamp for Cheat_SetMaxAscension. INITIAL_ASCENSION_LEVEL (0) is the lower clamp for
	/// the current level in SetCurrentAscensionLevel.
	/// </summary>
	private const int INITIAL_MAX_ASCENSION_LEVEL = 1;
	private const int INITIAL_MAX_REGION_RUN_DIFFICULTY_TIER = 1;

	public const int MAX_RECENT_SHARECODES = 5;

	/// <summary>
	/// IncrementTrackedValue caps counters here with Mathf.Min, so repeated increments stop at
	/// 999999 and never overflow int.
	/// </summary>
	private const int MAX_TRACKED_VALUE = 999999;

	/// <summary>
	/// Both sentinels are -1. NO_WINSTREAK_BUCKET is returned for levels below the first bucket
	/// start. NO_WINS marks that no win record exists, so any real ascension level of 0 or more
	/// compares higher than it.
	/// </summary>
	public const int NO_WINSTREAK_BUCKET = -1;
	public const int NO_WINS = -1;
	[SerializeField]
	public int saveVersion;
	[SerializeField]
	private int maxAscensionLevel = INITIAL_MAX_ASCENSION_LEVEL;
	[SerializeField]
	private int currentAscensionLevel;
	[SerializeField]
	private int currentRegionRunDifficultyTier = INITIAL_MAX_REGION_RUN_DIFFICULTY_TIER;
	[SerializeField]
	private string lastSpChallengeId;

	[SerializeField]
	private bool hasPlayedFtueScenario;

	// Saving last selected starting conditions
	[SerializeField]
	public string lastSelectedClassID;
	[SerializeField]
	public string lastSelectedPyreHeartID;
	[SerializeField]
	public string lastSelectedSubClassID;
	// Note that we're not persisting the actual champion value - generalized pools means it might not have been valid by the time we got here.
	[SerializeField]
	public int lastSelectedMainChampionIndex;
	[SerializeField]
	public int lastSelectedSubChampionIndex;
	[SerializeField]
	public List<string> lastSelectedMutatorIDs = new List<string>();
	[SerializeField]
	private string equippedPyreCharacterId;

	[SerializeField]
	private List<DLC> enabledDLCs = new List<DLC>();

	[SerializeField]
	private List<ClassXPData> classXP = new List<ClassXPData>();

	[SerializeField]
	private List<OneTimeMessage> oneTimeMessagesSeen = new List<OneTimeMessage>();

	[SerializeField]
	private List<ClassCombination> wonClassCombinations = new List<ClassCombination>();

	[SerializeField]
	private List<ClassStats> classStats = new List<ClassStats>();

	[SerializeField]
	private LastStatHighlight lastStatHighlight;

	[SerializeField]
	private LastStatHighlight lastEndlessStatHighlight;

	[SerializeField]
	private string dailyChallengeLastSeen;
	[SerializeField]
	private string customChallengesLastSeen;

	[SerializeField]
	private int storyProgressionNumCompleted;
	[SerializeField]
	private int storyProgressionRailforgedNumCompleted;

	[SerializeField]
	private MasteryFrameType activeMasteryFrameType;

	[SerializeField]
	private List<TrackedValueData> trackedValues = new List<TrackedValueData>();

	[SerializeField]
	private List<TrackedValueWonWithData> trackedWonWithDatas = new List<TrackedValueWonWithData>();

	[SerializeField]
	private StoryChoiceRecord storyChoiceRecord = new StoryChoiceRecord();

	[SerializeField]
	private List<WinStreak> winStreaks = new List<WinStreak>();

	[SerializeField]
	private List<WinStreak> bestWinStreaks = new List<WinStreak>();

	[SerializeField]
	private List<WinStreak> trueFinalBossWinStreaks = new List<WinStreak>();

	[SerializeField]
	private List<WinStreak> trueFinalBossBestWinStreaks = new List<WinStreak>();

	[SerializeField]
	private List<WinStreak> maxAscensionRandomTrueFinalBossWinStreaks = new List<WinStreak>();

	[SerializeField]
	private List<WinStreak> maxAscensionRandomTrueFinalBossBestWinStreaks = new List<WinStreak>();

	[SerializeField]
	private List<WinStreak> maxAscensionRandomTrueFinalBossCleanWinStreaks = new List<WinStreak>();

	[SerializeField]
	private List<WinStreak> maxAscensionRandomTrueFinalBossCleanBestWinStreaks = new List<WinStreak>();

	[SerializeField]
	private DailyChallengeRunStreak dailyChallengeRunStreak = new DailyChallengeRunStreak();

	[SerializeField]
	private PreviousRunTracking previousRunTracking = new PreviousRunTracking();
	[SerializeField]
	private List<TrackedSoulValueData> trackedSoulValues = new List<TrackedSoulValueData>();

	[SerializeField]
	private List<string> discoveredCardIDs = new List<string>();

	[SerializeField]
	private List<string> discoveredRelicIDs = new List<string>();

	[SerializeField]
	private List<string> discoveredChampionUpgradeIDs = new List<string>();

	[SerializeField]
	private List<DiscoveredCharacterData> discoveredCharacters = new List<DiscoveredCharacterData>();

	/// <summary>
	/// Newest first, trimmed to MAX_RECENT_SHARECODES by AddRecentSharecode. Entries dropped by
	/// trimming also have their share save data cleared.
	/// </summary>
	[SerializeField]
	private List<string> recentSharecodes = new List<string>();

	/// <summary>
	/// Mastery card IDs collected from won runs, limited to cards whose own data counts towards
	/// mastery. This list is the main input to HasWonRunWithCard and to the all-cards mastery
	/// criterion.
	/// </summary>
	[SerializeField]
	private List<string> wonCardIDs = new List<string>();

	/// <summary>
	/// Unlike its neighbours, this field has no [SerializeField]. It holds mastery IDs of shared
	/// cards that do not count towards mastery themselves but should still read as mastered.
	/// TryTrackCardMastery adds to it, and CleanupUnlockedMasteryCriteria refills it from
	/// wonCardIDs.
	/// </summary>
	private HashSet<string> sharedMasteryIDs = new HashSet<string>();

	[SerializeField]
	private List<string> unlockedClassIDs = new List<string>();

	[SerializeField]
	private List<string> unlockedSPChallenges = new List<string>();

	[SerializeField]
	private List<string> completedSPChallenges = new List<string>();

	[SerializeField]
	private List<UnlockedFeature> unlockedFeatures = new List<UnlockedFeature>();

	/// <summary>
	/// Serialized, so unlocks the player has not yet been shown are still there after a reload,
	/// unlike checklistChangesToShow.
	/// </summary>
	[SerializeField]
	private List<UnlockedFeatureData> pendingUnlocks = new List<UnlockedFeatureData>();

	[SerializeField]
	private List<string> unlockedRoomCosmetics = new List<string>();

	[SerializeField]
	private EquippedTrainCosmetics equippedTrainCosmeticsGlobal = new EquippedTrainCosmetics();
	/// <summary>
	/// Init adds the default pyre character here, so the counts in GetTrackedValue and
	/// HasPlayerUnlockedAnyPyres subtract or skip that one entry.
	/// </summary>
	[SerializeField]
	private List<string> unlockedPyreCharacterIds = new List<string>();
	[SerializeField]
	private List<string> unlockedSoulDataIds = new List<string>();
	[SerializeField]
	public List<string> lastSelectedSoulIDs = new List<string>();

	[SerializeField]
	private RunStats lifetimeRunStats = new RunStats();
	[SerializeField]
	private RunStats lifetimeEndlessRunStats = new RunStats();

	[SerializeField]
	private DefeatAllSeraphVariantsMasteryCriteria defeatAllSeraphVariantsMasteryCriteria = new DefeatAllSeraphVariantsMasteryCriteria();
	[SerializeField]
	private MasterAllCardsUnlockedMasteryCriteria masterAllCardsUnlockedMasteryCriteria = new MasterAllCardsUnlockedMasteryCriteria();
	[SerializeField]
	private WonAllChallengesMasteryCriteria wonAllChallengesMasteryCriteria = new WonAllChallengesMasteryCriteria();
	[SerializeField]
	private WinWithAllClanCombosAtMaxCovenantMasteryCriteria winWithAllClanCombosAtMaxCovenantMasteryCriteria = new WinWithAllClanCombosAtMaxCovenantMasteryCriteria();

	[SerializeField]
	private List<string> completedDialogues = new List<string>();
	[SerializeField]
	private List<string> completedDialoguesRailforged = new List<string>();

	[SerializeField]
	private List<RolledDialogue> currentRolledDialogues = new List<RolledDialogue>();

	/// <summary>
	/// None and Default start unlocked, so a new save can already pick either frame type.
	/// </summary>
	[SerializeField]
	private List<MasteryFrameType> unlockedMasteryFrameTypes = new List<MasteryFrameType> {MasteryFrameType.None, MasteryFrameType.Default };

	/// <summary>
	/// Has no [SerializeField], and adding to it never marks Dirty. Entries last for the current
	/// session until GetAndClearChecklistChanges or ClearChecklistChanges removes them.
	/// </summary>
	private readonly List<ChecklistChangeData> checklistChangesToShow = new List<ChecklistChangeData>();

	/// <summary>
	/// Filled in by Init from balance data. IncrementTrackedValue uses it to cap counters during
	/// FTUE runs.
	/// </summary>
	private FtueUnlocksCapTable ftueUnlocksCapTable = new FtueUnlocksCapTable();
	
	/// <summary>
	/// Mutators dispatch the discovery, dialogue and feature signals only when they actually change
	/// state. TrainCosmeticEquippedSignal is the exception: it fires on every
	/// SetEquippedGlobalRoomCosmetic call, even when the room is unchanged.
	/// </summary>
	public readonly Signal CardDiscoveredSignal = new Signal();
	public readonly Signal RelicDiscoveredSignal = new Signal();
	public readonly Signal<string> TrainCosmeticEquippedSignal = new Signal<string>();
	public readonly Signal<string> DialogueCompletedSignal = new Signal<string>();
	public readonly Signal<UnlockedFeature> FeatureUnlockedSignal = new Signal<UnlockedFeature>();

	/// <summary>
	/// Minute precision, 12-hour clock with AM/PM, parsed and written with the invariant culture.
	/// The Get and Set methods for the last-seen times must use the same pattern, or parsing fails
	/// and returns DateTime.MinValue.
	/// </summary>
	private const string dateFormatNoSecs = "M/d/yyyy h:mm tt";

	/// <summary>
	/// Stored by number in TrackedValueData and in unlock criteria. Existing numbers (including the
	/// gaps such as 18, 20 and 21) must keep their values for saved counters to still match.
	/// </summary>
	public enum TrackedValue
	{
		None = 0,
		KillEnemies = 1,
		PlaySpells = 2,
		PlayUnits = 3,
		StartedRuns = 4,
		CovenantLevel = 5,
		UnlockedPyreHearts = 6,
		EquipmentUsed = 7,
		DefeatedTrueFinalBoss = 8,
		CardsDiscarded = 9,
		CardsConsumed = 10,
		HealingDoneAfterCrewUnlocked = 11,
		UnitsResurrectedAfterCrewUnlocked = 12,
		ConsumeSpellsReturnedAfterCrewUnlocked = 13,
		UnitsMoved = 14,
		PyreDamage = 15,
		DebuffsApplied = 16,
		EnemiesDefeatedWithSpells = 17,

		BattlesWonWithTrial = 19,

		MagicPowerBonusDamage = 22,
		PlayFiveSpellsInTurnAfterCrewUnlocked = 23,

		PlayDragonOrDemonUnits = 24,

		DamageDoneByTrainStewards = 25,

		NumChallengesWon = 26,
		DefeatedAllSeraphVariants = 27,
		DefeatedAllSeraphVariantsAtMaxCovenant = 28,

		WinWithAllClassCombos = 29,
		WinWithAllClassCombosAtMaxCovenant = 30,
		AllClassesAtMaxLevel = 31,
		WinWithAllClassesAtMaxCovenant = 32,
		CardsFrozen = 33,
		CoinsSpents = 34,
		RoomCapacityIncreasedAfterCrewUnlocked = 35,
		DefeatTfbWithAllClassCombosAtMaxCovenant = 36,

		SoulKillLifemotherUsingUmbra = 100,
		SoulKillLifemotherUsingUnderlegion = 101,
		SoulKillLifemotherUsingPyreborne = 102,
		SoulKillLifemotherUsingBanished = 103,
		SoulKillLifemotherUsingStygian = 104,
		SoulKillLifemotherUsingLunaCoven = 105,
		SoulKillLifemotherUsingRailforged = 106,
		SoulKillLifemotherUsingWurmkin = 107,
		SoulKillLifemotherUsingRemnant = 108,
		SoulKillLifemotherUsingLazarusLeague = 109,
		SoulKillLifemotherUsingHellhorned = 110,
		SoulKillLifemotherUsingAwoken = 111,

		SoulKillRegion1Boss = 115,
		SoulKillRegion3Boss = 116,
		SoulKillRegion2Boss = 117,
		SoulKillRegion4Boss = 118,
		SoulKillAnyBoss = 119,

		SoulCardsPurged = 120,
		SoulCardsDrafted = 121,
		SoulStarterCardsPlayed = 122,
		SoulSpellsPurged = 123,
		SoulSpellsConsumed = 125,
		SoulSpellsUpgraded = 126,

		SoulCoinsEarned = 140,
		SoulMagicPowerBonusDamage = 141,
		SoulEquipmentPlayed = 142,
		SoulPyreDamageTaken = 143,
		SoulBuffsApplied = 144,
		SoulMerchantPurchases = 145,

		SoulUnitDamageDealt = 160,
		SoulUnitDamageTaken = 161,
		SoulUnitsMoved = 162,
		SoulUnitsExtinguishTriggered = 163,
		SoulUnitsUpgraded = 164,
		SoulUnitsPurged = 165,
		SoulUnitsEaten = 166,
		SoulUnitsRevengeTriggered = 167,
		SoulUnitsSummoned = 168,

		SoulFriendlyUnitsKilled = 175,
		SoulTreasureCollectorsKilled = 176,

		SoulEnemyUnitsWithInfestedKilled = 179,
		SoulEnemyUnitsKilled = 180,
		SoulEnemyUnitsKilledWithSpells = 181,
		SoulEnemyUnitsKilledWithPyre = 182,
		SoulEnemyUnitsKilledWithChampion = 183,
		SoulEnemyUnitsKilledUsingAwoken = 184,
		SoulEnemyUnitsKilledUsingBanished = 185,
		SoulEnemyUnitsKilledUsingHellhorned = 186,
		SoulEnemyUnitsKilledUsingLazarus = 187,
		SoulEnemyUnitsKilledUsingLunaCoven = 188,
		SoulEnemyUnitsKilledUsingPyreborne = 189,
		SoulEnemyUnitsKilledUsingRailforged = 190,
		SoulEnemyUnitsKilledUsingRemnant = 191,
		SoulEnemyUnitsKilledUsingStygian = 192,
		SoulEnemyUnitsKilledUsingUmbra = 193,
		SoulEnemyUnitsKilledUsingUnderlegion = 194,
		SoulEnemyUnitsKilledUsingWurm = 195,

		KillLifemother = 196,
		KillLifemotherTier1 = 197,
		KillLifemotherTier2 = 198,
		KillLifemotherTier3 = 199,

		SoulsUnlocked = 200,
	}

	/// <summary>
	/// Picks which category of item a TrackedValueWonWithData entry's dataId refers to. Stored by
	/// number in save data.
	/// </summary>
	public enum TrackedWonWithType
	{
		None = 0,
		WhichSeraphsDefeated = 1,
		WhichChallengesWon = 2,
		WhichPyreHeartsWonWith = 3
	}

	/// <summary>
	/// Stored by number in unlockedFeatures and pendingUnlocks. Value 7 is skipped, and existing
	/// numbers must stay as they are.
	/// </summary>
	public enum UnlockedFeature
	{
		None = 0,
		Class = 1,
		Covenant = 2,
		CardMastery = 3,
		SpChallenges = 4,
		MasteryCardFrame = 5,
		TrueFinalBoss = 6,

		Crew = 8,
		PyreHeart = 9,
		Train = 10,
		Room = 11,
        Soul = 12,
    }

    /// <summary>
    /// Adds the default room cosmetics and the default pyre heart; both steps are idempotent
    /// because each unlock skips IDs already present. Then it builds the FTUE cap table.
    /// Tracked-value increments during FTUE runs depend on that table being initialized.
    /// </summary>
    public void Init(SaveManager saveManager)
	{
		UnlockInitialRoomCosmetics(saveManager);
		UnlockPyreHeart(saveManager.GetDefaultPyreCharacterData().GetID());
		ftueUnlocksCapTable.Initialize(saveManager.GetBalanceData());
	}

	/// <summary>
	/// Falls back to INITIAL_CLASS_LEVEL for classes that have no XP entry, without creating one.
	/// </summary>
	public int GetLevel(string classID)
	{
		var classXPData = GetClassXPData(classID);
		if (classXPData == null)
			return INITIAL_CLASS_LEVEL;

		return classXPData.level;
	}

	public int GetXP(string classID)
	{
		var classXPData = GetClassXPData(classID);
		if (classXPData == null)
			return INITIAL_CLASS_XP;

		return classXPData.xp;
	}

	/// <summary>
	/// Creates the class entry if it is missing. Dirty is set only when xp or level actually
	/// changes, so a new class set to level 1 and XP 0 adds an entry without marking Dirty.
	/// </summary>
	public void SetLevelAndXP(string classID, int level, int setXP)
	{
		var classXPData = GetOrCreateClassXPData(classID);
		SetValueAndDirty(ref classXPData.xp, setXP);
		SetValueAndDirty(ref classXPData.level, level);
	}

	public bool GetHasSeenFtueScenario()
	{
		return hasPlayedFtueScenario;
	}

	public void SetHasSeenFtueScenario()
	{
		SetValueAndDirty(ref hasPlayedFtueScenario, true);
	}

	/// <summary>
	/// Records the last class-select choices. The ascension level and the mutator list are written
	/// only when setAscensionLevel is true. The region tier and the soul list are written only when
	/// setRegionRunDifficultyTier is true. Challenge ID, pyre heart and champion indices are always
	/// written.
	/// </summary>
	public void SetClassSelectState(StartingConditions startingConditions, bool setAscensionLevel, bool setRegionRunDifficultyTier)
	{
		SetValueAndDirty(ref lastSelectedClassID, startingConditions.ClassId);
		SetValueAndDirty(ref lastSelectedSubClassID, startingConditions.SubclassId);
		SetValueAndDirty(ref lastSelectedMainChampionIndex, startingConditions.MainChampionIndex);
		SetValueAndDirty(ref lastSelectedSubChampionIndex, startingConditions.SubChampionIndex);
		if (setAscensionLevel)
		{
			SetValueAndDirty(ref currentAscensionLevel, startingConditions.AscensionLevel);
		}
		if(setRegionRunDifficultyTier)
		{
			SetValueAndDirty(ref currentRegionRunDifficultyTier, startingConditions.GetRegionRunDifficultyTier());
		}
		SetValueAndDirty(ref lastSpChallengeId, startingConditions.SpChallengeId);
		SetValueAndDirty(ref lastSelectedPyreHeartID, startingConditions.PyreCharacterId);

		// Compares list contents first, so reselecting the same mutators leaves Dirty untouched.
		if (setAscensionLevel && !IEnumerableUtility.IsEqualList(lastSelectedMutatorIDs, startingConditions.Mutators))
		{
			// The list can be null after deserialization, so it is created before Clear and
			// AddRange. A null Mutators input leaves the list empty.
			lastSelectedMutatorIDs ??= new List<string>();
			lastSelectedMutatorIDs.Clear();
			if (startingConditions.Mutators != null)
			{
				lastSelectedMutatorIDs.AddRange(startingConditions.Mutators);
			}
			SetDirty();
		}

		// Souls follow the region-run flag rather than the ascension flag, mirroring how the tier
		// is written above.
		if (setRegionRunDifficultyTier && !IEnumerableUtility.IsEqualList(lastSelectedSoulIDs, startingConditions.Souls))
		{
			lastSelectedSoulIDs ??= new List<string>();
			lastSelectedSoulIDs.Clear();
			if (startingConditions.Souls != null)
			{
				lastSelectedSoulIDs.AddRange(startingConditions.Souls);
			}
			SetDirty();
		}
	}

	/// <summary>
	/// Marks Dirty even when the list was already empty.
	/// </summary>
	public void ClearLastSelectedMutatorIDs()
	{
		lastSelectedMutatorIDs.Clear();
		SetDirty();
	}

	public void ClearLastSelectedSoulIDs()
	{
		lastSelectedSoulIDs.Clear();
		SetDirty();
	}

	/// <summary>
	/// Replaces each selected soul ID in place, by index, with the ID of a higher unlocked tier
	/// when one exists. IDs that match no soul data stay unchanged. This method does not call
	/// SetDirty.
	/// </summary>
	public void CheckLastSelectedSoulIDsForUpgrades(AllGameData allGameData, SaveManager saveManager)
	{
		for (int i = 0; i < lastSelectedSoulIDs.Count; i++)
		{
			var soulData = allGameData.FindSoulData(lastSelectedSoulIDs[i]);
			
			if (soulData != null && soulData.TryGetHigherUnlockedTier(saveManager, out var higherTierSoulData))
			{
				lastSelectedSoulIDs[i] = higherTierSoulData.GetID();
			}
		}
	}

	public bool HasSeenOneTimeMessage(OneTimeMessage message)
	{
		return oneTimeMessagesSeen.Contains(message);
	}

	/// <summary>
	/// Returns true only when the message was newly added. A repeated call is a no-op that returns
	/// false.
	/// </summary>
	public bool MarkOneTimeMessageComplete(OneTimeMessage message)
	{
		if (!oneTimeMessagesSeen.Contains(message))
		{
			Log.Info(LogGroups.Gameplay, "Marking OneTimeMessage " + message + " complete.");
			oneTimeMessagesSeen.Add(message);
			SetDirty();
			return true;
		}
		return false;
	}

	public bool MarkOneTimeMessageIncomplete(OneTimeMessage message)
	{
		if (oneTimeMessagesSeen.Contains(message))
		{
			Log.Info(LogGroups.Gameplay, "Marking OneTimeMessage " + message + " incomplete.");
			oneTimeMessagesSeen.Remove(message);
			SetDirty();
			return true;
		}

		return false;
	}

	public bool GetStoryChoiceSeen(Choice choice)
	{
		return storyChoiceRecord.GetStoryChoiceSeen(choice);
	}

	/// <summary>
	/// Marks Dirty only when the record reports that the choice was newly recorded.
	/// </summary>
	public void SetStoryChoiceSeen(Choice choice)
	{
		if (storyChoiceRecord.SetStoryChoiceSeen(choice))
		{
			SetDirty();
		}
	}

	private ClassXPData GetClassXPData(string classID)
	{
		return classXP.Find(c => c.classID == classID);
	}

	/// <summary>
	/// Lazily creates the entry with the defaults from ClassXPData. The new entry is appended, so
	/// lookups stay linear in the number of classes played.
	/// </summary>
	private ClassXPData GetOrCreateClassXPData(string classID)
	{
		var classData = GetClassXPData(classID);
		if (classData == null)
		{
			classData = new ClassXPData { classID = classID };
			classXP.Add(classData);
		}
		return classData;
	}

	/// <summary>
	/// Counts classes at or above the given level, and only classes that have an XP entry. With
	/// entries at levels 3, 5 and 10, asking for level 5 returns 2.
	/// </summary>
	public int GetNumClassesAtLevel(int level)
	{
		int numClassesAtLevel = 0;
		foreach (var classData in classXP)
		{
			if (classData.level >= level)
			{
				numClassesAtLevel++;
			}
		}
		return numClassesAtLevel;
	}

	/// <summary>
	/// Sets the covenant cap directly to MAX_ASCENSION_LEVEL and brings each class to the maximum
	/// balance level. When onlyCrew is true, classes for which IsCrew() is true are skipped; when
	/// it is false, every class in balance data is processed.
	/// </summary>
	public void Cheat_UnlockAllClasses(SaveManager saveManager, bool onlyCrew)
	{
		hasPlayedFtueScenario = true;
		maxAscensionLevel = MAX_ASCENSION_LEVEL;

		int maxClassLevel = saveManager.GetBalanceData().GetMaximumClassLevel();
		foreach (var classData in saveManager.GetBalanceData().GetClassDatas())
		{
			if (!onlyCrew || !classData.IsCrew())
			{
				Cheat_UnlockClass(saveManager, classData, maxClassLevel);
			}
		}
	}

	/// <summary>
	/// Unlocking a crew class also unlocks the Crew feature, because IsClassUnlocked rejects crew
	/// classes until that feature exists. The level is clamped between INITIAL_CLASS_LEVEL and the
	/// balance maximum, and XP is reset to 0.
	/// </summary>
	public void Cheat_UnlockClass(SaveManager saveManager, ClassData classData, int level)
	{
		hasPlayedFtueScenario = true;

		if (classData.IsCrew())
		{
			// Automatically unlock the Crew feature if we unlock a Crew class
			UnlockFeature(UnlockedFeature.Crew);
		}

		Cheat_UnlockCondition(classData.GetUnlockCriteria());

		level = Math.Clamp(level, INITIAL_CLASS_LEVEL, saveManager.GetBalanceData().GetMaximumClassLevel());
		SetLevelAndXP(classData.GetID(), level, INITIAL_CLASS_XP);
	}

	/// <summary>
	/// Raises the counter behind the criterion to at least its threshold and never lowers it. For
	/// soul values, TierLevel selects which tier's counter is raised. A criterion with
	/// TrackedValue.None does nothing.
	/// </summary>
	public void Cheat_UnlockCondition(UnlockCriteria unlockCriteria)
	{
		var unlockCondition = unlockCriteria.GetUnlockCondition();
		int unlockThreshold = unlockCriteria.GetParamInt();

		if (unlockCondition != TrackedValue.None)
		{
			var match = FindTrackedValue(unlockCondition, unlockCriteria.TierLevel);
			if (match != null)
			{
				match.value = Mathf.Max(match.value, unlockThreshold);
			}
			else
			{
				AddTrackedValue(unlockCondition, unlockThreshold);
			}
			SetDirty();
		}
	}


	/// <summary>
	/// Records a max-covenant TFB win for every ordered pair of different classes and for champion
	/// indices 0 and 1. For example, 3 classes give 6 pairs × 2 = 12 combinations.
	/// </summary>
	public void Cheat_WinWithAllClassCombos(IReadOnlyList<ClassData> allClasses)
	{
		foreach (var primaryClass in allClasses)
		{
			foreach (var subClass in allClasses)
			{
				if (primaryClass == subClass)
					continue;

				for (int champIndex = 0; champIndex < 2; champIndex++)
					TrackClassCombinationWin(primaryClass.GetID(), subClass.GetID(), MAX_ASCENSION_LEVEL, champIndex, isTfbVictory: true);
			}
		}

		// Each counter is zeroed and then incremented by the recomputed count, so it ends equal to
		// that count (unless IncrementTrackedValue returns early for RunType.Class).
		Cheat_ClearTrackedValue(TrackedValue.WinWithAllClassCombos);
		IncrementTrackedValue(RunType.Class, false, TrackedValue.WinWithAllClassCombos, GetNumWinningClassCombinations(mustHaveWonAtMaxCovenant: false));

		Cheat_ClearTrackedValue(TrackedValue.WinWithAllClassCombosAtMaxCovenant);
		IncrementTrackedValue(RunType.Class, false, TrackedValue.WinWithAllClassCombosAtMaxCovenant, GetNumWinningClassCombinations(mustHaveWonAtMaxCovenant: true));

		Cheat_ClearTrackedValue(TrackedValue.DefeatTfbWithAllClassCombosAtMaxCovenant);
		IncrementTrackedValue(RunType.Class, false, TrackedValue.DefeatTfbWithAllClassCombosAtMaxCovenant, GetNumWinningClassCombinations(true,true));
	}

	public void Cheat_UnlockAllChallenges(SaveManager saveManager)
	{
		foreach (var challengeData in saveManager.GetBalanceData().GetSpChallenges())
		{
			TrackSpChallengeUnlock(challengeData.GetID());
		}
        foreach (var challengeData in saveManager.GetBalanceData().GetSpChallengesEchoes())
        {
            TrackSpChallengeUnlock(challengeData.GetID());
        }
    }

	public void Cheat_LockAllChallenges()
	{
		unlockedSPChallenges.Clear();
		SetDirty();
	}

	/// <summary>
	/// Matches case-insensitively by substring against both the asset name and the English display
	/// name, across regular and echo challenges. Only a single unique match is unlocked.
	/// </summary>
	public void Cheat_UnlockChallengeByName(SaveManager saveManager, string challengeNameToUnlock)
	{
		var foundChallengeDatas = new List<SpChallengeData>();
		foreach (var challengeData in saveManager.GetBalanceData().GetSpChallenges())
		{
			if (challengeData.name.ToLower().Contains(challengeNameToUnlock.ToLower()) || challengeData.Cheat_GetNameEnglish().ToLower().Contains(challengeNameToUnlock.ToLower()))
			{
				foundChallengeDatas.Add(challengeData);
			}
		}
        foreach (var challengeData in saveManager.GetBalanceData().GetSpChallengesEchoes())
        {
			if (challengeData.name.ToLower().Contains(challengeNameToUnlock.ToLower()) || challengeData.Cheat_GetNameEnglish().ToLower().Contains(challengeNameToUnlock.ToLower()))
			{
				foundChallengeDatas.Add(challengeData);
			}
        }
        // With two or more matches nothing is unlocked. Each match is logged so the search can be
        // narrowed. For example, a term found in two challenge names logs both and changes no
        // state.
        switch (foundChallengeDatas.Count)
		{
			case 0:
				Log.Info(LogGroups.Gameplay, "Could not find challenge with given name to unlock: " + challengeNameToUnlock);
				break;
			case 1:
				var challengeData = foundChallengeDatas[0];
				Log.Info(LogGroups.Gameplay, $"Unlocking challenge: {challengeData}");
				TrackSpChallengeUnlock(challengeData.GetID());
				saveManager.unlockChallengeSignal?.Dispatch(challengeData); // Could be NULL if SaveManager not initialized, which happens sometimes in the editor
                break;
			default:
				Log.Error(LogGroups.Gameplay, $"Multiple matches ({foundChallengeDatas.Count}) when trying to unlock challenge: {challengeNameToUnlock}");
				foreach (var matchingChallenge in foundChallengeDatas)
				{
					Log.Info(LogGroups.Gameplay, $"Matching challenge: {matchingChallenge}");
				}
				break;
		}
	}

	/// <summary>
	/// Mirrors Cheat_UnlockChallengeByName, using the same matching rules. A single match is
	/// removed from unlockedSPChallenges and announced through lockChallengeSignal.
	/// </summary>
	public void Cheat_LockChallengeByName(SaveManager saveManager, string challengeNameToLock)
	{
		var foundChallengeDatas = new List<SpChallengeData>();
		foreach (var challengeData in saveManager.GetBalanceData().GetSpChallenges())
		{
			if (challengeData.name.ToLower().Contains(challengeNameToLock.ToLower()) || challengeData.Cheat_GetNameEnglish().ToLower().Contains(challengeNameToLock.ToLower()))
			{
				foundChallengeDatas.Add(challengeData);
			}
		}
        foreach (var challengeData in saveManager.GetBalanceData().GetSpChallengesEchoes())
        {
			if (challengeData.name.ToLower().Contains(challengeNameToLock.ToLower()) || challengeData.Cheat_GetNameEnglish().ToLower().Contains(challengeNameToLock.ToLower()))
			{
				foundChallengeDatas.Add(challengeData);
			}
        }
        switch (foundChallengeDatas.Count)
		{
			case 0:
				Log.Info(LogGroups.Gameplay, "Could not find challenge with given name to lock: " + challengeNameToLock);
				break;
			case 1:
				var challengeData = foundChallengeDatas[0];
				Log.Info(LogGroups.Gameplay, $"Locking challenge: {challengeData}");
				TrackSpChallengeLock(challengeData.GetID());
				saveManager.lockChallengeSignal?.Dispatch(challengeData); // Could be NULL if SaveManager not initialized, which happens sometimes in the editor
				break;
			default:
				Log.Error(LogGroups.Gameplay, $"Multiple matches ({foundChallengeDatas.Count}) when trying to unlock challenge: {challengeNameToLock}");
				foreach (var matchingChallenge in foundChallengeDatas)
				{
					Log.Info(LogGroups.Gameplay, $"Matching challenge: {matchingChallenge}");
				}
				break;
		}
	}

	/// <summary>
	/// Covers only SpChallenges, TrueFinalBoss and Crew. Other UnlockedFeature values are
	/// unaffected, and Cheat_LockAllFeatures reverses the same three.
	/// </summary>
	public void Cheat_UnlockAllFeatures()
	{
		UnlockFeature(UnlockedFeature.SpChallenges);
		UnlockFeature(UnlockedFeature.TrueFinalBoss);
		UnlockFeature(UnlockedFeature.Crew);
	}
	public void Cheat_LockAllFeatures()
	{
		Cheat_LockFeature(UnlockedFeature.SpChallenges);
		Cheat_LockFeature(UnlockedFeature.TrueFinalBoss);
		Cheat_LockFeature(UnlockedFeature.Crew);
	}

	public bool HasDiscoveredCard(CardData cardData)
	{
		return discoveredCardIDs.Contains(cardData?.GetID());
	}

	/// <summary>
	/// The ID is added before the shared cards are visited. If shared cards point back at each
	/// other, the HasDiscoveredCard check stops the recursion instead of looping.
	/// </summary>
	public void MarkCardDiscovered(CardData cardData)
	{
		if (cardData != null && !HasDiscoveredCard(cardData))
		{
			Log.Info(LogGroups.Compendium, $"Discovered card: {cardData.GetName()} [{cardData.GetID()}]");

			discoveredCardIDs.Add(cardData.GetID());
			CardDiscoveredSignal.Dispatch();

			// Each shared card goes through this same overload, so the cascade also reaches cards
			// that are shared from shared cards.
			foreach (var sharedCard in cardData.GetSharedDiscoveryCards())
			{
				MarkCardDiscovered(sharedCard);
			}
				
			SetDirty();
		}
	}

	public bool HasDiscoveredCard(string cardID)
	{
		return discoveredCardIDs.Contains(cardID);
	}

	/// <summary>
	/// Unlike the CardData overload, this one does not cascade to shared discovery cards.
	/// </summary>
	public void MarkCardDiscovered(string cardID)
	{
		if (!discoveredCardIDs.Contains(cardID))
		{
			Log.Info(LogGroups.Compendium, $"Discovered card: {cardID}");

			discoveredCardIDs.Add(cardID);
			CardDiscoveredSignal.Dispatch();
			SetDirty();
		}
	}

	public bool HasDiscoveredRelic(RelicData relicData)
	{
		return discoveredRelicIDs.Contains(relicData?.GetID());
	}

	/// <summary>
	/// Null relic data is ignored. The signal fires only on the first discovery of each relic ID.
	/// </summary>
	public void MarkRelicDiscovered(RelicData relicData)
	{
		if (relicData != null && !HasDiscoveredRelic(relicData))
		{
			Log.Info(LogGroups.Compendium, $"Discovered blessing: {relicData.GetName()} [{relicData.GetID()}]");

			discoveredRelicIDs.Add(relicData.GetID());
			RelicDiscoveredSignal.Dispatch();
			SetDirty();
		}
	}

	public bool HasDiscoveredChampionUpgrade(CardUpgradeData upgradeData)
	{
		return discoveredChampionUpgradeIDs.Contains(upgradeData?.GetID());
	}
	
	/// <summary>
	/// Records the upgrade ID only and dispatches no signal, unlike card and relic discovery.
	/// </summary>
	public void MarkChampionUpgradeDiscovered(CardUpgradeData upgradeData)
	{
		if (upgradeData != null && !HasDiscoveredChampionUpgrade(upgradeData))
		{
			Log.Info(LogGroups.Compendium, $"Discovered champion upgrade: {upgradeData.GetUpgradeTitleKey()} [{upgradeData.GetID()}]");

			discoveredChampionUpgradeIDs.Add(upgradeData.GetID());
			SetDirty();
		}
	}

	public void Cheat_ClearAllDiscoveredCharacters()
	{
		discoveredCharacters.Clear();
		SetDirty();
	}

	/// <summary>
	/// A null argument logs a warning and changes nothing. A character that was already discovered
	/// is left as it is, so each ID appears at most once in discoveredCharacters.
	/// </summary>
	public void MarkCharacterDiscovered(CharacterData characterData)
	{
		if (characterData == null)
		{
			Log.Warning(LogGroups.Compendium, "Null characterData passed in to MarkCharacterDiscovered");
			return;
		}

		var characterDataId = characterData.GetID();

		if (!TryGetDiscoveredCharacterData(characterDataId, out var discoveredCharacterData))
		{
			Log.Info(LogGroups.Compendium, $"Discovered character: {characterData.Cheat_GetNameEnglish()} [{characterDataId}]");

			discoveredCharacterData = new DiscoveredCharacterData { characterDataId = characterDataId };

			discoveredCharacters.Add(discoveredCharacterData);
			SetDirty();
		}
	}

	public bool TryGetDiscoveredCharacterData(string characterDataId, out DiscoveredCharacterData value)
	{
		value = discoveredCharacters.FirstOrDefault(c => c.characterDataId == characterDataId);
		return value != null;
	}

	public List<string> GetRecentSharecodes()
	{
		return recentSharecodes;
	}

	/// <summary>
	/// Moves an existing code to the front instead of duplicating it, then trims the list. The save
	/// manager is told about both the new file to create and the dropped codes to delete, and this
	/// method does not wait for it.
	/// </summary>
	public void AddRecentSharecode(string sharecode, SaveManager saveManager)
	{
		// remove sharecode if it exists so that the new sharecode will be added to the front
		recentSharecodes.Remove(sharecode);
		recentSharecodes.Insert(0, sharecode);

		// Trim off old recent sharecodes that won't fit anymore
		var recentSharecodesToDelete = new List<string>();
		// For example, with five codes stored and a new sixth inserted at index 0, the oldest code
		// (now at index 5) is dropped.
		if (recentSharecodes.Count > MAX_RECENT_SHARECODES)
		{
			// Walks from the end so that RemoveAt does not shift indices that are still to be
			// visited.
			for (int i = recentSharecodes.Count - 1; i >= MAX_RECENT_SHARECODES; i--)
			{
				// Note which files need deletion
				recentSharecodesToDelete.Add(recentSharecodes[i]);
				// Clear the saveManager in-memory info
				saveManager.ClearSharecodeSaveData(recentSharecodes[i]);
				// Remove it from metasave
				recentSharecodes.RemoveAt(i);
			}
		}

		// Kick off async operations
		saveManager.StartCreatingAndDeletingShareSaveFiles(sharecode, recentSharecodesToDelete);

		SetDirty();
	}

	public void RemoveRecentSharecode(string sharecode)
	{
		if (recentSharecodes.Contains(sharecode))
		{
			recentSharecodes.Remove(sharecode);
			SetDirty();
		}
	}

	/// <summary>
	/// For example, with a stored value of 11, this returns 10 by default and 11 with
	/// includePostMaxLevelVictory. A stored value below the cap is returned unchanged.
	/// </summary>
	public int GetMaxAscensionLevel(bool includePostMaxLevelVictory = false)
	{
		int overLevel = includePostMaxLevelVictory ? MAX_ASCENSION_LEVEL + 1 : MAX_ASCENSION_LEVEL;

		return Math.Min(maxAscensionLevel, overLevel);
	}
	public int GetCurrentAscensionLevel()
	{
		return currentAscensionLevel;
	}
	/// <summary>
	/// Floors the stored tier at 1, so an unset or zero tier reads as tier 1.
	/// </summary>
	public int GetCurrentRegionRunDifficultyTier()
	{
		return Mathf.Max( 1, currentRegionRunDifficultyTier);
	}

	public string GetSpChallengeId()
	{
		return lastSpChallengeId;
	}

	public void SetSpChallengeId(string spChallengeId)
	{
		SetValueAndDirty(ref lastSpChallengeId, spChallengeId);
	}

	/// <summary>
	/// Raises the stored cap by one, up to MAX_ASCENSION_LEVEL + 1, and selects the new level as
	/// the current one. It also queues a CovenantRank checklist change from the old cap to the new
	/// stored value.
	/// </summary>
	public void IncreaseMaxAscensionLevel()
	{
		int prevMaxAscensionLevel = maxAscensionLevel;
		int newMaxAscensionLevel = Mathf.Min(maxAscensionLevel + 1, MAX_ASCENSION_LEVEL + 1);

		// Demo builds hold the cap at 1, so in those builds repeated wins stop raising it past
		// that.
		if (CoreUtil.IsDemoBuild() || CoreUtil.IsPaxDemoBuild())
		{
			newMaxAscensionLevel = Mathf.Min(newMaxAscensionLevel, 1);
		}

		SetValueAndDirty(ref maxAscensionLevel, newMaxAscensionLevel);

		// The current level is synced only when the cap actually rose. At the top, the cap goes
		// from 10 to 11 while the current level becomes the capped 10.
		if (maxAscensionLevel > prevMaxAscensionLevel)
		{
			// The max ascension was increased, so we'll also set the current ascension level to the new max
			currentAscensionLevel = GetMaxAscensionLevel(false);

			SetDirty();

			// Save off the ascension data for showing the user a notification later
			checklistChangesToShow.Add(new ChecklistChangeData
			{
				feature = ChecklistFeature.CovenantRank,
				oldValue = prevMaxAscensionLevel,
				newValue = maxAscensionLevel
			});
		}
	}

	/// <summary>
	/// Clamps between 0 and the stored maxAscensionLevel.
	/// </summary>
	public void SetCurrentAscensionLevel(int level)
	{
		SetValueAndDirty(ref currentAscensionLevel, Mathf.Clamp(level, INITIAL_ASCENSION_LEVEL, maxAscensionLevel));
	}

	public void SetRegionRunDifficultyTier(int tier)
	{
		SetValueAndDirty(ref currentRegionRunDifficultyTier, tier);
	}

	public void Cheat_SetMaxAscension(int level)
	{
		SetValueAndDirty(ref maxAscensionLevel, Mathf.Clamp(level, INITIAL_MAX_ASCENSION_LEVEL, MAX_ASCENSION_LEVEL));
	}

	/// <summary>
	/// Cards built by merging are skipped, because they stand for several masterable sources and
	/// have no single mastery ID.
	/// </summary>
	public void TrackCardWinMastery(CardState card, AllGameData allGameData)
	{
		string cardDataId = card.GetMasteryCardDataID();
		var cardData = allGameData.FindCardData(cardDataId);

		if (card.GetCardStateModifiers().HasMergedCards())
		{
			// typically used for mastery we look the card's unique cardata ids
			// however, cards created through merging may represent multiple previously unique masterable cardata (eg too or more enchantments were merged)
			return;
		}

		// Only the first win that counts for a mastery ID reaches here. Later wins with the same
		// card add no checklist entry and no pending unlock.
		if (TryTrackCardMastery(cardData, card, wonCardIDs, sharedMasteryIDs, allGameData))
		{
			// This is the first time this card counts towards mastery.

			if ((cardData != null) && cardData.ShouldCountTowardsMastery())
			{
				IncrementNewlyMasteredCardsCount(card.GetLinkedClassID(), cardData.GetRequiredDLC(), ChecklistFeature.CardsMastered, allGameData.GetAllCardData());
			}

			// Whether or not it's "counted toward mastery" and shown in the CardChecklist, it gets to show in the Unlocked Cards list in CrewChecklistUI
			AddPendingUnlock(UnlockedFeature.CardMastery, cardDataId);
		}
	}

	/// <summary>
	/// Returns false for null inputs, for IDs already in masteryCardIds, and for cards that do not
	/// count towards mastery. Otherwise it adds the ID, sets Dirty and returns true.
	/// </summary>
	private bool TryTrackCardMastery(CardData cardData, CardState cardState, List<string> masteryCardIds, HashSet<string> sharedMasteryCardIds, AllGameData allGameData)
	{
		if (cardData == null || cardState == null || masteryCardIds == null || sharedMasteryCardIds == null)
			return false;

		string masteryCardId = cardState.GetMasteryCardDataID();
		if (!masteryCardIds.Contains(masteryCardId) && cardData.ShouldCountTowardsMastery())
		{
			// If it wasn't already in our won card list for mastery counting, add it.
			masteryCardIds.Add(masteryCardId);

			// also track any shared mastery cards (that are stored as different card data than the card with the card pool)
			if (cardState.GetSharedMasteryCards() != null)
			{
				foreach (CardData sharedCardData in cardState.GetSharedMasteryCards())
				{
					// Shared cards that count towards mastery themselves go into the main won
					// list. The rest go into the shared set, so HasWonRunWithCard still reports
					// them as mastered.
					ICollection<string> listToAddTo = !sharedCardData.ShouldCountTowardsMastery() ? sharedMasteryCardIds : masteryCardIds;
					if (!listToAddTo.Contains(sharedCardData.GetMasteryCardDataID())) // Make sure it's not already in the list
						listToAddTo.Add(sharedCardData.GetMasteryCardDataID());
				}
			}
			else
			{
				Log.Warning(LogGroups.Save, $"Trying to TrackCardWin for a card where GetSharedMasteryCards() is null. This probably means it has not had its CardData loaded.");
			}

			SetDirty();
			return true;
		}

		return false;
	}

	public void Cheat_ClearAllCardMastery()
	{
		wonCardIDs.Clear();
		sharedMasteryIDs.Clear();
		SetDirty();
	}

	/// <summary>
	/// Merges all cards mastered during the session for one class into a single pending checklist
	/// entry of the same feature, by increasing its newValue. Only the first card for a class
	/// builds a new entry.
	/// </summary>
	private void IncrementNewlyMasteredCardsCount(string classId, DLC dlc, ChecklistFeature masteryFeature, IReadOnlyList<CardData> allCards)
	{
		// Check if there's already an entry in our "pending" changes, and if so simply increase the count
		foreach (var changeData in checklistChangesToShow)
		{
			bool shouldMerge = changeData.mainClassId == classId;

			if (changeData.feature == masteryFeature && shouldMerge)
			{
				changeData.newValue++;
				return;
			}
		}

		// wonCardIDs already includes the new card at this point, so the count is the new total.
		// For example, a class with 7 mastered cards before this win reads 8 here, giving oldValue
		// 7 and newValue 8. A second card in the same session then raises the merged entry to 9.
		int masteredCards = GetClassCardCollectionData(classId, allCards).masteredCards;

		// No entry was found, so create a new one.
		checklistChangesToShow.Add(new ChecklistChangeData
		{
			feature = masteryFeature,
			mainClassId = classId,
			oldValue = masteredCards - 1,
			newValue = masteredCards,
			dlc = dlc,
		});
	}

	/// <summary>
	/// A merged card counts as Mastered when any of its source cards is mastered, and as None
	/// otherwise.
	/// </summary>
	public CardUI.MasteryType GetMastery(SaveManager saveManager, CardState card)
	{
		if (card.GetCardStateModifiers().HasMergedCards())
		{
			// A pooled list that the using declaration returns to the pool when the method exits.
			using var list = GenericPools.GetList(out List<string> mergedCardSourceCardDataIds);
			card.GetCardStateModifiers().GetMergeCardMasteryIds(saveManager, mergedCardSourceCardDataIds);
			foreach (var mergedCardId in mergedCardSourceCardDataIds)
			{
				if (GetMastery(mergedCardId) == CardUI.MasteryType.Mastered)
					return CardUI.MasteryType.Mastered;
			}

			return CardUI.MasteryType.None; 
		}
		else
		{
			return GetMastery(card.GetMasteryCardDataID());
		}
	}

	public CardUI.MasteryType GetMastery(CardData card)
	{
		return GetMastery(card.GetMasteryCardDataID());
	}

	private CardUI.MasteryType GetMastery(string cardDataId)
	{
		if (HasWonRunWithCard(cardDataId))
			return CardUI.MasteryType.Mastered;

		return CardUI.MasteryType.None;
	}

	private bool HasWonRunWithCard(string cardDataID)
	{
		// Any card that has ever been kept in a deck for a won run counts toward mastery - even if it's transformed or upgraded,
		// so this may be the id of a card that's no longer in the deck.
		return wonCardIDs.Contains(cardDataID) || sharedMasteryIDs.Contains(cardDataID);
	}

	public bool HasUnlockedSpChallenge(string id)
	{
		return unlockedSPChallenges.Contains(id);
	}

	public int GetUnlockedSpChallengeCount()
	{
		return unlockedSPChallenges.Count;
	}

	/// <summary>
	/// Returns the most recently unlocked challenge, because TrackSpChallengeUnlock appends.
	/// Returns an empty string when none is unlocked.
	/// </summary>
	public string GetLatestUnlockedSpChallenge()
	{
		if (unlockedSPChallenges.Count > 0)
		{
			return unlockedSPChallenges[unlockedSPChallenges.Count - 1];
		}
		else
		{
			return string.Empty;
		}
	}

	public bool HasCompletedSpChallenge(string id)
	{
		return completedSPChallenges.Contains(id);
	}

	public int GetCompletedSpChallengeCount()
	{
		return completedSPChallenges.Count;
	}

	/// <summary>
	/// Returns 0 when no counted cards exist, to avoid dividing by zero. For example, 8 mastered
	/// out of 20 cards gives 0.4.
	/// </summary>
	public float GetClassCardWinPercentage(string classId, IReadOnlyList<CardData> allCards)
	{
		var collectionData = GetClassCardCollectionData(classId, allCards);

		if (collectionData.totalCards <= 0)
			return 0;

		return (float) collectionData.masteredCards / collectionData.totalCards;
	}

	/// <summary>
	/// The three buckets do not overlap, so masteredCards + discoveredCards + undiscoveredCards
	/// equals totalCards.
	/// </summary>
	public struct CardCollectionData
	{
		public int masteredCards;
		public int discoveredCards;
		public int undiscoveredCards;
		public int totalCards;
	}

	/// <summary>
	/// Counts only non-null, non-archived cards that count towards mastery, belong to the class
	/// and, when dlcFilter is given, require that DLC.
	/// </summary>
	public CardCollectionData GetClassCardCollectionData(string classId, IReadOnlyList<CardData> allCards, DLC? dlcFilter = null)
	{
		var cardData = new CardCollectionData();

		foreach (var cardPoolCardData in allCards)
		{
			// If the card prefab still exists but the CardData has been deleted, just ignore the prefab
			if (cardPoolCardData == null)
				continue;

			if (cardPoolCardData.IsArchived) 
				continue; // Don't count Archived cards towards total card count
			
			bool countsTowardMastery = cardPoolCardData.ShouldCountTowardsMastery();
			bool sameClass = cardPoolCardData.GetLinkedClassID() == classId;
			bool matchesDlc = !dlcFilter.HasValue || cardPoolCardData.GetRequiredDLC() == dlcFilter.Value;
			if (countsTowardMastery && sameClass && matchesDlc)
			{
				cardData.totalCards++;
				// Mastery is checked before discovery, so a mastered card is never also counted as
				// discovered.
				if (GetMastery(cardPoolCardData) != CardUI.MasteryType.None)
				{
					cardData.masteredCards++;
				}
				else if (HasDiscoveredCard(cardPoolCardData))
				{
					cardData.discoveredCards++;
				}
				else
				{
					cardData.undiscoveredCards++;
				}
			}
		}

		return cardData;
	}

	/// <summary>
	/// Challenge IDs are days in the form yyyyMMdd. An ID for the day right after lastChallengeId
	/// extends the streak. A later gap resets the streak to 0 before this completion is counted as
	/// 1.
	/// </summary>
	public void TrackDailyChallengeCompleted(string currentDailyChallengeId, int dailyChallengeAscensionLevel)
	{
		var challengeDateSuccess = DateTime.TryParseExact(currentDailyChallengeId, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var challengeDate);
		var lastChallengeDateSuccess = DateTime.TryParseExact(dailyChallengeRunStreak.lastChallengeId, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastChallengeDate);

		// This branch is taken when either ID fails to parse, which includes a streak whose
		// lastChallengeId was never set. The bucket comes from the challenge's ascension level,
		// and the length restarts so this completion counts as 1.
		if (!lastChallengeDateSuccess || !challengeDateSuccess)
		{
			// error parsing dates
			dailyChallengeRunStreak.bucketStartLevel = GetWinStreakBucketStartLevel(dailyChallengeAscensionLevel);
			dailyChallengeRunStreak.currentLength = 0;
		}
		else
		{
			// A second completion on the same day changes nothing but the display flag, so the
			// streak length is not counted twice.
			if (challengeDate.Date == lastChallengeDate.Date)
			{
				// same challenge day
			   // don't show anything since you already viewed it today and solved it today
				dailyChallengeRunStreak.shouldShow = false;
				SetDirty();
				return;
			}
			else if (challengeDate.Date != lastChallengeDate.AddDays(1).Date)
			{
				// gap in time did not solve it yesterday
				// reset streak
				dailyChallengeRunStreak.currentLength = 0;
			}
		}

		// Every path except the same-day return reaches here. bestLength follows the current
		// length whenever that length exceeds it.
		dailyChallengeRunStreak.lastChallengeId = currentDailyChallengeId;
		dailyChallengeRunStreak.currentLength++;
		dailyChallengeRunStreak.shouldShow = true;

		if (dailyChallengeRunStreak.currentLength > dailyChallengeRunStreak.bestLength)
		{
			dailyChallengeRunStreak.bestLength = dailyChallengeRunStreak.currentLength;
		}

		SetDirty();
	}

	/// <summary>
	/// Applies a winning run to each progress system in turn, with each step gated by what the run
	/// type allows: streaks, per-class stats, logbook combination counters, card mastery, covenant
	/// progression and single-player challenge completion. Returns true only when the covenant cap
	/// rose to a new selectable level.
	/// </summary>
	public bool TrackClassVictory(RunType runType, bool isFtue, bool isTfbVictory, string pyreHeartCharacterId, string mainClassId, string subClassId, int ascensionLevel, int mainChampionIndex, string spChallengeId,
		int score, bool isMaxCovenantRandomRandomRandom, bool isClean, List<CardState> deckState, List<CardState> additionalMasteryCards, AllGameData allGameData, BalanceData balanceData)
	{
		// The regular streak always grows on a win. The TFB streak grows only on a TFB victory and
		// is otherwise reset for this level's bucket.
		if (RunTypeUtil.AllowWinStreak(runType))
		{
			TrackClassVictory_IncreaseWinStreak(ascensionLevel, false);

			if(isTfbVictory)
			{
				TrackClassVictory_IncreaseWinStreak(ascensionLevel, true);

				// A clean win raises both the clean and the plain max-covenant random streaks. A
				// win that is not clean raises the plain streak and resets the clean one.
				if (isMaxCovenantRandomRandomRandom)
				{
					TrackTrueFinalBossMaxAscensionRandomVictory_IncreaseWinStreak(isClean);

					if (isClean)
					{
						// clean winning is always additive because you will also be marked as a winner
						TrackTrueFinalBossMaxAscensionRandomVictory_IncreaseWinStreak(false);
					}
					else
					{
						// not a clean victory, so the clean streak is reset
						ResetWinStreakForTrueFinalBossMaxAscensionRandom(true);
					}
				}
			}
			else
			{
				ResetWinStreak(ascensionLevel, true);
			}
		}

		// This is for the train, tracking which classes have been won with
		if (RunTypeUtil.AllowPlayerStats(runType))
		{
			// Stats are keyed by the main class only and created on first use. winCount always
			// increases, while the ascension level and the score only ever move upward.
			var classStat = classStats.Find(d => d.classId == mainClassId);
			if (classStat == null)
			{
				classStat = new ClassStats { classId = mainClassId };
				classStats.Add(classStat);
			}

			classStat.winCount++;
			if (ascensionLevel > classStat.maxAscensionLevel)
			{
				classStat.maxAscensionLevel = ascensionLevel;
			}
			if (score > classStat.maxScore)
			{
				classStat.maxScore = score;
			}
		}

		// Used for Logbook unlock criteria
		if (RunTypeUtil.AllowLogbookVictory(runType))
		{
			TrackClassCombinationWin(mainClassId, subClassId, ascensionLevel, mainChampionIndex, isTfbVictory);
			SetTrackedWonWithValue(runType, TrackedWonWithType.WhichPyreHeartsWonWith, pyreHeartCharacterId, ascensionLevel);

			// Each counter is moved by the difference between its stored value and a freshly
			// computed total, so it ends equal to the total unless IncrementTrackedValue returns
			// early or caps it. For example, stored 4 with 5 winning combinations now gives +1.
			int count = GetTrackedValue(TrackedValue.WinWithAllClassCombos);
			int num = GetNumWinningClassCombinations(mustHaveWonAtMaxCovenant:false);
			if (num != count)
			{
				IncrementTrackedValue(runType, isFtue, TrackedValue.WinWithAllClassCombos, num - count);
			}
			count = GetTrackedValue(TrackedValue.WinWithAllClassCombosAtMaxCovenant);
			num = GetNumWinningClassCombinations(mustHaveWonAtMaxCovenant: true);
			if (num != count)
			{
				IncrementTrackedValue(runType, isFtue, TrackedValue.WinWithAllClassCombosAtMaxCovenant, num - count);
			}
			count = GetTrackedValue(TrackedValue.DefeatTfbWithAllClassCombosAtMaxCovenant);
			num = GetNumWinningClassCombinations(true,true);
            if (num != count)
			{
				IncrementTrackedValue(runType, isFtue, TrackedValue.DefeatTfbWithAllClassCombosAtMaxCovenant, num - count);
				
			}

			// Class level is not changed here, but the count is resynced on every victory so that
			// levels gained elsewhere are picked up.
			count = GetTrackedValue(TrackedValue.AllClassesAtMaxLevel);
			num = GetNumClassesAtLevel( balanceData.GetMaximumClassLevel());
            if (num != count)
			{
				IncrementTrackedValue(runType, isFtue, TrackedValue.AllClassesAtMaxLevel, num - count);

			}

			count = GetTrackedValue(TrackedValue.WinWithAllClassesAtMaxCovenant);
			num = GetNumWinningClasses(mustHaveWonAtMaxCovenant: true);
			if (num != count)
			{
				IncrementTrackedValue(runType, isFtue, TrackedValue.WinWithAllClassesAtMaxCovenant, num - count);
			}
		}

		// Cards earn mastery
		MasterCards(runType, ascensionLevel, deckState, additionalMasteryCards, allGameData);

		// Increase ascension when you win at max + check for new covenant unlocks
		bool didIncreaseAscension = TrackClassVictory_IncreaseMaxAscensionLevel(runType, ascensionLevel, allGameData);

		// SP Challenge tracking
		if (runType == RunType.MalickaChallenge && !string.IsNullOrEmpty(spChallengeId) && !completedSPChallenges.Contains(spChallengeId))
		{
			// A challenge is recorded on its first win only. Later wins add nothing, even at a
			// higher ascension level.
			completedSPChallenges.Add(spChallengeId);
			SetTrackedWonWithValue(runType, TrackedWonWithType.WhichChallengesWon, spChallengeId, ascensionLevel);
		}

		SetDirty();


		return didIncreaseAscension;
	}
	/// <summary>
	/// Progress happens only when the run was at the current selectable cap. For example, a win at
	/// 3 with cap 3 raises the cap to 4, queues a Covenant pending unlock for level 4 (when
	/// covenant data exists) and returns true. A win at 10 stores 11, but the readable cap stays
	/// 10, so no unlock is queued and it returns false.
	/// </summary>
	private bool TrackClassVictory_IncreaseMaxAscensionLevel(RunType runType, int ascensionLevel, AllGameData allGameData)
	{
        bool didIncreaseAscension = false;

        if (RunTypeUtil.AllowCovenantProgression(runType))
        {
            if (ascensionLevel == GetMaxAscensionLevel(false))
            {
                int previousMaxAscension = GetMaxAscensionLevel(false);

                // Increase the max Covenant/ascension level
                IncreaseMaxAscensionLevel();

                // Add a pending unlock for each new Covenant level we've reached
                int currentMaxAscension = GetMaxAscensionLevel(false);
				didIncreaseAscension = currentMaxAscension > previousMaxAscension;

                // The loop runs over each newly reachable level. With a single step per call, that
                // is at most one level.
                for (int i = previousMaxAscension + 1; i <= currentMaxAscension; i++)
                {
                    var covenantLevelData = allGameData.GetAscensionCovenantForLevel(i);
                    if (covenantLevelData != null)
                    {
                        AddPendingUnlock(UnlockedFeature.Covenant, covenantLevelData.GetID());
                    }
                }
            }
        }
        return didIncreaseAscension;
    }

	/// <summary>
	/// The level's bucket is created on demand. Beating the best streak for that bucket queues a
	/// BestWinStreak checklist change with the old and new lengths. This method does not call
	/// SetDirty; TrackClassVictory does so at its end.
	/// </summary>
	void TrackClassVictory_IncreaseWinStreak(int ascensionLevel, bool trueFinalBossStreak)
	{
		WinStreak currentRunStreak = GetCurrentWinStreakForLevel(ascensionLevel, trueFinalBossStreak, true);
		if (currentRunStreak != null)
		{
			// Increase this Win Streak count
			currentRunStreak.length++;

			// Check if best run streak needs updating for this bucket
			WinStreak bestRunStreak = GetWinStreakForLevel(GetBestWinStreaks(trueFinalBossStreak), ascensionLevel, true);
			if (bestRunStreak != null)
			{
				if (currentRunStreak.length > bestRunStreak.length)
				{
					int oldBestLength = bestRunStreak.length;
					bestRunStreak.length = currentRunStreak.length;

					checklistChangesToShow.Add(new ChecklistChangeData
					{
						feature = ChecklistFeature.BestWinStreak,
						level = bestRunStreak.bucketStartLevel,
						oldValue = oldBestLength,
						newValue = bestRunStreak.length,
						isTfbVictory = trueFinalBossStreak
					});
				}
			}
		}
	}

	/// <summary>
	/// Both max-covenant random streaks live in bucket 10, because they are looked up with
	/// MAX_ASCENSION_LEVEL. Unlike regular streaks, a new best here adds no checklist entry.
	/// </summary>
	void TrackTrueFinalBossMaxAscensionRandomVictory_IncreaseWinStreak(bool isClean)
	{
		WinStreak currentRunStreak = GetCurrentWinStreakForTrueFinalBossMaxAscensionRandom(isClean, true);
		if (currentRunStreak != null)
		{
			// Increase this Win Streak count
			currentRunStreak.length++;

			// Check if best run streak needs updating for this bucket
			WinStreak bestRunStreak = GetWinStreakForLevel(GetBestMaxAscensionTrueFinalBossWinStreaks(isClean), MAX_ASCENSION_LEVEL, true);
			if (bestRunStreak != null)
			{
				if (currentRunStreak.length > bestRunStreak.length)
				{
					bestRunStreak.length = currentRunStreak.length;
				}
			}
		}
	}

	/// <summary>
	/// Endless runs leave all streaks untouched. A TFB loss keeps the regular streak, because the
	/// regular run was already won. Every other loss resets both the regular and the TFB streak for
	/// the level's bucket, plus both max-covenant random streaks when that mode applies.
	/// </summary>
	public void TrackClassDefeat(RunType runType, string mainClassId, string subClassId, int mainChampionIndex, bool isTfbLoss, bool isEndlessRun, int ascensionLevel, bool isMaxCovenantRandomRandomRandom, 
		bool isClean, IReadOnlyList<CardState> deckState, IReadOnlyList<CardState> additionalMasteryCards, AllGameData allGameData)
	{
		// Used for Streak tracking
		if (RunTypeUtil.AllowWinStreak(runType))
		{
			if(!isEndlessRun)
			{
				if (!isTfbLoss)
				{
					ResetWinStreak(ascensionLevel, false);
				}

				// reset the TFB streak for this level
				ResetWinStreak(ascensionLevel, true);

				if (isMaxCovenantRandomRandomRandom)
				{
					ResetWinStreakForTrueFinalBossMaxAscensionRandom(true);

					ResetWinStreakForTrueFinalBossMaxAscensionRandom(false);
				}
			}
		}

		// Losing at the true final boss still counts toward progression
		if (isTfbLoss)
		{
			// Cards still earn mastery
			MasterCards(runType, ascensionLevel, deckState, additionalMasteryCards, allGameData);

			// Keep moving the covenant bar forward even when you lose at final boss
			TrackClassVictory_IncreaseMaxAscensionLevel(runType, ascensionLevel, allGameData);

			// The combination is recorded with isTfbVictory false, so a TFB loss can improve the
			// ascension record but cannot set the TFB flag.
			if (RunTypeUtil.AllowLogbookVictory(runType))
			{
				// Track the class combination for logbook progress
				TrackClassCombinationWin(mainClassId, subClassId, ascensionLevel, mainChampionIndex, false);
			}

			// The regular streak was not reset above for a TFB loss, so here it grows as it would
			// for a win.
			if (RunTypeUtil.AllowWinStreak(runType))
			{
				// The regular run was won before the true final boss
				TrackClassVictory_IncreaseWinStreak(ascensionLevel, false);
			}
		}
	}

	/// <summary>
	/// Joins the deck with the extra mastery cards into one list, then tracks mastery for each card
	/// except those of type Blight and Junk. The run type and ascension level can switch mastery
	/// off entirely.
	/// </summary>
	private void MasterCards(RunType runType, int ascensionLevel, IReadOnlyList<CardState> deckState, IReadOnlyList<CardState> additionalMasteryCards, AllGameData allGameData )
	{
		if (RunTypeUtil.AllowCardMastery(runType, ascensionLevel))
		{
			List<CardState> cards = new List<CardState>();
			cards.AddRange(deckState);
			cards.AddRange(additionalMasteryCards);

			foreach (var cardState in cards)
			{
				if (cardState.GetCardType() != CardType.Blight && cardState.GetCardType() != CardType.Junk)
				{
					TrackCardWinMastery(cardState, allGameData);
				}
			}
		}
	}

	public void TrackEndlessClassLoss(string mainClassId, int battlesWon)
	{
		TrackMainClassEndlessBattlesWon(mainClassId, battlesWon);
	}

	/// <summary>
	/// DLC.None means base content and is always true. Other DLCs need both platform installation
	/// and the player's enabled setting.
	/// </summary>
	public bool IsDlcInstalledAndEnabled(DLC dlc)
	{
		if (dlc == DLC.None)
			return true;

		return AppManager.PlatformServices.IsDlcInstalled(dlc) && IsDlcEnabled(dlc);
    }

	public bool IsDlcEnabled(DLC dlc)
	{
		if (dlc == DLC.None)
			return true;
		
		return alwaysEnabledDlcs.Contains(dlc) || enabledDLCs.Contains(dlc);
	}

	/// <summary>
	/// Lazily yields the always-enabled DLCs first, then the player-enabled ones.
	/// </summary>
	public IEnumerable<DLC> GetEnabledDlcs()
	{
		foreach (DLC alwaysEnabled in alwaysEnabledDlcs)
		{
			yield return alwaysEnabled;
		}
		foreach (DLC enabled in enabledDLCs)
		{
			yield return enabled;
		}
	}

	public void TrackSpChallengeUnlock(string id)
	{
		if (!string.IsNullOrEmpty(id) && !unlockedSPChallenges.Contains(id))
		{
			unlockedSPChallenges.Add(id);
			SetDirty();
		}
	}

    /// <summary>
    /// Removes the first occurrence only. Null or empty IDs, and IDs that are not unlocked, leave
    /// state unchanged.
    /// </summary>
    public void TrackSpChallengeLock(string id)
    {
        if (!string.IsNullOrEmpty(id))
        {
            int exists = unlockedSPChallenges.IndexOf(id);
            if (exists != -1)
            {
				unlockedSPChallenges.RemoveAt(exists);
				SetDirty();
            }
        }
    }

    /// <summary>
    /// Builds the checklist entry up front, with oldValue set to NO_WINS, then either upgrades the
    /// existing record for this exact triple or appends a new one. Champion indices are tracked
    /// separately, so the same class pair can hold two records.
    /// </summary>
    private void TrackClassCombinationWin(string mainClassId, string subClassId, int ascensionLevel, int mainChampionIndex, bool isTfbVictory)
	{
		var checklistChangeData = new ChecklistChangeData
		{
			feature = ChecklistFeature.ClanComboVictory,
			mainClassId = mainClassId,
			subClassId = subClassId,
			oldValue = NO_WINS,
			newValue = ascensionLevel,
			level = mainChampionIndex,
			isTfbVictory = isTfbVictory
		};
		// Takes the best result across all champion indices for the pair. The checklist decision
		// therefore looks at the pair as a whole, while the record update looks at the single
		// champion index.
		int prevAscension = GetClassCombinationWinAscensionLevel(mainClassId, subClassId);
		bool prevIsTfbVictory = GetClassCombinationWinAscensionLevel(mainClassId, subClassId, mainChampionIndex).isTfbVictory;
		// For example, champion 0 won at 5 and champion 1 now wins first at 3: a record is added
		// for champion 1, but no checklist entry is queued. Wins at MAX_ASCENSION_LEVEL always
		// qualify for an entry.
		bool shouldAddChecklistEntry = ascensionLevel > prevAscension || ascensionLevel >= MAX_ASCENSION_LEVEL;

		foreach (var classCombo in wonClassCombinations)
		{
			if (classCombo.classID == mainClassId && classCombo.subclassID == subClassId && classCombo.championIndex == mainChampionIndex )
			{
				// Because && binds tighter than ||, this reads: a higher level, or a first TFB win
				// at max covenant. For example, a record at 10 without TFB, then a TFB win at 10,
				// takes the second branch. A repeat non-TFB win at 10 updates nothing and queues
				// no entry.
				if (ascensionLevel > classCombo.highestAscensionLevel || ascensionLevel >= MAX_ASCENSION_LEVEL && isTfbVictory && ! prevIsTfbVictory )
				{
					if (shouldAddChecklistEntry)
					{
						checklistChangeData.oldValue = classCombo.highestAscensionLevel;
						checklistChangesToShow.Add(checklistChangeData);
					}

					classCombo.highestAscensionLevel = ascensionLevel;
					// The TFB flag is overwritten with this run's value whenever the record is
					// upgraded.
					classCombo.isTfbVictory = isTfbVictory;
					SetDirty();
				}
				return;
			}
		}

		// existing entry not found, must be a new win combo
		wonClassCombinations.Add(new ClassCombination { classID = mainClassId, subclassID = subClassId, highestAscensionLevel = ascensionLevel, championIndex = mainChampionIndex, isTfbVictory = isTfbVictory });
		SetDirty();

		// A new record keeps oldValue at NO_WINS in its checklist entry.
		if (shouldAddChecklistEntry)
		{
			checklistChangesToShow.Add(checklistChangeData);
		}
	}

	public ClassCombinationWinData GetClassCombinationWinAscensionLevel(string mainClassId, string subClassId, int mainChampionIndex)
	{
		foreach (var classCombo in wonClassCombinations)
		{
			if (classCombo.classID == mainClassId && classCombo.subclassID == subClassId && classCombo.championIndex == mainChampionIndex)
			{
				return new ClassCombinationWinData() { highestAscensionLevel = classCombo.highestAscensionLevel, isTfbVictory = classCombo.isTfbVictory };
			}
		}
		return new ClassCombinationWinData() { highestAscensionLevel = NO_WINS, isTfbVictory = false };
	}

	/// <summary>
	/// Returns the highest level reached by any champion index for the pair, or NO_WINS when there
	/// is no record.
	/// </summary>
	public int GetClassCombinationWinAscensionLevel(string mainClassId, string subClassId)
	{
		int ascensionLevel = NO_WINS;

		foreach (var classCombo in wonClassCombinations)
		{
			if (classCombo.classID == mainClassId && classCombo.subclassID == subClassId)
			{
				if (classCombo.highestAscensionLevel > ascensionLevel)
				{
					ascensionLevel = classCombo.highestAscensionLevel;
				}
			}
		}

		return ascensionLevel;
	}

	/// <summary>
	/// Counts distinct class IDs appearing as either main class or subclass, so the pair A/B alone
	/// counts two classes. With mustHaveWonAtMaxCovenant, only records at MAX_ASCENSION_LEVEL or
	/// higher contribute.
	/// </summary>
	public int GetNumWinningClasses(bool mustHaveWonAtMaxCovenant = false)
	{
		using var hashset = GenericPools.GetHashSet(out HashSet<string> classIds);
		foreach (var classCombo in wonClassCombinations)
		{
			if (mustHaveWonAtMaxCovenant && classCombo.highestAscensionLevel < MAX_ASCENSION_LEVEL)
			{
				continue;
			}

			classIds.Add(classCombo.classID);
			classIds.Add(classCombo.subclassID);
		}

		return classIds.Count;
    }

	/// <summary>
	/// Counts records, not distinct pairs, so the two champion indices of one pair count twice. The
	/// filters combine, so (true, true) counts only TFB records at max covenant.
	/// </summary>
	public int GetNumWinningClassCombinations(bool mustHaveWonAtMaxCovenant = false, bool mustBeTfbVictory = false)
	{
        int num = 0;
        foreach (var classCombo in wonClassCombinations)
        {
            if (mustHaveWonAtMaxCovenant && classCombo.highestAscensionLevel < MAX_ASCENSION_LEVEL)
            {
                continue;
            }
			if(  mustBeTfbVictory && ! classCombo.isTfbVictory )
			{
				continue;
			}
			num++;
        }
        return num;
    }

    public int GetMainClassWins(string classId)
	{
		return classStats.Find(d => d.classId == classId)?.winCount ?? 0;
	}

	public int GetNumEndlessBattlesWonByClass(string classId)
	{
		return classStats.Find(d => d.classId == classId)?.endlessBattlesWon ?? 0;
	}

	/// <summary>
	/// Guards the empty case, because Enumerable.Max throws on an empty sequence.
	/// </summary>
	public int GetMaxEndlessBattlesWonOverall()
	{
		if(classStats.Count == 0)
		{
			return 0;
		}

		return classStats.Max(c => c.endlessBattlesWon);
	}

	/// <summary>
	/// Keeps the best endless result per class. A lower battlesWon still creates the stat entry but
	/// does not set Dirty.
	/// </summary>
	private void TrackMainClassEndlessBattlesWon(string classId, int battlesWon)
	{
		var classStat = classStats.Find(d => d.classId == classId);
		if (classStat == null)
		{
			classStat = new ClassStats { classId = classId };
			classStats.Add(classStat);
		}

		if (battlesWon > classStat.endlessBattlesWon)
		{
			classStat.endlessBattlesWon = battlesWon;
			SetDirty();
		}
	}

	/// <summary>
	/// Resets only an existing bucket and never creates one. Levels below the first bucket do
	/// nothing.
	/// </summary>
	public void ResetWinStreak(int ascensionLevel, bool trueFinalBossStreak)
	{
		var existingStreak = GetCurrentWinStreakForLevel(ascensionLevel, trueFinalBossStreak);
		if (existingStreak != null)
		{
			existingStreak.length = 0;
			SetDirty();
		}
	}

	public void ResetWinStreakForTrueFinalBossMaxAscensionRandom(bool isClean)
	{
		var existingStreak = GetCurrentWinStreakForTrueFinalBossMaxAscensionRandom(isClean);
		if (existingStreak != null)
		{
			existingStreak.length = 0;
			SetDirty();
		}
	}

	public List<WinStreak> GetBestWinStreaks(bool trueFinalBossStreak = false)
	{
		return trueFinalBossStreak ? trueFinalBossBestWinStreaks : bestWinStreaks;
	}

	public List<WinStreak> GetBestMaxAscensionTrueFinalBossWinStreaks(bool isClean)
	{
		return isClean ? maxAscensionRandomTrueFinalBossCleanBestWinStreaks : maxAscensionRandomTrueFinalBossBestWinStreaks;
	}

	public DailyChallengeRunStreak GetCurrentDailyChallengeRunStreak()
	{
		return dailyChallengeRunStreak;
	}

	public void SetCurrentDailyChallengeRunStreakShown()
	{
		dailyChallengeRunStreak.shouldShow = false;
		SetDirty();
	}

	/// <summary>
	/// Stamps trueFinalBossStreak on the returned streak, so callers can tell which list it came
	/// from.
	/// </summary>
	public WinStreak GetCurrentWinStreakForLevel(int ascensionLevel, bool trueFinalBossStreak = false, bool createIfMissing = false)
	{
		var streak = trueFinalBossStreak ? GetWinStreakForLevel(trueFinalBossWinStreaks, ascensionLevel, createIfMissing) : GetWinStreakForLevel(winStreaks, ascensionLevel, createIfMissing);
		if (streak != null)
		{
			streak.trueFinalBossStreak = trueFinalBossStreak;
		}

		return streak;
	}

	public WinStreak GetCurrentWinStreakForTrueFinalBossMaxAscensionRandom(bool isClean, bool createIfMissing = false)
	{
		WinStreak streak = null;

		if (isClean)
		{
			streak = GetWinStreakForLevel(maxAscensionRandomTrueFinalBossCleanWinStreaks, MAX_ASCENSION_LEVEL, createIfMissing);
		}
		else
		{
			streak = GetWinStreakForLevel(maxAscensionRandomTrueFinalBossWinStreaks, MAX_ASCENSION_LEVEL, createIfMissing);
		}

		return streak;
	}

	public WinStreak GetBestWinStreakForLevel(int ascensionLevel, bool trueFinalBossStreak = false, bool createIfMissing = false)
	{
		var streak = trueFinalBossStreak ? GetWinStreakForLevel(trueFinalBossBestWinStreaks, ascensionLevel, createIfMissing) : GetWinStreakForLevel(bestWinStreaks, ascensionLevel, createIfMissing);
		if (streak != null)
		{
			streak.trueFinalBossStreak = trueFinalBossStreak;
		}

		return streak;
	}

	public WinStreak GetBestWinStreakForTrueFinalBossMaxAscensionRandom(bool isClean, bool createIfMissing = false)
	{
		WinStreak streak = null;

		if (isClean)
		{
			streak = GetWinStreakForLevel(maxAscensionRandomTrueFinalBossCleanBestWinStreaks, MAX_ASCENSION_LEVEL, createIfMissing);
		}
		else
		{
			streak = GetWinStreakForLevel(maxAscensionRandomTrueFinalBossBestWinStreaks, MAX_ASCENSION_LEVEL, createIfMissing);
		}

		return streak;
	}

	public List<ClassStats> GetClassStats()
	{
		return classStats;
	}

	/// <summary>
	/// Maps the level to its bucket, then searches the list for it. For example, level 7 maps to
	/// bucket 1, and with createIfMissing a missing bucket-1 streak is appended and returned. A new
	/// streak created here does not set Dirty on its own.
	/// </summary>
	static WinStreak GetWinStreakForLevel(List<WinStreak> list, int ascensionLevel, bool createIfMissing = false)
	{
		// convert levels to buckets
		int bucketStartLevel = GetWinStreakBucketStartLevel(ascensionLevel);

		if (bucketStartLevel == NO_WINSTREAK_BUCKET)
		{
			return null;
		}

		// see if we already have a match
		foreach (var existingWinStreak in list)
		{
			if (existingWinStreak.bucketStartLevel == bucketStartLevel)
			{
				return existingWinStreak;
			}
		}

		// create a new bucket if desired
		if (createIfMissing)
		{
			var newStreak = new WinStreak() { bucketStartLevel = bucketStartLevel};
			list.Add(newStreak);
			return newStreak;
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// For example, level 12 returns 10, level 4 returns 1, and level 0 returns
	/// NO_WINSTREAK_BUCKET.
	/// </summary>
	static int GetWinStreakBucketStartLevel(int level)
	{
		for (int i = WINSTREAK_BUCKET_START_LEVELS.Count - 1; i >= 0; --i)
		{
			if (level >= WINSTREAK_BUCKET_START_LEVELS[i])
			{
				return WINSTREAK_BUCKET_START_LEVELS[i];
			}
		}

		return NO_WINSTREAK_BUCKET;
	}

	/// <summary>
	/// Records the won-with entry at the stored maxAscensionLevel and makes sure the challenge is
	/// also marked unlocked. Returns false for null or empty IDs and for challenges already won.
	/// </summary>
	public bool Cheat_SetSPChallengeWon(string spChallengeId)
	{
		if (!string.IsNullOrEmpty(spChallengeId) && !completedSPChallenges.Contains(spChallengeId))
		{
			completedSPChallenges.Add(spChallengeId);
			SetTrackedWonWithValue(RunType.MalickaChallenge, TrackedWonWithType.WhichChallengesWon, spChallengeId, maxAscensionLevel);

			if(!unlockedSPChallenges.Contains(spChallengeId))
			{
				unlockedSPChallenges.Add(spChallengeId);
			}

			SetDirty();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Records some high-level details about our most recent run, used for dialogue sources.
	/// </summary>
	public void TrackPreviousRun(bool wasVictory, bool wasTrueFinalBoss, string classId, int championIndex, string subClassId)
	{
		previousRunTracking.isValid = true;
		previousRunTracking.wasVictory = wasVictory;
		previousRunTracking.wasTrueFinalBoss = wasTrueFinalBoss;
		previousRunTracking.classId = classId;
		previousRunTracking.championIndex = championIndex;
		previousRunTracking.subClassId = subClassId;
		SetDirty();
	}

	public PreviousRunTracking GetPreviousRunTracking()
	{
		return previousRunTracking;
	}

	/// <summary>
	/// Adds to a stored counter after several early exits: demo builds, run types without unlock
	/// progression, and soul values outside region runs or with no soul unlock in progress. It
	/// creates the counter on first use, then applies the soul tier multiplier and clamp, the
	/// global cap and, for FTUE runs, the FTUE cap.
	/// </summary>
	public void IncrementTrackedValue(RunType runType, bool isFtue, TrackedValue valueType, int amount = 1)
	{
		// Demo builds only count BattlesWonWithTrial and StartedRuns.
		if (CoreUtil.IsDemoBuild() && valueType != TrackedValue.BattlesWonWithTrial && valueType != TrackedValue.StartedRuns)
			return;

		if (!RunTypeUtil.AllowUnlockProgression(runType))
			return;

		int valueTierLevel = 0;
		// For soul values, valueTierLevel selects which tier's counter is raised. It comes from
		// SoulHelper, so it is fixed before the lookup below.
		if (MetagameSaveDataTrackedValue.IsSoulDifficultyTierTrackedValue(valueType))
		{
			if (runType != RunType.RegionRun)
				return;

			if (!SoulHelper.TryGetSoulUsingTrackedValueWithUnlockInProgress(valueType, out valueTierLevel))
				return;
		}

		// AddTrackedValue creates all three soul tiers at once, so the second lookup finds the
		// requested tier.
		TrackedValueData match = FindTrackedValue(valueType, valueTierLevel);
		if (match == null)
		{
			// Create the tracking value if it wasn't already in our value list
			AddTrackedValue(valueType);
			match = FindTrackedValue(valueType, valueTierLevel);
		}

		// Increase the tracked value by the specified amount
		if (MetagameSaveDataTrackedValue.IsSoulDifficultyTierTrackedValue(valueType))
		{
			// Falls back to 1 when no save manager is reachable. For example, tier 3 turns an
			// amount of 1 into 3, and if only 2 units of unlock progress remain, the Math.Min
			// below cuts it to 2.
			int codexDifficultyTierMultiplier = GameObjectUtil.OrNull(GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetSaveManager())?.RegionRunDifficultyTier() ?? 1; // Use a bigger increment for higher difficulty tiers

			// Make sure we're not over-incrementing
			amount *= codexDifficultyTierMultiplier;
			int remainingUnlockProgress = SoulHelper.GetRemainingUnlockProgressForSoulUsingTrackedValue(match, valueTierLevel);
			amount = Math.Min(amount, remainingUnlockProgress);
		}
		// A negative amount lowers the counter. There is no floor here, so a large enough negative
		// amount can take the counter below zero.
		match.value = Mathf.Min(match.value + amount, MAX_TRACKED_VALUE); // Don't increment past the max possible value

		if (isFtue)
		{
			// Runs after the global cap, so the FTUE table has the final say for FTUE runs.
			match.value = ftueUnlocksCapTable.CapValue(valueType, match.value);
		}

		SetDirty();
	}

	public void Cheat_ClearTrackedValue(TrackedValue valueType, int tierLevel = 0)
	{
		TrackedValueData match = FindTrackedValue(valueType, tierLevel);
		if (match != null)
		{
			match.value = 0;
			SetDirty();
		}
	}


	/// <summary>
	/// Soul values get a group of three tier counters, each starting at valueCount. Other values
	/// get a single entry. No duplicate check is done, so callers look the value up first.
	/// </summary>
	void AddTrackedValue(TrackedValue valueType, int valueCount = 0)
	{
		if (MetagameSaveDataTrackedValue.IsSoulDifficultyTierTrackedValue(valueType))
		{
			//create a T2 and T3 for each T1
			trackedSoulValues.Add(new TrackedSoulValueData { trackedT1 = new TrackedValueData { trackedValue = valueType, value = valueCount}, trackedT2 = new TrackedValueData { trackedValue = valueType, value = valueCount }, trackedT3 = new TrackedValueData { trackedValue = valueType, value = valueCount } });
		}
		else
		{
			trackedValues.Add(new TrackedValueData { trackedValue = valueType, value = valueCount });
		}
	}

	/// <summary>
	/// Returns null when nothing is stored yet. For soul values, tierLevel picks the tier as
	/// described for TrackedSoulValueData.
	/// </summary>
	TrackedValueData FindTrackedValue(TrackedValue valueType, int tierLevel = 0)
	{
		if (MetagameSaveDataTrackedValue.IsSoulDifficultyTierTrackedValue(valueType))
		{
			var s = FindSoulTrackedValueData(valueType);

			if (s != null)
			{
				return tierLevel switch
				{
					3  => s.trackedT3,
					2  => s.trackedT2,
					_ => s.trackedT1
				};
			}
		}
		else
		{
			foreach (var match in trackedValues)
			{
				if (match.trackedValue == valueType)
				{
					return match;
				}
			}
		}
		
		return null;
	}

	/// <summary>
	/// CovenantLevel, UnlockedPyreHearts, NumChallengesWon and SoulsUnlocked are computed live from
	/// other state. Any counter stored under those values is ignored. Other values read the stored
	/// counter, or 0 when none exists.
	/// </summary>
	public int GetTrackedValue(TrackedValue value, int tierLevel = 0)
	{
		switch (value)
		{
			case TrackedValue.CovenantLevel:
				return GetMaxAscensionLevel();

			case TrackedValue.UnlockedPyreHearts:
				// Subtracts the default pyre heart that Init unlocks, floored at 0. For example, 3
				// unlocked IDs read as 2.
				return Math.Max(0, unlockedPyreCharacterIds.Count - 1); // ignore Orcrist as a pyre

			case TrackedValue.NumChallengesWon:
				return completedSPChallenges.Count;

			case TrackedValue.SoulsUnlocked:
				return SoulHelper.GetNumUniqueUnlockedSouls();
		}

		// Reads the soul tier directly, using the same tier mapping as FindTrackedValue.
		if (MetagameSaveDataTrackedValue.IsSoulDifficultyTierTrackedValue(value))
		{
			var s = FindSoulTrackedValueData(value);

			if (s != null)
			{
				return tierLevel switch
				{
					3  => s.trackedT3.value,
					2  => s.trackedT2.value,
					_ => s.trackedT1.value
				};
			}
		}
		else
		{
			var match = FindTrackedValue(value);
			if (match != null)
			{
				return match.value;
			}
		}

		return 0;
	}
	
	private TrackedSoulValueData FindSoulTrackedValueData(TrackedValue valueType)
	{
		foreach (var match in trackedSoulValues)
		{
			if (match.trackedT1.trackedValue == valueType)
			{
				return match;
			}
		}

		return null;
	}


	/// <summary>
	/// Creates the entry with NO_WINS, so the first level of 0 or more is stored and marks Dirty.
	/// Later calls only raise highestAscensionLevel.
	/// </summary>
	public void SetTrackedWonWithValue(RunType runType, TrackedWonWithType valueType, string dataId, int ascensionLevel)
	{
		if (!RunTypeUtil.AllowUnlockProgression(runType))
		{
			return;
		}

		TrackedValueWonWithData match = FindTrackedWonWithData(valueType, dataId);
		if (match == null)
		{
			// Create the tracking value if it wasn't already in our value list
			match = new TrackedValueWonWithData { trackedValue = valueType, dataId = dataId, highestAscensionLevel = NO_WINS};
			trackedWonWithDatas.Add(match);
		}

		// Update Won With if the new value is higher
		if (ascensionLevel > match.highestAscensionLevel)
		{
			match.highestAscensionLevel = ascensionLevel;
			SetDirty();
		}
	}

	TrackedValueWonWithData FindTrackedWonWithData(TrackedWonWithType valueType, string dataId)
	{
		foreach (var match in trackedWonWithDatas)
		{
			if (match.trackedValue == valueType && match.dataId == dataId)
			{
				return match;
			}
		}

		return null;
	}

	/// <summary>
	/// True when an entry exists, and, if max covenant is required, when it reached
	/// MAX_ASCENSION_LEVEL. Lower levels then return false.
	/// </summary>
	public bool HasTrackedWonWith(TrackedWonWithType valueType, string dataId, bool mustHaveWonAtMaxCovenant)
	{
		TrackedValueWonWithData data = FindTrackedWonWithData(valueType, dataId);
		bool wonAtMaxCovenant = data != null && data.highestAscensionLevel >= MAX_ASCENSION_LEVEL;

		return (data != null && (!mustHaveWonAtMaxCovenant || wonAtMaxCovenant));
	}

	public int GetNumTrackedWonWith(TrackedWonWithType valueType, bool mustHaveWonAtMaxCovenant)
	{
		int count = 0;
		foreach (var match in trackedWonWithDatas)
		{
			if (match.trackedValue == valueType)
			{
				if (!mustHaveWonAtMaxCovenant || match.highestAscensionLevel >= MAX_ASCENSION_LEVEL)
				{
					count++;
				}
			}
		}

		return count;
	}

	/// <summary>
	/// Checks run in order: DLC installed, then the Crew feature for crew classes, then unlocked
	/// state. A class that starts unlocked passes the last check even when it is missing from
	/// unlockedClassIDs.
	/// </summary>
	public bool IsClassUnlocked(ClassData classData, SaveManager saveManager)
	{
		// Must have the right DLC installed 
		if (!saveManager.IsDlcInstalled(classData.GetRequiredDlc()))
			return false; // Not possible to have unlocked it w/o DLC
			
		// If the class is a Crew class, then the Crew feature must be unlocked before the class is considered as unlocked
		if (classData.IsCrew() && !IsFeatureUnlocked(UnlockedFeature.Crew))
			return false;
		
		// Starting unlocked takes priority in case balance data has been changed such that the user has an invalid save file
		return classData.GetStartsUnlocked() || unlockedClassIDs.Contains(classData.GetID());
	}

	/// <summary>
	/// Classes that start unlocked are never stored, and return false here just like classes that
	/// are already stored.
	/// </summary>
	public bool UnlockClass(ClassData classData)
	{
		if (!classData.GetStartsUnlocked() && !unlockedClassIDs.Contains(classData.GetID()))
		{
			unlockedClassIDs.Add(classData.GetID());
			SetDirty();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Ignores DLCs that are always enabled, and calls that would not change the state, so Dirty is
	/// set only on a real toggle.
	/// </summary>
	public void SetDLCEnabled(DLC dlc, bool enable)
	{
		bool wasEnabled = enabledDLCs.Contains(dlc);
		if (enable != wasEnabled && !alwaysEnabledDlcs.Contains(dlc))
		{
			if (enable)
				enabledDLCs.Add(dlc);
			else
				enabledDLCs.Remove(dlc);

			SetDirty();
		}
	}

	public bool IsFeatureUnlocked(UnlockedFeature feature)
	{
		return unlockedFeatures.Contains(feature);
	}

	/// <summary>
	/// Dispatches FeatureUnlockedSignal and returns true only on the first unlock of a feature.
	/// </summary>
	public bool UnlockFeature(UnlockedFeature feature)
	{
		if (!unlockedFeatures.Contains(feature))
		{
			unlockedFeatures.Add(feature);

			// Dispatch Feature Unlocked signal
			FeatureUnlockedSignal.Dispatch(feature);

			SetDirty();
			return true;
		}

		return false;
	}

	public bool Cheat_LockFeature(UnlockedFeature feature)
	{
		if (unlockedFeatures.Contains(feature))
		{
			unlockedFeatures.Remove(feature);
			SetDirty();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Also marks Dirty when a new unlock is queued, because pendingUnlocks is saved.
	/// </summary>
	public void AddPendingUnlock(UnlockedFeature feature, string id = null, int index = 0)
	{
		foreach (var pendingUnlock in pendingUnlocks)
		{
			if (pendingUnlock.feature == feature && pendingUnlock.dataId == id && pendingUnlock.index == index)
			{
				// Don't double-add the same data
				return;
			}
		}

		pendingUnlocks.Add(new UnlockedFeatureData { feature = feature, dataId = id, index = index });
		SetDirty();
	}

	public bool HasPendingUnlocks()
	{
		return !IEnumerableUtility.IsNullOrEmpty(pendingUnlocks);
	}
	
	/// <summary>
	/// Splits the queue with the predicate, or takes everything when the predicate is null. Unlocks
	/// that are not taken go back into pendingUnlocks in their original order, and Dirty is set
	/// only when something was taken.
	/// </summary>
	public List<UnlockedFeatureData> GetAndClearPendingUnlocks(Func<UnlockedFeatureData, bool> shouldGetUnlockFn)
	{	
		using var l = GenericPools.GetList(out List<UnlockedFeatureData> fullCopyOfPendingUnlocksAndMutatable, pendingUnlocks);
		// Works from a pooled copy, so the loop can add rejected entries back to pendingUnlocks
		// without changing the list it iterates.
		pendingUnlocks.Clear();

		var retrievedUnlocksList = new List<UnlockedFeatureData>(fullCopyOfPendingUnlocksAndMutatable.Count);
		foreach (var pendingUnlock in fullCopyOfPendingUnlocksAndMutatable)
		{
			if (shouldGetUnlockFn is null || shouldGetUnlockFn(pendingUnlock))
            {
	            retrievedUnlocksList.Add(pendingUnlock);
            }
			else
            {
	            pendingUnlocks.Add(pendingUnlock);
            }
		}

		if (retrievedUnlocksList.Count > 0)
		{
			SetDirty();
		}
		
		return retrievedUnlocksList;
    }

	/// <summary>
	/// Walks backwards so that RemoveAt keeps the remaining indices valid.
	/// </summary>
	public void ClearPendingUnlocksOfType(UnlockedFeature unlockedFeature)
	{
		for (int i = pendingUnlocks.Count - 1; i >= 0; i--)
		{
			if (pendingUnlocks[i].feature == unlockedFeature)
			{
				pendingUnlocks.RemoveAt(i);
				SetDirty();
			}
		}
	}

	/// <summary>
	/// Session-only, like the other checklist methods, so this does not set Dirty.
	/// </summary>
	public void AddChecklistChange(ChecklistChangeData data)
	{
		checklistChangesToShow.Add(data);
	}

	public void ClearChecklistChanges()
	{
		checklistChangesToShow.Clear();
	}

	public bool HasChecklistChangesToShow()
	{
		return !IEnumerableUtility.IsNullOrEmpty(checklistChangesToShow);
	}

	/// <summary>
	/// Also returns true when the list is empty.
	/// </summary>
	public bool HasChecklistOnlyClassLevelChangesToShow()
	{
		foreach (var change in checklistChangesToShow)
		{
			if (change.feature != ChecklistFeature.ClassLevel)
				return false;
		}
		
		return true;
	}

	/// <summary>
	/// Returns a copy, so the caller owns the result after the shared list is cleared.
	/// </summary>
	public List<ChecklistChangeData> GetAndClearChecklistChanges()
	{
		var returnedData = new List<ChecklistChangeData>(checklistChangesToShow);
		checklistChangesToShow.Clear();
		return returnedData;
	}

	public List<RunStat> GetRunStatsThatAreNewOrChanging(RunStats currentRunStats, bool isEndless)
	{
		return currentRunStats.GetStatsThatAreNewOrChanging(isEndless ? lifetimeEndlessRunStats : lifetimeRunStats);
	}

	/// <summary>
	/// Writes each stat into the lifetime set for the run's mode. SetRunStatValue decides whether a
	/// value changes; Dirty is set only when it reports a change.
	/// </summary>
	public void UpdateRunStats(RunType runType, List<RunStat> newRunStats, bool isEndless)
	{
		RunStats runStats = isEndless ? lifetimeEndlessRunStats : lifetimeRunStats;
		foreach (var stat in newRunStats)
		{
			// Stats are kept when the run type allows player stats, or when the stat is a
			// run-types stat. Endless runs additionally drop stats marked as ignored in endless.
			if (!(RunTypeUtil.AllowPlayerStats(runType) || RunStatUtil.IsRunTypesStat(stat.GetStatType())))
			{
				// skip misc/metagame stats that the current run type is not able to track
				continue;
			}
			if (isEndless && RunStatUtil.IsIgnoredInEndless(stat.GetStatType()))
			{
				continue;
			}
			if (runStats.SetRunStatValue(stat.GetStatType(), stat.GetValue(), stat.GetSubType()))
			{
				SetDirty();
			}
		}
	}

	public List<IStatComparisonResult> GetStatsForComparison(RunStats currentRunStats, bool isEndless)
	{
		var runStats = isEndless ? lifetimeEndlessRunStats : lifetimeRunStats;
		return currentRunStats.GetStatsForComparison(runStats, isEndless);
	}

	/// <summary>
	/// Marks Dirty only when Dedupe reports that it removed something.
	/// </summary>
	public void DedupeRunStats(bool isEndless)
	{
		if ((isEndless ? lifetimeEndlessRunStats : lifetimeRunStats).Dedupe())
		{
			SetDirty();
		}
	}

	public RunStats GetLifetimeRunStats(bool isEndless)
	{
		return isEndless ? lifetimeEndlessRunStats : lifetimeRunStats;
	}

	/// <summary>
	/// Reads from the non-endless lifetime stats only, and returns 0 for stats that are not
	/// run-types stats.
	/// </summary>
	public int GetLifetimeRunTypeStatValue(RunStat.StatType statType)
	{
		if (!RunStatUtil.IsRunTypesStat(statType))
		{
			return 0;
		}
		return lifetimeRunStats.GetRunStatValue(statType, null);
	}

	public LastStatHighlight GetLastStatHighlight(bool isEndless)
	{
		return isEndless ? lastEndlessStatHighlight : lastStatHighlight;
	}

	public void SetLastStatHighlight(LastStatHighlight statHighlight, bool isEndless)
	{
		if (isEndless)
		{
			lastEndlessStatHighlight = statHighlight;
		}
		else
		{
			lastStatHighlight = statHighlight;
		}
		SetDirty();
	}

	/// <summary>
	/// The stored string is in UTC, but the parsed DateTime comes back with
	/// DateTimeKind.Unspecified. Missing or unparsable text returns DateTime.MinValue.
	/// </summary>
	public DateTime GetDailyChallengeLastSeen()
	{
		var success = DateTime.TryParseExact(dailyChallengeLastSeen, dateFormatNoSecs, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt);
		return success ? dt : DateTime.MinValue;
	}

	/// <summary>
	/// Stores the current UTC time without seconds. Calls within the same minute produce the same
	/// string and leave Dirty unchanged.
	/// </summary>
	public void SetDailyChallengeLastSeen()
	{
		SetValueAndDirty(ref dailyChallengeLastSeen, DateTime.UtcNow.ToString(dateFormatNoSecs, CultureInfo.InvariantCulture));
	}

	public DateTime GetCustomChallengesLastSeen()
	{
		var success = DateTime.TryParseExact(customChallengesLastSeen, dateFormatNoSecs, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt);
		return success ? dt : DateTime.MinValue;
	}

	public void SetCustomChallengesLastSeen()
	{
			SetValueAndDirty(ref customChallengesLastSeen, DateTime.UtcNow.ToString(dateFormatNoSecs, CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Drops won IDs that balance data no longer counts towards mastery. For the IDs that remain,
	/// it puts their non-counting shared mastery cards back into sharedMasteryIDs. Iterating from
	/// the end keeps indices valid across RemoveAt.
	/// </summary>
	public void CleanupUnlockedMasteryCriteria(AllGameData allGameData)
	{
		using var hashSet = GenericPools.GetHashSet(out HashSet<string> masteryCardsInBalanceData, allGameData.GetAllCardData().Where(cardData => cardData.ShouldCountTowardsMastery()).Select(cardData => cardData.GetID()));
		for (int i = wonCardIDs.Count - 1; i >= 0; i--)
		{
			if (!masteryCardsInBalanceData.Contains(wonCardIDs[i]))
			{
				// The mastered card data no longer counts towards mastery in our balance data, so remove it from the list.
				wonCardIDs.RemoveAt(i);
				SetDirty();
			}
			else
			{
				CardData cardData = allGameData.FindCardData(wonCardIDs[i]);
				if (cardData != null)
				{
					foreach (CardData card in cardData.GetSharedMasteryCards())
					{
						if (!card.ShouldCountTowardsMastery())
						{
							sharedMasteryIDs.Add(card.GetMasteryCardDataID());
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Uses a non-short-circuit | so every criterion updates its status even after an earlier one
	/// reports a change. Dirty is set if any of them changed.
	/// </summary>
	public void UpdateUnlockedMasteryCriteria(RunAggregateData runAggregateData, AllGameData allGameData, Dictionary<TrackedValue, int> trackedValueTargets)
	{
		if (defeatAllSeraphVariantsMasteryCriteria.UpdateStatus(this, trackedValueTargets)
			| masterAllCardsUnlockedMasteryCriteria.UpdateStatus(wonCardIDs.Count, IsFeatureUnlocked(UnlockedFeature.Crew), allGameData)
			| wonAllChallengesMasteryCriteria.UpdateStatus(this)
			| winWithAllClanCombosAtMaxCovenantMasteryCriteria.UpdateStatus(this, trackedValueTargets))
		{
			SetDirty();
		}
	}

	/// <summary>
	/// Maps four frame types to their criteria objects. Other frame types, including None and
	/// Default, have no criteria and return null.
	/// </summary>
	public IUnlockedMasteryCriteria GetCriteriaForMasteryFrameType(MasteryFrameType frameType)
	{
		switch(frameType)
		{
			case MasteryFrameType.Metallic:
				return defeatAllSeraphVariantsMasteryCriteria;
			case MasteryFrameType.Pyre:
				return wonAllChallengesMasteryCriteria;
			case MasteryFrameType.HeavenThrone:
				return masterAllCardsUnlockedMasteryCriteria;
			case MasteryFrameType.Prismatic:
				return winWithAllClanCombosAtMaxCovenantMasteryCriteria;
		}

		return null;
	}

	public bool HasUnlockedMasteryFrameType(MasteryFrameType masteryType)
	{
		return unlockedMasteryFrameTypes.Contains(masteryType);
	}

	public void UnlockMasteryFrameType(MasteryFrameType masteryType)
	{
		if(!unlockedMasteryFrameTypes.Contains(masteryType))
		{
			unlockedMasteryFrameTypes.Add(masteryType);
			SetDirty();
		}
	}

	public MasteryFrameType GetActiveMasteryFrameType()
	{
		return activeMasteryFrameType;
	}

	public void SetActiveMasteryFrameType(MasteryFrameType masteryType)
	{
		SetValueAndDirty(ref activeMasteryFrameType, masteryType);
	}

	public void UnlockInitialRoomCosmetics(SaveManager saveManager)
	{
		foreach (var roomDataId in saveManager.GetInitiallyUnlockedRoomCosmetics())
		{
			UnlockRoomCosmetic(roomDataId);
		}
	}

	public IReadOnlyList<string> GetUnlockedRoomCosmeticIds()
	{
		return unlockedRoomCosmetics;
	}

	public bool HasUnlockedRoomCosmetic(string roomDataId)
	{
		return unlockedRoomCosmetics.Contains(roomDataId);
	}

	public bool UnlockRoomCosmetic(string roomDataId)
	{
		if (!unlockedRoomCosmetics.Contains(roomDataId))
		{
			unlockedRoomCosmetics.Add(roomDataId);
			SetDirty();
			return true;
		}

		return false;
	}

	public bool Cheat_LockRoomCosmetic(string roomDataId)
	{
		if (unlockedRoomCosmetics.Contains(roomDataId))
		{
			unlockedRoomCosmetics.Remove(roomDataId);
			SetDirty();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns an empty string when nothing is equipped on that floor.
	/// </summary>
	public string GetEquippedRoomCosmetic(int floorIndex)
	{
		var equipped = FindEquippedRoomCosmetic(equippedTrainCosmeticsGlobal, floorIndex);
		string roomId = string.Empty;
		if (equipped != null)
		{
			roomId = equipped.roomDataId;
		}

		return roomId;
	}

	public void Cheat_ClearEquippedTrainAndRoomCosmetics()
	{
		equippedTrainCosmeticsGlobal = new EquippedTrainCosmetics();
		SetDirty();
	}
	

	/// <summary>
	/// Creates the container and the floor entry when they are missing, so the first equip on a
	/// floor needs no prior setup. The signal fires even when the same room was already equipped.
	/// </summary>
	public void SetEquippedGlobalRoomCosmetic(int floorIndex, string roomDataId)
	{
		if (equippedTrainCosmeticsGlobal == null)
		{
			equippedTrainCosmeticsGlobal = new EquippedTrainCosmetics();
		}
		var cosmeticsRoom = GetOrCreateEquippedRoomCosmetic(equippedTrainCosmeticsGlobal, floorIndex);
		SetValueAndDirty(ref cosmeticsRoom.roomDataId, roomDataId);
		
		TrainCosmeticEquippedSignal.Dispatch(roomDataId);
	}

	/// <summary>
	/// A new floor entry starts with an empty room ID. The rooms list is created when a
	/// deserialized container has none.
	/// </summary>
	EquippedTrainRoom GetOrCreateEquippedRoomCosmetic(EquippedTrainCosmetics equippedTrainCosmetics, int floorIndex)
	{
		Log.Assert(equippedTrainCosmetics!=null, LogGroups.Engine, "");
		var equip = FindEquippedRoomCosmetic(equippedTrainCosmetics, floorIndex);
		if (equip == null)
		{
			equip = new EquippedTrainRoom
			{
				floorIndex = floorIndex,
				roomDataId = ""
			};

			equippedTrainCosmetics.rooms ??= new List<EquippedTrainRoom>();

			equippedTrainCosmetics.rooms.Add(equip);
			SetDirty();
		}

		return equip;
	}
	
	static EquippedTrainRoom FindEquippedRoomCosmetic(EquippedTrainCosmetics equippedTrainCosmetics, int floorIndex)
	{
		if (equippedTrainCosmetics != null && equippedTrainCosmetics.rooms != null)
		{
			for (int i = 0; i < equippedTrainCosmetics.rooms.Count; i++)
			{
				if (equippedTrainCosmetics.rooms[i].floorIndex == floorIndex)
				{
					return equippedTrainCosmetics.rooms[i];
				}
			}
		}

		return null;
	}

	/// <summary>
	/// True once any pyre heart beyond the default one from Init is unlocked.
	/// </summary>
	public bool HasPlayerUnlockedAnyPyres()
	{
		return unlockedPyreCharacterIds.Count > 1; // don't include Orcrist, since he's unlocked initially 
	}

	public bool HasUnlockedPyreHeart(string characterDataId)
	{
		return unlockedPyreCharacterIds.Contains(characterDataId);
	}

	public bool UnlockPyreHeart(string characterDataId)
	{
		if (!unlockedPyreCharacterIds.Contains(characterDataId))
		{
			unlockedPyreCharacterIds.Add(characterDataId);
			SetDirty();
			return true;
		}

		return false;
	}

	public bool Cheat_LockPyreHeart(string characterDataId)
	{
		if (unlockedPyreCharacterIds.Contains(characterDataId))
		{
			unlockedPyreCharacterIds.Remove(characterDataId);
			SetDirty();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Stores an empty string, not null, so GetEquippedPyre returns "" after clearing.
	/// </summary>
	public void ClearEquippedPyre()
	{
		SetValueAndDirty(ref equippedPyreCharacterId, string.Empty);
	}

	public void SetEquippedPyre(string characterDataId)
	{
		SetValueAndDirty(ref equippedPyreCharacterId, characterDataId);
	}

	public string GetEquippedPyre()
	{
		return equippedPyreCharacterId;
	}

	public bool HasUnlockedSoul(string soulDataId)
	{
		return unlockedSoulDataIds.Contains(soulDataId);
	}

	public bool UnlockSoul(string soulDataId)
	{
		if(!unlockedSoulDataIds.Contains(soulDataId))
		{
			unlockedSoulDataIds.Add(soulDataId);
			SetDirty();
			return true;
		}

		return false;
	}

	public bool Cheat_LockSoul(string soulDataId)
	{
		if (unlockedSoulDataIds.Contains(soulDataId))
		{
			unlockedSoulDataIds.Remove(soulDataId);
			SetDirty();
			return true;
		}

		return false;
	}

	public void ClearStoryProgression()
	{
		storyProgressionNumCompleted = 0;
		storyProgressionRailforgedNumCompleted = 0;
		SetDirty();
	}

	/// <summary>
	/// Only base content (DLC.None) and Railforged have counters. Any other DLC changes no counter,
	/// but still marks Dirty.
	/// </summary>
	public void AdvanceStoryProgression(DLC dlc)
	{
		if (dlc == DLC.None)
		{
			storyProgressionNumCompleted++;
		}
		else if (dlc == DLC.Railforged)
		{
			storyProgressionRailforgedNumCompleted++;
		}
		SetDirty();
	}
	
	/// <summary>
	/// Every DLC other than Railforged, including ones with no counter, reads the base counter.
	/// </summary>
	public int GetStoryProgression(DLC dlc)
	{
		return dlc switch
		{
			DLC.Railforged => storyProgressionRailforgedNumCompleted,
			_ => storyProgressionNumCompleted
		};
	}

	/// <summary>
	/// Completion is tracked separately for base content and Railforged. For any other DLC nothing
	/// is stored and no signal fires.
	/// </summary>
	public void SetDialogueCompleted(string dialogueDataId, DLC dlc)
	{
		bool added = false;
		if (dlc == DLC.None)
		{
			if (!completedDialogues.Contains(dialogueDataId))
			{
				completedDialogues.Add(dialogueDataId);
				added = true;
			}
		}
		else if (dlc == DLC.Railforged)
		{
			if (!completedDialoguesRailforged.Contains(dialogueDataId))
			{
				completedDialoguesRailforged.Add(dialogueDataId);
				added = true;
			}
		}

		if (added)
		{
			DialogueCompletedSignal.Dispatch(dialogueDataId);
			SetDirty();
		}
	}

	public void ClearDialogueCompleted(string dialogueDataId, DLC dlc)
	{
		if (dlc == DLC.None)
		{
			if (completedDialogues.Contains(dialogueDataId))
			{
				completedDialogues.Remove(dialogueDataId);
				SetDirty();
			}
		}
		else if (dlc == DLC.Railforged)
		{
			if (completedDialoguesRailforged.Contains(dialogueDataId))
			{
				completedDialoguesRailforged.Remove(dialogueDataId);
				SetDirty();
			}
		}
	}

	public bool IsDialogueCompleted(string dialogueDataId, DLC dlc)
	{
		if (dlc == DLC.None)
		{
			return completedDialogues.Contains(dialogueDataId);
		}
		else if (dlc == DLC.Railforged)
		{
			return completedDialoguesRailforged.Contains(dialogueDataId);
		}

		return false;
	}

	/// <summary>
	/// Every DLC other than Railforged returns the base list, even though IsDialogueCompleted
	/// returns false for such DLCs.
	/// </summary>
	public IReadOnlyList<string> GetCompletedDialogues(DLC dlc)
	{
		if(dlc == DLC.Railforged)
		{
			return completedDialoguesRailforged;
		}

		return completedDialogues;
	}

	public RolledDialogue FindCurrentRolledDialogue(DialogueTriggerType triggerType)
	{
		foreach (var savedDialogue in currentRolledDialogues)
		{
			if (savedDialogue.triggerType == triggerType)
			{
				return savedDialogue;
			}
		}

		return null;
	}

	public void ClearCurrentRolledDialogues()
	{
		if(currentRolledDialogues.Count > 0)
		{
			currentRolledDialogues.Clear();
			SetDirty();
		}
	}

	public void ClearCurrentRolledDialogue(DialogueTriggerType triggerType)
	{
		for (int i = currentRolledDialogues.Count - 1; i >= 0; i--)
		{
			if (currentRolledDialogues[i].triggerType == triggerType)
			{
				currentRolledDialogues.RemoveAt(i);
				SetDirty();
			}
		}
	}

	/// <summary>
	/// Replaces any earlier roll for this trigger, so FindCurrentRolledDialogue sees only the
	/// newest one.
	/// </summary>
	public void SetCurrentRolledDialogue(DialogueTriggerType triggerType, DialogueSlotType slotType, string dialogueDataId)
	{
		// Clear out the old version, if it existed
		ClearCurrentRolledDialogue(triggerType);

		// Save this off to serialized data
		RolledDialogue savedDialogue = new RolledDialogue
		{
			triggerType = triggerType,
			slotType = slotType,
			dialogueDataId = dialogueDataId
		};

		currentRolledDialogues.Add(savedDialogue);
		SetDirty();
	}

	void SetDirty()
	{
		Dirty = true;
	}

	/// <summary>
	/// Called by the save code after a successful write. Changes made after that set Dirty again.
	/// </summary>
	public void HandleSaved()
	{
		Dirty = false;
	}
	
	// These are helper functions just to avoid accidentally failing to set Dirty
	void SetValueAndDirty<T>(ref T valueRef, T valueNew) where T : struct
	{
		SetValueAndDirtyInternal(ref valueRef, valueNew);
	}
	/// <summary>
	/// The string overload exists because the generic overload only accepts value types. Both
	/// routes compare by value, so reassigning equal content does not mark Dirty.
	/// </summary>
	void SetValueAndDirty(ref string valueRef, string valueNew)
	{
		SetValueAndDirtyInternal(ref valueRef, valueNew);
	}

	/// <summary>
	/// Uses object.Equals, which treats two nulls as equal and compares strings and boxed structs
	/// by content. Dirty is set only when the value really changes.
	/// </summary>
	void SetValueAndDirtyInternal<T>(ref T valueRef, T valueNew)
	{
		if (!Equals(valueRef, valueNew))
		{
			valueRef = valueNew;
			SetDirty();
		}
	}
}
