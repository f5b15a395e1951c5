/*
 * Holds the game's tunable balance, progression and timing values as one Unity ScriptableObject
 * asset, with fields set in the inspector and read through getter methods. Most getters return the
 * serialized value or the live list unchanged. A few methods compute results from those values:
 * counting classes by era, building max-level unlock info, totalling and clamping card upgrade
 * slots with relic effects, stepping class levels through a per-level XP table, and looking up
 * draft costs and unlock entries by key. Nested serializable types group related values.
 * TimingData sends each property read through GetTiming, which records the last name and value
 * read, and Copy builds scaled copies of a timing set.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using static UnityEngine.Mathf;
using UnityEngine.Serialization;

/// <summary>
/// Adds an entry to the editor's Create Asset menu so the asset can be made from the project
/// window; order sets where the entry sits within that menu.
/// </summary>
[CreateAssetMenu(fileName = "BalanceData", menuName = "Hades/BalanceData", order = 2502)]
public sealed class BalanceData: ScriptableObject
{
    /// <summary>
    /// Sentinel returned by GetDraftCost when no entry matches, so callers compare against this
    /// value instead of checking for null. A real cost range would need both components set to -1
    /// to be mistaken for it.
    /// </summary>
    public static readonly Vector2Int DraftCostNotFound = new Vector2Int(-1, -1);
    public const int CHAMPION_OPTION_COUNT = 2;

    /// <summary>
    /// FormerlySerializedAs lets assets saved while this field was still named runData load their
    /// value into primaryRunData. Removing the attribute would leave older assets with this field
    /// unset.
    /// </summary>
    [SerializeField] [FormerlySerializedAs("runData")] private RunData primaryRunData;
    /// <summary>
    /// The alternate run configurations that GetRunData picks between. When more than one of its
    /// flags is set, the FTUE one wins over endless, and endless wins over region.
    /// </summary>
    [SerializeField] private RunData ftueRunData;
    [SerializeField] private RunData endlessRunData;
    [SerializeField] private RunData regionRunData;
    [SerializeField] private RelicPool ftueBlessingPool;
    [SerializeField] private CovenantData ftueCovenant;
    [SerializeField] private StatusEffectsDisplayData statusEffectsDisplayData;
    [SerializeField] private ColorDisplayData colorDisplayData;
    [SerializeField] private TextAsset masterStoryFile;
    /// <summary>
    /// Read in list order by GetNumClasses and CreateStartingConditionMaxClassLevels. GetClassDatas
    /// exposes the same list instance, so a reorder in the asset changes the order every caller
    /// sees.
    /// </summary>
    [SerializeField] private List<ClassData> classDatas = new List<ClassData>();
    /// <summary>
    /// Returned as the live lists by GetSpChallenges and GetSpChallengesEchoes, so a caller that
    /// adds or removes entries changes the data held by this asset.
    /// </summary>
    [SerializeField] private List<SpChallengeData> spChallenges = new List<SpChallengeData>();
    [SerializeField] private List<SpChallengeData> spChallengesEchoes = new List<SpChallengeData>();
    [SerializeField] private int startingGold;
    [SerializeField] private ElixirConfigurationData elixirConfigurationData;
    [SerializeField] private ElixirConfigurationData spikeConfigurationData;
    [SerializeField] private CardUpgradeData conduitUpgradeData;
    [SerializeField] private CardUpgradeData cardForgeUpgradeData;
    [SerializeField] private CardPool starterCardsPool;
    [SerializeField] private CardSetBuilder initialStarterDeck;
    [SerializeField] private ClassData reformClassData;
    [SerializeField] [Tooltip("Whether champion cards should be drawn in the opening hand. (Done before drawing any other cards)")] private bool drawChampionsInOpeningHand;

    [SerializeField] private CharacterData defaultPyre;
    /// <summary>
    /// GetPyreHeartCharacterDatas returns this list itself and not a copy.
    /// </summary>
    [SerializeField] private List<CharacterData> pyreHeartDatas = new List<CharacterData>();

    [SerializeField] [Tooltip("The SinsData that's added to every endless run battle to scale the enemies.")]
    private SinsData endlessScalingSins;

    [SerializeField] private EndlessScalingData endlessScalingData;

    /// <summary>
    /// Unsigned, so the inspector cannot store a negative run count here.
    /// </summary>
    [SerializeField] private uint numRunsNonRandomBoss = 3;

    [SerializeField] [Tooltip("The number of additional waves to add to tracking, due to Relentless boss climbs")]
    private int scoringBonusWaves = 3;
    
    [SerializeField] [Tooltip("The number of hard-set waves for TLD, due to infinite scenario")]
    [FormerlySerializedAs("scoringHellforgedFinalBossWaves")]private int scoringHellforgedBossWaves = 10;

    /// <summary>
    /// Range only limits the inspector slider to 0..100. No code here clamps the value, so a value
    /// set from code is returned as it is.
    /// </summary>
    [SerializeField] [Range(0, 100)] [Tooltip("0-100 chance")]
    private int chanceOfOptionalOutpostDialogue;

    /// <summary>
    /// The three ticket lists that GetRarityTicketValues chooses between by RarityTicketType. Each
    /// one also has its own direct getter.
    /// </summary>
    [SerializeField] private List<RarityTicket> cardRarityTicketValues = new List<RarityTicket>();
    [SerializeField] private List<RarityTicket> enhancerRarityTicketValues = new List<RarityTicket>();
    [SerializeField] private List<RarityTicket> relicRarityTicketValues = new List<RarityTicket>();

    [SerializeField] private List<CollectableRelicDataSubstitution> collectableRelicDataSubstitutions = new List<CollectableRelicDataSubstitution>();
    [SerializeField] private List<CardUpgradeOnAddCardToDiscardPile> cardUpgradesOnAddCardToDiscardPile = new List<CardUpgradeOnAddCardToDiscardPile>();

    [SerializeField] private List<CollectableRelicData> collectableRelicsToTriggerFirstOnCardPlay = new List<CollectableRelicData>();

    /// <summary>
    /// These initializers are only the defaults for a newly created asset. Once the asset is saved,
    /// the serialized values replace them, so changing a number here does not change existing
    /// assets.
    /// </summary>
    [SerializeField] private int maxHandSize = 10;
    [SerializeField] private int startOfTurnEnergy = 3;
    [SerializeField] private int startOfDeploymentPhaseEnergy = 1;
    [SerializeField] private int maxEnergy = 10;
    [SerializeField] private int initialDragonsHoardCap = 5;
    [SerializeField] private int maxDragonsHoard = 10;

    [SerializeField] private int startOfTurnCards = 5;

    /// <summary>
    /// Base and maximum slot counts per card type. GetUpgradeSlots starts from the base value, adds
    /// per-card and relic modifiers, then clamps the total to the matching maximum.
    /// </summary>
    [SerializeField] private int unitUpgradeSlots = 2;
    [SerializeField] private int unitMaxUpgradeSlots = 4;
    [SerializeField] private int spellUpgradeSlots = 2;
    [SerializeField] private int spellMaxUpgradeSlots = 4;
    [SerializeField] private int equipmentUpgradeSlots = 2;
    [SerializeField] private int equipmentMaxUpgradeSlots = 4;

    [SerializeField] private int numSpawnPointsPerFloor = 7;
    [SerializeField] private int characterCapacityPerFloor = 5;

    [SerializeField] private int relentlessIterationsUntilNotification = 10;
    [SerializeField] private int maxMutatorCount = 3;
    [SerializeField] private int championUpgradesShown = 2;

    [SerializeField] [Tooltip("List of disallowed card triggers in the deploymentPhase")]
    private List<CardTriggerType> disallowedDeploymentPhaseCardTriggers = new List<CardTriggerType>();

    [SerializeField] [Tooltip("List of disallowed character triggers in the deploymentPhase")]
    private List<CharacterTriggerData.Trigger> disallowedDeploymentPhaseCharacterTriggers = new List<CharacterTriggerData.Trigger>();
    
    [SerializeField] [Tooltip("List of disallowed character triggers for purified units")]
    private List<CharacterTriggerData.Trigger> disallowedPurifyCharacterTriggers = new List<CharacterTriggerData.Trigger>();

    /// <summary>
    /// Chosen by GetClanXpFactor: the main factor when its flag is true, the sub factor otherwise.
    /// </summary>
    [SerializeField] private float mainClanXpFactor = 1;
    [SerializeField] private float subClanXpFactor = 1;

    [SerializeField] private int alternateChampionUnlockLevel = 5;

    [SerializeField] [Tooltip("How much faster Fast dialogue speed is than Normal")] private float fastDialogueMultiplier = 2;

    [SerializeField]
    private CovenantData dailyChallengeCovenantLevel;

    [SerializeField] [Tooltip("For covenant 1 and greater.")]
    private int numUndosPerTurn;

    [SerializeField] [Tooltip("For covenant 1 and greater.")]
    private int numRestartsPerBattle;

    [SerializeField] [Tooltip("For covenant 1 and greater.")]
    private int distanceToBeginDifficultCollectorBehavior = 2;

    [SerializeField] [Tooltip("The cross fade time in seconds between music in a dialogue changed with the playbg command.")]
    private float dialogueMusicCrossFadeTimeSecs;
    [SerializeField] [Tooltip("The cross fade time in seconds when stopping music before a loading screen.")]
    private float musicStopBeforeLoadScreenCrossFadeTimeSecs;
    [SerializeField] [Tooltip("The cross fade time in seconds when restarting music after a loading screen.")]
    private float musicStartAfterLoadScreenCrossFadeTimeSecs;
    [SerializeField][Tooltip("The delay time (short) in seconds when restarting music after a loading screen.")]
    private float musicStartAfterLoadScreenDelayTimeShortSecs;
    [SerializeField][Tooltip("The delay time (long) in seconds when restarting music after a loading screen.")]
    private float musicStartAfterLoadScreenDelayTimeLongSecs;

    /// <summary>
    /// Range only restricts the inspector slider to 0..1. GetFtueTrackedValueCap returns the stored
    /// value without any clamping.
    /// </summary>
    [SerializeField] [Range(0f, 1f)] [Tooltip("The percent of unlocks to cap during FTUE so player can't unlock anything.")]
    private float ftueTrackedValueCap = 0.87f;

    [SerializeField] private List<CardData> alwaysLoadedCards = new List<CardData>();
    [SerializeField] private CardPool blightsWithFullTooltipDescriptionPool;

    [SerializeField] private GoldForSkippingRewardsData goldForSkippingRewards;
    /// <summary>
    /// GetDraftCost scans this array in order and returns the first entry that matches. If two
    /// entries share a reward type and rarity, the later one is never reached.
    /// </summary>
    [SerializeField] private DraftCost[] draftCosts;
    /// <summary>
    /// The order of entries matters. GetTrueFinalBossUnlockInfo returns the first entry whose
    /// distance matches exactly, and GetDistanceOfTrueFinalBossStoryEvent scans from the end.
    /// </summary>
    [SerializeField] private TrueFinalBossUnlockInfo[] trueFinalBossUnlockInfo;

    [SerializeField] private RegionRunSoulOptionsData regionRunSoulOptions;
    [SerializeField] private List<RelicData> relicsWhichDuplicateInRegionRun = new List<RelicData>();

    /// <summary>
    /// Preset timing sets returned unscaled by their getters. TimingData.Copy can make a scaled
    /// copy of any one of them.
    /// </summary>
    [SerializeField] private TimingData normalTiming;
    [SerializeField] private TimingData fastTiming;
    [SerializeField] private TimingData ultraTiming;
    [SerializeField] private TimingData superUltraTiming;
    [SerializeField] private AnimationTimingData animationTiming;
    [SerializeField] private CharacterAnimationData characterAnimationData;
    [SerializeField] private FtueTimingData ftueTiming;
    [SerializeField] private StoryEventTiming storyEventTiming;
    [SerializeField] private ChecklistChangeAnimationTiming checklistAnimationTiming;
    /// <summary>
    /// Index i holds the XP needed to rise from level i-1 to level i, so Count - 1 is the maximum
    /// class level. Index 0 is read only by GetXPRequiredForNextClassLevel when it is passed -1.
    /// </summary>
    [SerializeField] private List<int> xpRequiredPerClassLevel = new List<int>();

    /// <summary>
    /// These three lists are handed out only as IReadOnlyList views over the same instances.
    /// </summary>
    [SerializeField] private List<CardData> cardsThatResolveSimultaneouslyOnUnplayed;
    [SerializeField] private List<CardUpgradeData> cardUpgradesThatResolveSimultaneouslyOnUnplayed;
    [SerializeField] private List<string> relicEffectStateNamesThatDoPiercingDamage;

    [SerializeField] private ScoringData scoreEventData;
    [SerializeField] private SubtypeManager subtypesData;

    [SerializeField] private MultiplayerEmoteDefinitionData multiplayerEmoteDefinitionData;

    // -----------------------------------------------
    // SPECIAL CONSTANTS
    // -----------------------------------------------

    private static TimingData _instantTimingData;

    // -----------------------------------------------
    // CLASSES
    // -----------------------------------------------

    public IReadOnlyList<ClassData> GetClassDatas()
    {
        // Returns the serialized list behind a read-only interface. It is the same instance, not a
        // copy.
        return classDatas;
    }

    /// <summary>
    /// Counts the classes whose era passes the clanEras mask. When onlyClansAtLaunch is true, a
    /// class must also be a launch clan to be counted. An empty list gives 0.
    /// </summary>
    public int GetNumClasses(ClassData.ClanEra clanEras = ClassData.ClanEra.All, bool onlyClansAtLaunch = false)
    {
        int foundClasses = 0;
        for (int i = 0; i < classDatas.Count; ++i)
        {
            // HasFlag is true when every bit set in the class's era is also set in clanEras. The
            // class passes when its era is contained in the requested mask.
            if (clanEras.HasFlag(classDatas[i].GetClanEra()))
            {
                // The flag only adds a filter. When it is false, every class that passed the era
                // check is counted.
                if (!onlyClansAtLaunch || classDatas[i].IsLaunchClan())
                {
                    ++foundClasses;
                }
            }
        }
        return foundClasses;
    }

    /// <summary>
    /// Builds unlock info in which every class is at the maximum level from GetMaximumClassLevel,
    /// and passes isTrueFinalBossUnlocked straight through. Classes appear in the same order as in
    /// classDatas.
    /// </summary>
    public StartingConditions.UnlockInfo CreateStartingConditionMaxClassLevels(bool isTrueFinalBossUnlocked = false)
    {
        int maxLevel = GetMaximumClassLevel();
        // The list is pre-sized to the class count because exactly one entry is added per class.
        List<StartingConditions.ClassLevelInfo> list = new List<StartingConditions.ClassLevelInfo>(classDatas.Count);
        for (var i = 0; i < classDatas.Count; i++)
        {
            list.Add(new StartingConditions.ClassLevelInfo(classDatas[i].GetID(), maxLevel));
        }
            
        return new StartingConditions.UnlockInfo(list, isTrueFinalBossUnlocked);
    }

    // -----------------------------------------------
    // SPECIAL PYRES
    // -----------------------------------------------

    public List<CharacterData> GetPyreHeartCharacterDatas()
    {
        return pyreHeartDatas;
    }

    public List<CardData> GetAlwaysLoadedCards()
    {
        return alwaysLoadedCards;
    }

    /// <summary>
    /// The checks run in a fixed order, so calling with forEndless and forRegionRun both true
    /// returns endlessRunData. Any call that sets forFtue gets ftueRunData, whatever the other
    /// flags are.
    /// </summary>
    public RunData GetRunData(bool forFtue = false, bool forEndless = false, bool forRegionRun = false)
	{
        if (forFtue)
        {
            return ftueRunData;
        }

        if (forEndless)
        {
            return endlessRunData;
        }

        if (forRegionRun)
        {
            return regionRunData;
        }

        // Reached only when no flag is set. This is also the result of a call with no arguments.
        return primaryRunData;
    }

	public TextAsset MasterStoryFile => masterStoryFile;
	public List<SpChallengeData> GetSpChallenges() => spChallenges;
	public List<SpChallengeData> GetSpChallengesEchoes() => spChallengesEchoes;
	public uint NumRunsNonRandomBoss() => numRunsNonRandomBoss;
    public int GetScoringBonusWaves() => scoringBonusWaves;
    public int GetScoringHellforgedBossWaves() => scoringHellforgedBossWaves;
	public List<RarityTicket> GetCardRarityTicketValues() => cardRarityTicketValues;
	public List<RarityTicket> GetEnhancerRarityTicketValues() => enhancerRarityTicketValues;
	public List<RarityTicket> GetRelicRarityTicketValues() => relicRarityTicketValues;

	/// <summary>
	/// Returns the live serialized list for Card, Enhancer or Relic tickets, so changes a caller
	/// makes to it land in this asset's data.
	/// </summary>
	public List<RarityTicket> GetRarityTicketValues(RarityTicketType type)
	{
		switch (type)
		{
			case RarityTicketType.Card:
				return cardRarityTicketValues;

			case RarityTicketType.Enhancer:
				return enhancerRarityTicketValues;

			case RarityTicketType.Relic:
				return relicRarityTicketValues;

			default:
				// Any other type logs a warning and gets a new empty list. The caller can still
				// iterate it, but changes to it are not kept anywhere.
				LansaLix.Logging.Log.Warning(LogGroups.Gameplay, $"GetRarityTicketValues unknown type: {type}", LogOptions.None);
				return new List<RarityTicket>();
		}
	}

	public List<CollectableRelicDataSubstitution> GetCollectableRelicDataSubstitutions() => collectableRelicDataSubstitutions;
    public List<CardUpgradeOnAddCardToDiscardPile> GetCardUpgradesOnAddCardToDiscardPile() => cardUpgradesOnAddCardToDiscardPile;
	public List<CollectableRelicData> GetCollectableRelicsToTriggerFirstOnCardPlay() => collectableRelicsToTriggerFirstOnCardPlay;


    /// <summary>
    /// Plain getters that return the serialized value with no clamping or scaling.
    /// </summary>
    public int GetStartingGold() => startingGold;
    public int GetMaxHandSize() => maxHandSize;
    public int GetStartOfTurnEnergy() => startOfTurnEnergy;
    public int GetStartOfDeploymentPhaseEnergy() => startOfDeploymentPhaseEnergy;
    public int GetMaxEnergy() => maxEnergy;
    public int GetInitialDragonsHoardCap() => initialDragonsHoardCap;
    public int GetMaxDragonsHoard() => maxDragonsHoard;
	public ElixirConfigurationData GetElixirConfigurationData() => elixirConfigurationData;
	public ElixirConfigurationData GetSpikeConfigurationData() => spikeConfigurationData;
	public CardUpgradeData GetConduitUpgradeData() => conduitUpgradeData;
	public CardUpgradeData GetForgeUpgradeData() => cardForgeUpgradeData;
	public CardPool GetStarterCardsPool() => starterCardsPool;

    public int GetChanceOfOptionalOutpostDialogue() => chanceOfOptionalOutpostDialogue;
    public float GetFastDialogueMultiplier() => fastDialogueMultiplier;
	public CovenantData GetDailyChallengeCovenantLevel() => dailyChallengeCovenantLevel;
    public int GetNumUndosPerTurn() => numUndosPerTurn;
    public int GetNumRestartsPerBattle() => numRestartsPerBattle;
    public int GetDistanceToBeginDifficultCollectorBehavior() => distanceToBeginDifficultCollectorBehavior;

	/// <summary>
	/// Read-only views, so callers can test whether a trigger is in the list but cannot edit it
	/// through the returned type.
	/// </summary>
	public IReadOnlyList<CardTriggerType> GetDisallowedDeploymentPhaseCardTriggers() => disallowedDeploymentPhaseCardTriggers;
	public IReadOnlyList<CharacterTriggerData.Trigger> GetDisallowedDeploymentPhaseCharacterTriggers() => disallowedDeploymentPhaseCharacterTriggers;
	public IReadOnlyList<CharacterTriggerData.Trigger> GetDisallowedPurifyCharacterTriggers() => disallowedPurifyCharacterTriggers;

	public float GetDialogueMusicCrossFadeTimeSecs() => dialogueMusicCrossFadeTimeSecs;
    public float GetMusicStopBeforeLoadScreenCrossFadeTimeSecs() => musicStopBeforeLoadScreenCrossFadeTimeSecs; 
    public float GetMusicStartAfterLoadScreenCrossFadeTimeSecs() => musicStartAfterLoadScreenCrossFadeTimeSecs;
    public float GetMusicStartAfterLoadScreenDelayTimeShortSecs() => musicStartAfterLoadScreenDelayTimeShortSecs;
    public float GetMusicStartAfterLoadScreenDelayTimeLongSecs() => musicStartAfterLoadScreenDelayTimeLongSecs;

    public float GetFtueTrackedValueCap() => ftueTrackedValueCap;
    public CardPool GetBlightsWithFullTooltipDescriptionPool() => blightsWithFullTooltipDescriptionPool;

    public int GetStartOfTurnCards() => startOfTurnCards;

    /// <summary>
    /// Computes a card's upgrade slot count in three steps: the base count for its type, plus the
    /// card's own modifier, plus every relic effect that applies. The sum is then clamped to
    /// between 0 and that type's maximum. Only Monster, Spell and Equipment cards have slots.
    /// </summary>
    public int GetUpgradeSlots(CardState cardState, List<IModifyCardUpgradeSlotCountRelicEffect> relicEffects, RelicManager relicManager)
    {
        CardType cardType = cardState.GetCardType();
        CharacterData characterData = cardState.GetSpawnCharacterData();
        int upgradeSlots = 0;
        switch (cardType)
        {
            case CardType.Monster:
                upgradeSlots = unitUpgradeSlots;
                break;

            case CardType.Spell:
                upgradeSlots = spellUpgradeSlots;
                break;

            case CardType.Equipment:
                upgradeSlots = equipmentUpgradeSlots;
                break;

            default:
                // Any other card type returns 0 at once, before modifiers or relic effects are
                // looked at.
                return 0;
        }

        // Per-card changes are added before the relic effects, and the clamp applies only to the
        // final sum. A negative modifier can therefore be offset by a relic bonus before clamping.
        upgradeSlots += cardState.GetModifiedUpgradeSlotCount();

        if (relicEffects != null)
        {
            foreach (IModifyCardUpgradeSlotCountRelicEffect relicEffect in relicEffects)
            {
                // An effect counts only for cards of its own CardType. A Spell effect never
                // changes a Monster card's count.
                if (cardType != relicEffect.CardType)
                    continue;
                SubtypeData subtype = relicEffect.Subtype;
                // An effect with SubtypeData.None applies to every card of its type. An effect
                // with a subtype needs a spawn character, a relic manager and a passing subtype
                // check. If any of these is missing, the effect is skipped.
                if (subtype != SubtypeData.None && (characterData == null || relicManager == null || !MonsterManager.DoesCharacterPassSubtypeCheck(characterData, subtype, relicManager)))
                    continue;
                upgradeSlots += relicEffect.Value;
            }
        }

        // The three cases below cover every type that got past the first switch, so this starting
        // value is always replaced.
        int maxUpgradeSlots = upgradeSlots;
        switch (cardType)
        {
            case CardType.Monster:
                maxUpgradeSlots = unitMaxUpgradeSlots;
                break;

            case CardType.Spell:
                maxUpgradeSlots = spellMaxUpgradeSlots;
                break;

            case CardType.Equipment:
                maxUpgradeSlots = equipmentMaxUpgradeSlots;
                break;
        }
        // Example with the default inspector values: a Monster card has a base of 2, its own
        // modifier adds 1 and a matching relic adds 2, giving 5. That is clamped to
        // unitMaxUpgradeSlots = 4. A total of -1 would become 0.
        upgradeSlots = Math.Clamp(upgradeSlots, 0, maxUpgradeSlots);
        return upgradeSlots;
    }

    public CardSetBuilder GetInitialStarterDeck() => initialStarterDeck;

    public ClassData GetReformClassData() => reformClassData;

    public int GetNumSpawnPointsPerFloor() => numSpawnPointsPerFloor;
    public int GetCharacterCapacityPerFloor() => characterCapacityPerFloor;

    public int GetRelentlessIterationsUntilNotification() => relentlessIterationsUntilNotification;
    public int GetMaxMutatorCount() => maxMutatorCount;

    public int GetChampionUpgradesShown() => championUpgradesShown;

    public bool GetDrawChampionsInOpeningHand() => drawChampionsInOpeningHand;

    /// <summary>
    /// The flag picks the factor; the value is returned without any scaling here.
    /// </summary>
    public float GetClanXpFactor(bool forMainClan) => forMainClan ? mainClanXpFactor : subClanXpFactor;
    public int GetAlternateChampionUnlockLevel() => alternateChampionUnlockLevel;

    public CharacterData GetDefaultPyre() => defaultPyre;
    
    public SinsData GetEndlessScalingSins() => endlessScalingSins;
    public EndlessScalingData GetEndlessScalingData() => endlessScalingData;

    // -------------------
    // DRAFT COST
    // -------------------

    public Vector2Int GetDraftCost(RewardType rewardType, CollectableRarity rarity, MerchantData.Currency currency = MerchantData.Currency.Gold)
    {
        // Returns the CostRange of the first entry that matches rewardType and rarity, as a pair
        // of ints held in a Vector2Int.
        foreach (var cost in draftCosts)
        {
            // The currency test does not depend on the entry. For any currency other than Gold the
            // condition is false for every entry, so the loop finishes and the sentinel is
            // returned.
            if (cost.SameItem(rewardType, rarity) && currency == MerchantData.Currency.Gold)
            {
                return cost.CostRange;
            }
        }
        // Also returned when draftCosts is empty.
        return DraftCostNotFound;
    }

    // -------------------
    // TIMING
    // -------------------

    public TimingData GetNormalTimingData() => normalTiming;
    /// <summary>
    /// Each getter returns the asset's own instance, so reading a property on one records into that
    /// shared object's LastNameUsed and LastTimeUsed.
    /// </summary>
    public TimingData GetFastTimingData() => fastTiming;
    public TimingData GetUltraTimingData() => ultraTiming;
    public TimingData GetSuperUltraTimingData() => superUltraTiming;

    /// <summary>
    /// Built lazily on first use and then kept in a static field, so every BalanceData asset shares
    /// one instance. Its fields all keep their default of zero, which makes every pause and
    /// projectile speed 0. Static fields are not serialized, so this instance is never saved to the
    /// asset.
    /// </summary>
    public TimingData GetInstantTimingData() => _instantTimingData ??= new TimingData();

    public AnimationTimingData GetAnimationTimingData() => animationTiming;
    public CharacterAnimationData GetCharacterAnimationData() => characterAnimationData;
    public StoryEventTiming GetStoryEventTimingData() => storyEventTiming;
    public ChecklistChangeAnimationTiming GetChecklistAnimationTimingData() => checklistAnimationTiming;

    public IReadOnlyList<CardData> GetCardsThatResolveSimultaneouslyOnUnplayed() => cardsThatResolveSimultaneouslyOnUnplayed;
    public IReadOnlyList<CardUpgradeData> GetCardUpgradesThatResolveSimultaneouslyOnUnplayed() => cardUpgradesThatResolveSimultaneouslyOnUnplayed;
    public IReadOnlyList<string> GetRelicEffectStateNamesThatDoPiercingDamage() => relicEffectStateNamesThatDoPiercingDamage;

    public FtueTimingData GetFtueTimingData() => ftueTiming;
    public ScoringData GetScoringData() => scoreEventData;
    public SubtypeManager GetSubtypesData() => subtypesData;

    public MultiplayerEmoteDefinitionData GetMultiplayerEmoteDefinitionData() => multiplayerEmoteDefinitionData;
    
    // -------------------
    // XP
    // -------------------

    public void ApplyClassXP(ref int level, ref int xp)
	{
        // Spends xp on level-ups one level at a time, in order, while the XP held covers the next
        // level's cost. Both level and xp are updated in place. Example with the table [0, 100,
        // 200, 300]: level 1 and xp 250 pays 200 to reach level 2, leaving 50. That is less than
        // 300, so the loop stops at level 2 with xp 50.
        for (int i = level + 1; i <= GetMaximumClassLevel(); i++)
        {
            // Stops at the first level the remaining XP cannot pay for. A later, cheaper level is
            // not reached by skipping ahead.
            if (xp < xpRequiredPerClassLevel[i])
                break;

            xp -= xpRequiredPerClassLevel[i];
            ++level;
        }

        // At the maximum level any leftover XP is dropped. With the table above, level 2 and xp
        // 400 pays 300 to reach level 3, and the remaining 100 is reset to 0.
        if (!HasNextClassLevel(level))
        {
			xp = 0;
		}
	}

    public int GetXPRequiredForMaxClassLevel(int level, int currentXP)
    {
        // Starts from minus the XP already held, then adds the cost of every level above the
        // current one. With the table [0, 100, 200, 300], level 1 and currentXP 50 give -50 + 200
        // + 300 = 450.
        int xpRequired = -currentXP;
        for (int i = level + 1; i <= GetMaximumClassLevel(); i++)
        {
            xpRequired += xpRequiredPerClassLevel[i];
        }
        // Clamped so that holding more XP than is needed gives 0, never a negative amount. A level
        // already at the maximum also gives 0.
        return Max(xpRequired, 0);
    }

    public int GetXPRequiredForNextClassLevel(int classLevel)
	{
        int nextLevel = classLevel + 1;
        // Returns the table entry for the next level. At the maximum level, nextLevel is past the
        // end and the result is 0. Example: with four table entries, classLevel 1 gives
        // xpRequiredPerClassLevel[2], while classLevel 3 gives 0.
        return nextLevel >= 0 && nextLevel <= GetMaximumClassLevel() ? xpRequiredPerClassLevel[nextLevel] : 0;
	}

	/// <summary>
	/// False at the maximum level or above. With an empty table the maximum is -1, so this is false
	/// for every level of 0 or more.
	/// </summary>
	public bool HasNextClassLevel(int classLevel) => classLevel < GetMaximumClassLevel();

	/// <summary>
	/// Derived from the XP table rather than stored: four entries mean levels 0 to 3, so the
	/// maximum is 3.
	/// </summary>
	public int GetMaximumClassLevel() => xpRequiredPerClassLevel.Count - 1;

    // -------------------
    // FTUE
    // -------------------

    public GoldForSkippingRewardsData GetGoldForSkippingRewards() => goldForSkippingRewards;

    public RelicPool GetFtueBlessingPool() => ftueBlessingPool;
    public CovenantData GetFtueCovenant() => ftueCovenant;
    public StatusEffectsDisplayData GetStatusEffectsDisplayData() => statusEffectsDisplayData;
    public ColorDisplayData GetColorDisplayData() => colorDisplayData;

    /// <summary>
    /// Attackers on Team.Type.Monsters get sweepProjectileEndWorldX; every other team gets
    /// sweepProjectileEndLeftWorldX. Both values come from characterAnimationData.
    /// </summary>
    public float GetSweepProjectileEndWorldX(Team.Type attackerTeam) => attackerTeam != Team.Type.Monsters ? characterAnimationData.sweepProjectileEndLeftWorldX : characterAnimationData.sweepProjectileEndWorldX;

    /// <summary>
    /// Pairs a relic with the relic that replaces it. The list is returned as-is by
    /// GetCollectableRelicDataSubstitutions, and both fields carry AssertNotNull.
    /// </summary>
    [Serializable]
    public sealed class CollectableRelicDataSubstitution
    {
        [SerializeField] [AssertNotNull] private CollectableRelicData relicToSubstitute;
        [SerializeField] [AssertNotNull] private CollectableRelicData relicToSubstituteWith;

        public CollectableRelicData RelicToSubstitute => relicToSubstitute;
        public CollectableRelicData RelicToSubstituteWith => relicToSubstituteWith;
    }

    /// <summary>
    /// Pairs an upgrade to check for with an upgrade to add. Of the two fields, only upgradeToAdd
    /// carries AssertNotNull.
    /// </summary>
    [Serializable]
    public sealed class CardUpgradeOnAddCardToDiscardPile
    {
        [SerializeField] private CardUpgradeData upgradeToCheck;
        [SerializeField] [AssertNotNull] private CardUpgradeData upgradeToAdd;

        public CardUpgradeData UpgradeToCheck => upgradeToCheck;
        public CardUpgradeData UpgradeToAdd => upgradeToAdd;
    }

    /// <summary>
    /// One row of the draft cost table, keyed by reward type and rarity. GetDraftCost matches rows
    /// only through SameItem.
    /// </summary>
    [Serializable]
    public sealed class DraftCost
    {
        [SerializeField] private RewardType rewardType;
        [SerializeField] private CollectableRarity rarity;
        [SerializeField] private Vector2Int costRange;
        
        public Vector2Int CostRange => costRange;

        public bool SameItem(RewardType rewardType, CollectableRarity rarity)
        {
            // Both keys must match. An entry with the same reward type but a different rarity is
            // not the same item.
            return this.rewardType == rewardType && this.rarity == rarity;
        }
    }
    
    /// <summary>
    /// One row of the unlock table keyed by Distance. StoryEvent may be null, and
    /// GetDistanceOfTrueFinalBossStoryEvent skips rows where it is.
    /// </summary>
    [Serializable]
    public sealed class TrueFinalBossUnlockInfo
    {
        [SerializeField] private int distance;
        [SerializeField] private TitanTrialRewardData reward;
        [SerializeField] private StoryEventData storyEvent;

        public int Distance => distance;
        public TitanTrialRewardData Reward => reward;
        public StoryEventData StoryEvent => storyEvent;
    }

    #region RUN REWARDS
    /// <summary>
    /// Returns the first entry whose Distance equals distance exactly, or null. Being close to an
    /// entry's distance does not match it.
    /// </summary>
    public TrueFinalBossUnlockInfo GetTrueFinalBossUnlockInfo(int distance)
    {
        foreach (TrueFinalBossUnlockInfo info in trueFinalBossUnlockInfo)
        {
            if (info.Distance == distance)
            {
                return info;
            }
        }

        return null;
    }

    /// <summary>
    /// Counts every entry whose Distance is at or below distance. With distances [1, 3, 5], a
    /// distance of 4 gives 2. Entries that share a distance are each counted.
    /// </summary>
    public int GetNumTrueFinalBossTitanTrialsRequired(int distance)
    {
        int found = 0;
        foreach (var info in trueFinalBossUnlockInfo)
        {
            if (info.Distance <= distance)
            {
                found++;
            }
        }

        return found;
    }

    /// <summary>
    /// Walks the array from its last element back to its first and returns the Distance of the last
    /// entry that has a StoryEvent. The result follows array order, not the largest distance.
    /// </summary>
    public int GetDistanceOfTrueFinalBossStoryEvent()
    {
        for (int i = trueFinalBossUnlockInfo.Length - 1; i >= 0; i--)
        {
            if (trueFinalBossUnlockInfo[i].StoryEvent != null)
            {
                return trueFinalBossUnlockInfo[i].Distance;
            }
        }
        // Returned when no entry has a StoryEvent, and also when the array is empty.
        return 999;
    }

    /// <summary>
    /// Exposes the array itself, typed as an enumerable.
    /// </summary>
    public IEnumerable<TrueFinalBossUnlockInfo> GetTrueFinalBossUnlockInfos() => trueFinalBossUnlockInfo;
    #endregion

    #region REGION RUN SOULS

    /// <summary>
    /// The options are a struct, so the getter returns a copy and changes a caller makes do not
    /// reach the asset. The relic list below is returned as the live list.
    /// </summary>
    public RegionRunSoulOptionsData GetRegionRunSoulOptions() => regionRunSoulOptions;
    public List<RelicData> GetRelicsWhichDuplicateInRegionRun() => relicsWhichDuplicateInRegionRun;

    /// <summary>
    /// Plain integer settings copied by value wherever they are read.
    /// </summary>
    [Serializable]
    public struct RegionRunSoulOptionsData
    {
        public int unlocksForRunStartSelectButton2;
        public int unlocksForRunStartSelectButton3;
        public int draftRerollCount;
        public int draftRerollUnlocksForBonus1;
        public int draftRerollUnlocksForBonus2;
        public int draftRerollUnlocksForBonus3;
    }
    #endregion
    
    // -------------------
    // VALUES
    // -------------------

    [Serializable]
    public sealed class TimingData
    {
        /// <summary>
        /// Timing set with one float per pause, duration or speed. Each private value is read
        /// through a property that goes through GetTiming, and Copy builds a scaled copy of the
        /// whole set.
        /// </summary>
        [Tooltip("Pause before drawing our opening hand and starting the battle.")]
        [SerializeField] private float preBattlePause;

        [Tooltip("Pause before animating in the BattleHud at the start of battle.")]
        [SerializeField] private float preBattleHudAnimationPause;

        [Space, Tooltip("Pause at the end of the monster turn")]
        [SerializeField] private float monsterTeamTurnEnd;

        [Tooltip("After the OnTeamTurnBegin trigger happens for the monster team")]
        [SerializeField] private float monsterTeamBeginTurnTrigger;

        [Space, Tooltip("A pause before the hero turn begins")]
        [SerializeField] private float heroTurnBeginPause;

        [Tooltip("After the OnTeamTurnBegin trigger happens for the hero team")]
        [SerializeField] private float heroTeamBeginTurnTrigger;

        [Tooltip("Pause at the end of the hero turn")]
        [SerializeField] private float heroTeamTurnEnd;

        [Space, Tooltip("Pause for the camera to wait while the heroes ascend to a room")]
        [SerializeField] private float heroAscensionPause;
        
        [Tooltip("The amount of time it takes the camera to move between rooms before combat in the room")]
        [SerializeField] private float bossCameraCombatMoveDuration;

        [Space, Tooltip("Pause immediately after combat finishes in a room")]
        [SerializeField] private float roomCombatPause;

        [Tooltip("Pause immediately after combat finishes in a room")]
        [SerializeField] private float bossCombatPause;

        [Space, Tooltip("Pause immediately after post-combat actions finish in a room")]
        [SerializeField] private float roomActionPause;

        [Tooltip("Pause after a unit dies in combat")]
        [SerializeField] private float unitCombatDeathPause;

        [Tooltip("Pause after the player finishes placing their champions.")]
        [SerializeField] private float endPlacementPause;

        [Space, Tooltip("Time for character to move to background.")]
        [SerializeField] private float backgroundFadeTime;

        [Tooltip("Delay after characters move to background.")]
        [SerializeField] private float backgroundFadeDelayAfter;

        [Tooltip("Time for character to move to attack position.")]
        [SerializeField] private float teleportTime;

        [Tooltip("Time for movement animations to happen.")]
        [SerializeField] private float movementTime;

        [Tooltip("Pause when a unit has no attack")]
        [SerializeField] private float noAttackPause;

        [Tooltip("Pause after a character attacks when there are multiple attacks (except the last attack)")]
        [SerializeField] private float multiAttackDelay;

        [Tooltip("Amount of time to wind up an attack, including move back and pause before attacking forward")]
        [SerializeField] private float unitAttackWindUpDuration;

        [Tooltip("Amount of time to hold the attack pose after the wind up")]
        [SerializeField] private float unitAttackDuration;

        [Tooltip("Amount of time to wind up before firing")]
        [SerializeField] private float pyreAttackWindUpDuration;

        [Tooltip("Pause after a status effect triggers")]
        [SerializeField] private float statusEffectTriggered;

        [Tooltip("Speed of character projectile")]
        [SerializeField] private float unitProjectileSpeed;

        [Tooltip("Speed of pyre projectile")]
        [SerializeField] private float pyreProjectileSpeed;

        [Space, Tooltip("Pause after start of turn effect triggers on a relic")]
        [SerializeField] private float relicEffectStartOfTurnDelay;

        [Tooltip("Pause in between spawning of successive units on a floor due to RelicEffectSpawnUnitStartOfCombat.")]
        [SerializeField] private float relicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay;

        [Tooltip("Pause after spawning units via RelicEffect")]
        [SerializeField] private float relicEffectPostUnitSpawnPause;

        [Space, Tooltip("Pause before a character trigger happens")]
        [SerializeField] private float characterTriggerPreFire;

        [Tooltip("Pause after a character trigger happens")]
        [SerializeField] private float characterTriggerPostFire;

        [Space, Tooltip("Pause before a relic trigger happens")]
        [SerializeField] private float relicEffectPreFire;

        [Tooltip("Pause after a relic trigger happens")]
        [SerializeField] private float relicEffectPostFire;

        [Space, Tooltip("Time for a character hit reaction, including moving back and then returning")]
        [SerializeField] private float hitReactTime;

        [Tooltip("Amount of time to tween slide when dying before advancing")]
        [SerializeField] private float characterDeathSlideDuration;

        [Tooltip("Amount of time to tween slide when dying before advancing")]
        [SerializeField] private float bossDeathSlideDuration;

        [Tooltip("Pause for the camera to wait while characterse spawns")]
        [SerializeField] private float characterSpawnPause;

        [Tooltip("Pause for the camera to wait while the final boss spawns")]
        [SerializeField] private float bossCharacterSpawnPause;

        [Tooltip("Pause for the camera to wait while the final Hellforged boss spawns")]
        [SerializeField] private float hellforgedBossCharacterSpawnPause;

        [Tooltip("Pause for the camera to wait while the final boss moves")]
        [SerializeField] private float bossCharacterMovementPause;

        [Tooltip("Pause for the camera to wait while the treasure character spawns")]
        [SerializeField] private float treasureCharacterSpawnPause;

        [Space, Tooltip("A pause immediately after the last hero is killed before the Battle Complete message is displayed")]
        [SerializeField] private float postBattlePause;

        [Tooltip("Pause after TFB battle")]
        [SerializeField] private float postTFBBattlePause;
        
        [Space, Tooltip("During upgrade card animation, seconds to show un-upgraded card.")]
        public float cardShowDelayBeforeUpgrade;
        
        [Tooltip("During upgrade card animation, seconds to show upgraded card.")]
        public float cardShowDelayAfterUpgrade;
        
        [Tooltip("During upgrade card animation, seconds to wait between stat upgrades.")]
        public float delayBetweenStatUpgrade;

        [Tooltip("During upgrade card animation, seconds to show upgraded card.")]
        public float addBattleCardShowDelay;

        /// <summary>
        /// Each property passes its field's name, via nameof, and its value to GetTiming, which
        /// returns the value unchanged. Reading PreBattlePause therefore leaves LastNameUsed set to
        /// "preBattlePause".
        /// </summary>
        public float PreBattlePause => GetTiming(nameof(preBattlePause), preBattlePause);
        public float PreBattleHudAnimationPause => GetTiming(nameof(preBattleHudAnimationPause), preBattleHudAnimationPause);

        public float MonsterTeamTurnEnd => GetTiming(nameof(monsterTeamTurnEnd), monsterTeamTurnEnd);
        public float MonsterTeamBeginTurnTrigger => GetTiming(nameof(monsterTeamBeginTurnTrigger), monsterTeamBeginTurnTrigger);

        public float HeroTurnBeginPause => GetTiming(nameof(heroTurnBeginPause), heroTurnBeginPause);
        public float HeroTeamBeginTurnTrigger => GetTiming(nameof(heroTeamBeginTurnTrigger), heroTeamBeginTurnTrigger);
        public float HeroTeamTurnEnd => GetTiming(nameof(heroTeamTurnEnd), heroTeamTurnEnd);

        public float HeroAscensionPause => GetTiming(nameof(heroAscensionPause), heroAscensionPause);

        public float BossCameraCombatMoveDuration => GetTiming(nameof(bossCameraCombatMoveDuration), bossCameraCombatMoveDuration);

        public float RoomCombatPause => GetTiming(nameof(roomCombatPause), roomCombatPause);
        public float BossCombatPause => GetTiming(nameof(bossCombatPause), bossCombatPause);

        public float RoomActionPause => GetTiming(nameof(roomActionPause), roomActionPause);

        public float UnitCombatDeathPause => GetTiming(nameof(unitCombatDeathPause), unitCombatDeathPause);

        public float EndPlacementPause => GetTiming(nameof(endPlacementPause), endPlacementPause);

        public float BackgroundFadeTime => GetTiming(nameof(backgroundFadeTime), backgroundFadeTime);
        public float BackgroundFadeDelayAfter => GetTiming(nameof(backgroundFadeDelayAfter), backgroundFadeDelayAfter);

        public float TeleportTime => GetTiming(nameof(teleportTime), teleportTime);
        public float MovementTime => GetTiming(nameof(movementTime), movementTime);

        public float NoAttackPause => GetTiming(nameof(noAttackPause), noAttackPause);
        public float MultiAttackDelay => GetTiming(nameof(multiAttackDelay), multiAttackDelay);
        public float UnitAttackWindUpDuration => GetTiming(nameof(unitAttackWindUpDuration), unitAttackWindUpDuration);
        public float UnitAttackDuration => GetTiming(nameof(unitAttackDuration), unitAttackDuration);
        public float PyreAttackWindUpDuration => GetTiming(nameof(pyreAttackWindUpDuration), pyreAttackWindUpDuration);

        public float StatusEffectTriggered => GetTiming(nameof(statusEffectTriggered), statusEffectTriggered);

        public float UnitProjectileSpeed => GetTiming(nameof(unitProjectileSpeed), unitProjectileSpeed);
        public float PyreProjectileSpeed => GetTiming(nameof(pyreProjectileSpeed), pyreProjectileSpeed);

        public float RelicEffectStartOfTurnDelay => GetTiming(nameof(relicEffectStartOfTurnDelay), relicEffectStartOfTurnDelay);
        public float RelicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay => GetTiming(nameof(relicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay), relicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay);
        public float RelicEffectPostUnitSpawnPause => GetTiming(nameof(relicEffectPostUnitSpawnPause), relicEffectPostUnitSpawnPause);

        public float CharacterTriggerPreFire => GetTiming(nameof(characterTriggerPreFire), characterTriggerPreFire);
        public float CharacterTriggerPostFire => GetTiming(nameof(characterTriggerPostFire), characterTriggerPostFire);

        public float RelicEffectPreFire => GetTiming(nameof(relicEffectPreFire), relicEffectPreFire);
        public float RelicEffectPostFire => GetTiming(nameof(relicEffectPostFire), relicEffectPostFire);

        public float HitReactTime => GetTiming(nameof(hitReactTime), hitReactTime);
        public float CharacterDeathSlideDuration => GetTiming(nameof(characterDeathSlideDuration), characterDeathSlideDuration);
        public float BossDeathSlideDuration => GetTiming(nameof(bossDeathSlideDuration), bossDeathSlideDuration);

        public float CharacterSpawnPause => GetTiming(nameof(characterSpawnPause), characterSpawnPause);
        public float BossCharacterSpawnPause => GetTiming(nameof(bossCharacterSpawnPause), bossCharacterSpawnPause);
        public float HellforgedBossCharacterSpawnPause => GetTiming(nameof(hellforgedBossCharacterSpawnPause), hellforgedBossCharacterSpawnPause);
        public float BossCharacterMovementPause => GetTiming(nameof(bossCharacterMovementPause), bossCharacterMovementPause);

        public float TreasureCharacterSpawnPause => GetTiming(nameof(treasureCharacterSpawnPause), treasureCharacterSpawnPause);

        public float PostBattlePause => GetTiming(nameof(postBattlePause), postBattlePause);
        public float PostTFBBattlePause => GetTiming(nameof(postTFBBattlePause), postTFBBattlePause);

        /// <summary>
        /// Describe the most recent property read on this instance. Every read overwrites them, so
        /// after two reads only the second is visible. Copy does not set them, so a new copy starts
        /// with null and 0.
        /// </summary>
        public string LastNameUsed { get; private set; }
        public float LastTimeUsed { get; private set; }

        /// <summary>
        /// Records the name and value and then returns the value unchanged, so the recording never
        /// alters what callers receive.
        /// </summary>
        private float GetTiming(string name, float time)
        {
            LastNameUsed = name;
            LastTimeUsed = time;
            return time;
        }

        /// <summary>
        /// Multiplies every pause and duration by multiplier, including the four public fields, but
        /// divides the two projectile speeds by it, since a shorter timing needs a faster
        /// projectile. Example: multiplier 0.5 turns a pause of 2 into 1 and a speed of 10 into
        /// about 20. With the default of 1, adding float.Epsilon leaves the divisor at 1, so speeds
        /// are unchanged. With multiplier 0, a zero speed becomes 0/Epsilon = 0 instead of 0/0 =
        /// NaN.
        /// </summary>
        public TimingData Copy(float multiplier = 1)
        {
            // One field is not scaled: monsterTeamTurnEnd keeps its original value.
            return new TimingData()
            {
                preBattlePause = preBattlePause * multiplier,
                preBattleHudAnimationPause = preBattleHudAnimationPause * multiplier,
                monsterTeamTurnEnd = monsterTeamTurnEnd,
                monsterTeamBeginTurnTrigger = monsterTeamBeginTurnTrigger * multiplier,
                heroTurnBeginPause = heroTurnBeginPause * multiplier,
                heroTeamBeginTurnTrigger = heroTeamBeginTurnTrigger * multiplier,
                heroTeamTurnEnd = heroTeamTurnEnd * multiplier,
                heroAscensionPause = heroAscensionPause * multiplier,
                bossCameraCombatMoveDuration = bossCameraCombatMoveDuration * multiplier,
                roomCombatPause = roomCombatPause * multiplier,
                bossCombatPause = bossCombatPause * multiplier,
                roomActionPause = roomActionPause * multiplier,
                unitCombatDeathPause = unitCombatDeathPause * multiplier,
                endPlacementPause = endPlacementPause * multiplier,
                backgroundFadeTime = backgroundFadeTime * multiplier,
                backgroundFadeDelayAfter = backgroundFadeDelayAfter * multiplier,
                teleportTime = teleportTime * multiplier,
                movementTime = movementTime * multiplier,
                noAttackPause = noAttackPause * multiplier,
                multiAttackDelay = multiAttackDelay * multiplier,
                unitAttackWindUpDuration = unitAttackWindUpDuration * multiplier,
                unitAttackDuration = unitAttackDuration * multiplier,
                pyreAttackWindUpDuration = pyreAttackWindUpDuration * multiplier,
                statusEffectTriggered = statusEffectTriggered * multiplier,
                unitProjectileSpeed = unitProjectileSpeed / (multiplier + float.Epsilon),
                pyreProjectileSpeed = pyreProjectileSpeed / (multiplier + float.Epsilon),
                relicEffectStartOfTurnDelay = relicEffectStartOfTurnDelay * multiplier,
                relicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay = relicEffectSpawnUnitStartOfCombatSuccessiveUnitsDelay * multiplier,
                relicEffectPostUnitSpawnPause = relicEffectPostUnitSpawnPause * multiplier,
                characterTriggerPreFire = characterTriggerPreFire * multiplier,
                characterTriggerPostFire = characterTriggerPostFire * multiplier,
                relicEffectPreFire = relicEffectPreFire * multiplier,
                relicEffectPostFire = relicEffectPostFire * multiplier,
                hitReactTime = hitReactTime * multiplier,
                characterDeathSlideDuration = characterDeathSlideDuration * multiplier,
                bossDeathSlideDuration = bossDeathSlideDuration * multiplier,
                characterSpawnPause = characterSpawnPause * multiplier,
                bossCharacterSpawnPause = bossCharacterSpawnPause * multiplier,
                hellforgedBossCharacterSpawnPause = hellforgedBossCharacterSpawnPause * multiplier,
                bossCharacterMovementPause = bossCharacterMovementPause * multiplier,
                treasureCharacterSpawnPause = treasureCharacterSpawnPause * multiplier,
                postBattlePause = postBattlePause * multiplier,
                postTFBBattlePause = postTFBBattlePause * multiplier,
                cardShowDelayBeforeUpgrade = cardShowDelayBeforeUpgrade * multiplier,
                cardShowDelayAfterUpgrade = cardShowDelayAfterUpgrade * multiplier,
                delayBetweenStatUpgrade = delayBetweenStatUpgrade * multiplier,
                addBattleCardShowDelay = addBattleCardShowDelay * multiplier
            };
        }
    }

    /// <summary>
    /// Animation settings that GetAnimationTimingData returns directly. They are not wrapped in
    /// GetTiming and Copy does not scale them, so changing the timing set leaves these values
    /// unchanged.
    /// </summary>
    [Serializable]
    public class AnimationTimingData
    {
        [Tooltip("Time for player scroll input, independent of game speed")]
        public float playerScrollRoomDuration;

        [Tooltip("Tween time to character's resting location when a monster is spawning in.")]
        public float characterShiftTween;

        [Tooltip("Delay time before units recenter after a character has been killed")]
        public float characterDeathShiftDelay;

        [Tooltip("The amount of time it takes for the dissolve to complete")]
        public float characterDeathDissolveDuration;

        [Tooltip("The amount of time it takes to reveal the card tooltips for a card once it is hovered on.")]
        public float cardFocusedTooltipsDelay;

        [Tooltip("Default delay when adding a card to a pile when not in combat")]
        public float defaultAddCardShowDelay = 1;

        [Tooltip("Seconds it takes for a relentless enemy to wind up for a room destroy attack.")]
        public float relentlessEnemyRoomDestroyWindup;

        [Tooltip("Seconds for relentless enemy in attack pose for a room destroy attack.")]
        public float relentlessEnemyRoomDestroyAttackDuration;

        [Tooltip("Seconds for delay before relentless enemy room destroy FX occurs.")]
        public float relentlessEnemyRoomDestryFxDelay;

        [Space, Tooltip("Duration of a single card play animation.")]
        public float cardPlayAnimationDuration;

        [Tooltip("Delay before spawning a unit from a card to give the animation time to play")]
        public float cardSpawnAnimationDelay;

        [Tooltip("Duration of a single card discard animation.")]
        public float cardDiscardAnimationDuration;

        [Tooltip("Duration of a single card added animation.")]
        public float cardAddedAnimationDuration;

        [Tooltip("Duration of a frozen card animation.")]
        public float cardFrozenAnimationDuration;

        [Tooltip("Duration of a single treasure card discard animation.")]
        public float cardTreasureDiscardDelayDuration;

        [Tooltip("Duration of a single card discard animation when triggered by another card.")]
        public float cardTriggerDiscardDelayDuration;

        [Tooltip("Duration of a single card discard animation.")]
        public float cardSpawnVFXDelay;

        [Tooltip("Time between the discard animations of each card discarded at the end of the turn.")]
        public float handDiscardAnimationDelay;

        [Tooltip("Time between the discard animations of each card discarded by a Card Effect.")]
        public float cardEffectDiscardAnimationDelay;

        [Tooltip("Duration of a single card draw animation.")]
        public float cardDrawAnimationDuration;
        
        [Tooltip("Duration of a single card draw animation.")]
        public float cardConsumeReturnAnimationDuration;

        [Tooltip("Time between the draw animations when drawing multiple cards at once.")]
        public float cardDrawAnimationDelay;

        [Tooltip("Pause before Reserve discard animation.")]
        public float preDiscardReservePause;

        [Tooltip("Pause after Reserve discard animation.")]
        public float postDiscardReservePause;

        [Tooltip("If true, we'll still play the standard death animations for dying TFB units")]
        public bool allowDissolveDuringTfbDeath;

        [Tooltip("Time to hold the camera at the kill position.")]
        public float killCamHoldDuration = 1.5f;

        [Tooltip("Time to hold the camera after the TFB kill before playing VFX")]
        public float killCamTrueFinalBossHoldDuration = 1;

        [Tooltip("Time before death animations start playing after killing the TFB")]
        public float postTfbDeathAnimationPause = 1;

        [Tooltip("Time to hold the camera at the kill position.")]
        public float pyrekillCamHoldDuration = 0.75f;

        [Tooltip("Time to hold the camera at the kill position.")]
        public float pyrekillCamTranslationDuration = 0.75f;

        [Tooltip("Time to pause before removing the boss unit.")]
        public float bossKillDeathPause = 0.25f;

        [Space, Tooltip("Multiplied by the distance a floating reward has to travel when collecting rewards.")]
        public float floatingRewardMoveDuration;

        [Tooltip("Duration of the presence notification tween entrance/exit.")]
        public float presenceNotificationTweenDuration;

        [Tooltip("Time a live presence notification stays onscreen before disappearing.")]
        public float presenceNotificationShowTime;

        [Tooltip("Amount of time to wait before closing the deck screen after upgrading a card")]
        public float deckScreenUpgradeVFXDuration = 1.5f;

        [Tooltip("Trigger a map node that we just clicked on before the train is finished driving there, at this % of the distance traveled (1 is not early at all.)")]
        public float percentTraveledIntoSectionToTriggerMapNode = 1;

        [Tooltip("Delay before music notification is shown at the beginning of battle.")]
        public float musicNotificationDelayTime;

        [Space, Tooltip("How long each line of merchant chatter (including greetings and thanks) shows for.")]
        public float merchantChatterShowTime;

        [Tooltip("How long between lines of chatter while the merchant is idle.")]
        public float merchantChatterIdleTime;

        [Tooltip("How long between lines of chatter while the merchant is idle.")]
        public float battleChatterIdleTime;

        [Space, Tooltip("How long it takes the ice to fade when reaching a new map section.")]
        public float mapSectionIceFadeDuration;

        [Tooltip("How long it takes the player train to across the map (multiplied by the distance it's moving.)")]
        public float mapTrainMovementFactor;

        /// <summary>
        /// Draft reveal settings; the initializers are defaults only for newly created assets.
        /// </summary>
        [Header("Card draft animation")]
        public float draftCardSpreadDelay = 0.3f;
        public float draftCardSpreadDuration = 0.3f;
        public float draftCardSpreadRotation = -5f;

        public float draftCardFlipDelay = 0.1f;

        public float draftAnimateInDurationMultiplier = 1f;

        public float draftCardTimeToFlip = 0.2f;

        public float draftNonCardTimeToFlip = 0.2f;

        /// <summary>
        /// Mix sequencing values: one delay after an effect plus three scale factors.
        /// </summary>
        [Header("Mix sequencing")]
        public float mixDelayAfterEffect = 1;
        public float mixAnimateInDurationMultiplier = 0.5f;

        public float mixNewInfusionGenerationTimeScale = 1.5f;

        public float mixInfusionUpgradeTimeScale = 1.5f;

        [Header("Reanimate")]
        public float delayAfterReanimation = 0.5f;

        /// <summary>
        /// Three minimum-damage thresholds, one each for the small, medium and large screen shake.
        /// Nothing here checks that they are in ascending order.
        /// </summary>
        [Space]
        [Tooltip("Minimum damage to trigger SMALL damage screen shake.")]
        public int damageShakeSmallBucketMin;

        [Tooltip("Minimum damage to trigger MEDIUM damage screen shake.")]
        public int damageShakeMediumBucketMin;

        [Tooltip("Minimum damage to trigger LARGE damage screen shake.")]
        public int damageShakeLargeBucketMin;

        [Header("DeckScreen animation")]
        public float deckScreenCardAnimateInDelay = 0.15f;
        public float deckScreenCardAnimateInDuration = 0.1f;
        public float deckScreenCardAnimateInInterval = 0.03f;
        public float deckScreenCardAnimateOutDuration = 0.05f;

        [Header("Hold-to-skip")]
        public float holdToSkipDelay = 1f;

        [Header("GameOver animation")] public float gameOverScoreTweenDuration;

        public float gameOverTimeBetweenTweens;

        public float gameOverXpTweenDuration;

        public float scoreDisplayNotificationDuration;

        public float scoreDisplayNotificationYOffset;
    }

    /// <summary>
    /// Positions and fades for characters. GetSweepProjectileEndWorldX reads the two sweep fields
    /// at the end of this class.
    /// </summary>
    [Serializable]
    public class CharacterAnimationData
    {
        [Tooltip("Alpha of UI under background characters.")]
        public float backgroundFadeDetailsAlpha;

        [Tooltip("Alpha of background characters.")]
        public float backgroundFadeAlpha = 0.7f;

        [Tooltip("Grayscale of background characters.")]
        public float backgroundGrayscale = 1;

        [Tooltip("Distance to move away from camera for background characters.")]
        public float backgroundFadeDistZ = 3;

        [Space, Tooltip("When attacking tower, position of tower for teleporting next to it.")]
        public float teleportTowerWorldX = 6f;

        [Tooltip("When attacking boss, position of boss for teleporting next to it.")]
        public float teleportBossWorldX = 9f;

        [Tooltip("Distance to move back when hit.")]
        public float hitReactBackDist = 0.1f;

        [Tooltip("How much (0-1) of the hit react is moving back.  The rest is returning to position.")]
        public float hitReactBackTimePct = 0.4f;

        [Tooltip("Distance to slide back when dying.")]
        public float deathSlideDist = 0.7f;

        /// <summary>
        /// The value used when the attacking team is Team.Type.Monsters.
        /// </summary>
        [Tooltip("The right far wall of the room where a player sweep projectile ends.")]
        public float sweepProjectileEndWorldX;

        /// <summary>
        /// The value used for every other attacking team.
        /// </summary>
        [Tooltip("The left wall of the room where an enemy sweep projectile ends.")]
        public float sweepProjectileEndLeftWorldX;
    }

    /// <summary>
    /// Pause lengths, in seconds, for the FTUE intros, returned unscaled by GetFtueTimingData.
    /// </summary>
    [Serializable]
    public class FtueTimingData
    {
        [Tooltip("Time to pause after scrolling the camera to the top room during the pyre intro.")]
        public float pyreIntroPause = 0.25f;

        [Tooltip("Time to pause before selecting the champion in their hand during the monster intro.")]
        public float monsterIntroPause = 1f;

        [Tooltip("Time to pause before highlighting the boss for the relentless intro.")]
        public float relentlessIntroPause = 1f;

        [Tooltip("Time to pause before highlighting the consume pile with a message.")]
        public float exhaustIntroPause = 1f;

        [Tooltip("Time to pause before highlighting the explosive unit and explaining triggers.")]
        public float triggerUnitIntroPause = 1f;
    }

    /// <summary>
    /// Story event text timing: a fade duration for each line, a typing delay for each character,
    /// and a pause between blocks of content.
    /// </summary>
    [Serializable]
    public class StoryEventTiming
    {
        [Tooltip("Time for each line of the story event to fade in.")]
        public float contentAppearDuration = 0.5f;

        [Tooltip("Delay between each character as the text is typed in.")]
        public float textCharacterDelay = 0.02f;

        [Tooltip("Pause between revealing story content (blocks of text and choice buttons.)")]
        public float pause = 0.2f;
    }

    /// <summary>
    /// Duration of each checklist change animation and the spacing between them.
    /// </summary>
    [Serializable]
    public class ChecklistChangeAnimationTiming
    {
        public float changeAnimationDuration = 0.5f;
        public float changeAnimationSpacing = 0.1f;
    }

    /// <summary>
    /// Gold amounts for each kind of skipped reward. Being a struct, it is returned by value from
    /// GetGoldForSkippingRewards, so callers get their own copy.
    /// </summary>
    [Serializable]
    public struct GoldForSkippingRewardsData
    {
        public int cardDraft;
        public int blessingDraft;
        public int championUpgradeDraft;

        [Space]
        public int individualBlessing;
        public int individualCard;
        public int purge;
        public int levelUpUnit;
    }
}
