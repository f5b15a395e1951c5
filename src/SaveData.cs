/*
 * Holds the state of one run so it can be saved and restored: the deck and its card variants,
 * relics, souls, merchant, story, follow-up and reward states, tower HP, gold, per-node trial and
 * boss data, and history lists. Most getters hand out the live lists, so callers change saved
 * state in place rather than through setters. On load, the version upgrade, the blessing sanitizer
 * and the two load-from-file passes bring the data up to date and drop duplicate or unresolvable
 * entries. Scores, victory type and relic battle counts are not stored; they are derived on demand
 * from the completed-battle records, the HP checkpoints and the run state's current loop and
 * distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// startingConditions, completedBattles and the version, class ID and run type accessors used below
/// are not declared here; they come from BaseSaveData.
/// </summary>
public class SaveData : BaseSaveData
{
	[SerializeField]
	[HideInInspector]
	[FormerlySerializedAs("relics")]
	private List<RelicState> blessings = new List<RelicState>();
	/// <summary>
	/// Not marked for Unity serialization, so a JsonUtility round trip leaves this at a new empty
	/// list; CreatePreviewCopy reassigns it afterwards. AddCovenants also passes the same entries
	/// to startingConditions.
	/// </summary>
	private List<CovenantState> covenants = new List<CovenantState>();
	private List<MutatorState> mutators = new List<MutatorState>();
	
	[SerializeField]
	[HideInInspector]
	private RelicModifiedRules relicModifiedRules = new RelicModifiedRules();
	
	/// <summary>
	/// Not serialized by Unity; it is only set through SetPyreArtifactState and is null until then.
	/// </summary>
	private PyreArtifactState pyreArtifactState;

	[SerializeField]
	[HideInInspector]
	private List<PregeneratedRelicReward> pregeneratedRelicRewards = new List<PregeneratedRelicReward>();

	[Serializable]
	public sealed class PregeneratedRelicReward
	{
		public PregeneratedRewardID id;
		public string relicDataID;
		public string grantableRewardDataID;
		public bool fromReroll;

		/// <summary>
		/// The RelicData overload of AddPregeneratedRelicReward passes null for
		/// grantableRewardDataID, so readers must allow a relic ID without a grantable reward ID.
		/// </summary>
		public PregeneratedRelicReward(string relicRewardGiverID, RewardState.Location location, string relicDataID, string grantableRewardDataID, bool fromReroll = false)
		{
			id = new PregeneratedRewardID(relicRewardGiverID, location);
			this.relicDataID = relicDataID;
			this.grantableRewardDataID = grantableRewardDataID;
			this.fromReroll = fromReroll;
		}
	}
	
	//what it says on the tin
	public List<RelicState> GetBlessings() {return blessings;}
	public List<CovenantState> GetCovenants() {return covenants;}
	public List<MutatorState> GetMutators() {return mutators;}
	public RelicModifiedRules GetRelicModifiedRules() {return relicModifiedRules;}
	public PyreArtifactState GetPyreArtifactState() {return pyreArtifactState;}
	/// <summary>
	/// Returns the live souls list, which is declared further down with the other serialized lists.
	/// </summary>
	public List<SoulState> GetSouls() {return souls;}
	

	[SerializeField]
	[HideInInspector]
	private List<CardState> deckState = new List<CardState>();

	[SerializeField]
	[HideInInspector]
	private List<CardState> cachedDeckState = new List<CardState>();
	
	[SerializeField]
	[HideInInspector]
	private int inscryptionPathFilters = -1;

	[SerializeField]
	[HideInInspector]
	private List<CardState> mergedCardStates = new List<CardState>();

	[SerializeField]
	[HideInInspector]
	private List<CardState> graftedCardStates = new List<CardState>();

	[SerializeField]
	[HideInInspector]
	private List<CardState> boxedCardStates = new List<CardState>();

	[SerializeField]
	private List<string> permanentlyDisabledAbilities = new List<string>();
	
	[SerializeField]
	[HideInInspector]
	private List<MerchantGoodState> merchantGoodStates = new List<MerchantGoodState>();

	[SerializeField]
	[HideInInspector]
	private List<StoryEventState> storyEventStates = new List<StoryEventState>();
	
	[SerializeField]
	[HideInInspector]
	private List<FollowupEventState> followupEventStates = new List<FollowupEventState>();

	[SerializeField]
	[HideInInspector]
	private List<RewardState> rewardStates = new List<RewardState>();
	

	[SerializeField]
	[HideInInspector]
	private int currentBranch;

	[SerializeField]
	[HideInInspector]
	private bool isEndless;
	
	[SerializeField]
	private bool isRegionRun;
	
	[SerializeField]
	[HideInInspector]
	private bool inscryptionEventSuccess;

	[SerializeField]
	[HideInInspector]
	private bool hasDestroyedBananaRelic;

	[SerializeField]
	[HideInInspector]
	private int bananaCombatRoundCount;

	[SerializeField]
	[HideInInspector]
	private RunState runState = new RunState();


	[SerializeField]
	[HideInInspector]
	private ObfuscatedNumber maxTowerHP = new ObfuscatedNumber(0);

	[SerializeField]
	[HideInInspector]
	private ObfuscatedNumber towerHP = new ObfuscatedNumber(0);

	[SerializeField]
	[HideInInspector]
	private List<int> towerHPOverTime = new List<int>();

	[SerializeField]
	[HideInInspector]
	private List<int> towerMaxHPOverTime = new List<int>();

	[SerializeField]
	[HideInInspector]
	private ObfuscatedNumber towerModifiedBaseAttack = new ObfuscatedNumber(0);

	[SerializeField]
	[HideInInspector]
	private ObfuscatedNumber gold = new ObfuscatedNumber(0);

	[SerializeField]
	[HideInInspector]
	private List<int> goldOverTime = new List<int>();

	[SerializeField]
	[HideInInspector]
	private ObfuscatedNumber dragonsHoard = new ObfuscatedNumber(0);

	[SerializeField]
	[HideInInspector]
	private ObfuscatedNumber dragonsHoardCap = new ObfuscatedNumber(0);

	[SerializeField]
	[HideInInspector]
	private ObfuscatedNumber forgePoints = new ObfuscatedNumber(0);

	[SerializeField]
	[HideInInspector]
	private GameSequence gameSequence = GameSequence.Initial;

	[SerializeField]
	[HideInInspector]
	private bool isEndlessStartRunDraftCompleted = false;

	[SerializeField]
	[HideInInspector]
	private bool areRunOpeningRewardsCompleted = false;

	// This is here to track if a player had their focus toggled on or off.
	[SerializeField]
	[HideInInspector]
	private bool forgeActiveToggle;

	[SerializeField]
	[HideInInspector]
	private int combatScore;
	
	[SerializeField]
	[HideInInspector]
	private int runTime;

	[SerializeField]
	[HideInInspector]
	private string storyStateJson = string.Empty;

	[SerializeField]
	[HideInInspector]
	private StoryRecord storyRecord = new StoryRecord();

	[SerializeField]
	[HideInInspector]
	private RandomState randomState = new RandomState();

	[NonSerialized]
	private List<TrialDataBucket> trialDataBuckets = new List<TrialDataBucket>();

	// used for rewards created in dialogue that can be granted later during a dialogue event
	[SerializeField]
	[HideInInspector]
	private List<string> grantableCardRewards = new List<string>();

	// used for rewards created in dialogue that can be granted later during a dialogue event
	[SerializeField]
	[HideInInspector]
	private List<string> grantableRelicRewards = new List<string>();

	// used for rewards created in dialogue that can be granted later during a dialogue event
	[SerializeField]
	[HideInInspector]
	private List<string> grantableEnhancerRewards = new List<string>();

	[SerializeField]
	[HideInInspector]
	private RunStats runStats = new RunStats();


	[SerializeField]
	[HideInInspector]
	private List<RelicStateRecord> relicRecords = new List<RelicStateRecord>();

	[Serializable]
	public sealed class RelicStateRecord
	{
		public RelicState relicState;
		public int loopIndexGranted;
		public int distanceGranted;

		public RelicStateRecord(RelicState relicState, int loopIndexGranted, int distanceGranted)
		{
			this.relicState = relicState;
			this.loopIndexGranted = loopIndexGranted;
			this.distanceGranted = distanceGranted;
		}
	}

	/// <summary>
	/// Unity's JsonUtility stores enums as their integer values, so inserting or reordering members
	/// here would change the meaning of sequences already saved.
	/// </summary>
	public enum GameSequence
	{
		Initial,
		InBattle,
		BattlePostCombatRewards,
		DestinationReached,
		GameOver,
		LeavingBattle,
		BattleIntro,
		TransitioningIntoSection,
		RegionSelection
	}

	public enum RelicReserveType
	{
		Normal,
		Trial,
		Mutator,
		Event
	}

	/// <summary>
	/// Returned by UpgradeToCurrentVersion. UpgradedSuccessfully also covers a save that was
	/// already current but had a battle replay reverted.
	/// </summary>
	public enum UpgradeResult
	{
		NoUpgradeNeeded,
		UpgradedSuccessfully,
		UpgradeFailed
	}
	
	[SerializeField]
	[HideInInspector]
	private RelicPersistentState relicPersistentState = new RelicPersistentState();
	
	[SerializeField]
	[HideInInspector]
	protected ReplayData replayData = new ReplayData();
	
	[Serializable]
	public struct UnlockProgress
	{
		// Id of the node this unlock is for
		public string dataId;
		// This could be out of date if the unlock progress changed in the balance file.
		public int progress;
		public MetagameSaveData.UnlockedFeature unlockType;

		public UnlockProgress(string dataId, int progress, MetagameSaveData.UnlockedFeature unlockType)
		{
			this.dataId = dataId;
			this.progress = progress;
			this.unlockType = unlockType;
		}
	}

	[SerializeField]
	[HideInInspector]
	private List<UnlockProgress> unlockProgressAtBegOfRun = new List<UnlockProgress>();
	
	[SerializeField]
	[HideInInspector]
	private List<SoulState> souls = new List<SoulState>();
	
	[SerializeField]
	[HideInInspector]
	private List<string> obtainedUniqueEndlessRewards = new List<string>();

	[SerializeField]
	[HideInInspector]
	private List<int> regionRunVisitedRegions = new List<int>();

	[SerializeField]
	[HideInInspector]
	private List<string> regionRunDefeatedBosses = new List<string>();
	
    public List<SaveData.PregeneratedRelicReward> GetPregeneratedRelicRewards()
    {
	    return GetRelicReward(false);
    }

    public List<SaveData.PregeneratedRelicReward> GetRerolledPregeneratedRelicRewards()
    {
	    return GetRelicReward(true);
    }

    public int InscryptionPathFilters { get { return inscryptionPathFilters; } }
    public bool InscryptionEventSuccess { get { return inscryptionEventSuccess; } }
    public bool HasDestroyedGrosMichelRelic { get { return hasDestroyedBananaRelic; } }
    public int BalatroGrosMichelCombatRoundCount { get { return bananaCombatRoundCount; } }

    public void GenerateInscryptionEventPath()
    {
	    // Draws the path filter from RandomManager between 0 and 8 on the Rewards stream. It
	    // clears the success flag so that a freshly generated path always starts out incomplete.
	    inscryptionPathFilters = RandomManager.Range(0, 8, RngId.Rewards);
	    inscryptionEventSuccess = false;
    }

    public void CompleteInscryptionEvent()
    {
	    inscryptionEventSuccess = true;
    }

    public void SetHasDestroyedGrosMichelRelic()
    {
	    hasDestroyedBananaRelic = true;
    }

    public void IncrementBalatroGrosMichelCombatRoundCount()
    {
	    bananaCombatRoundCount++;
    }
    
    private List<PregeneratedRelicReward> GetRelicReward(bool fromReroll)
    {
	    // Copies the list and then filters the copy, so removals never touch the saved list. The
	    // entries themselves are shared with it. Walking backwards keeps the remaining indices
	    // valid after a RemoveAt. Example: [A(false), B(true), C(false)] gives [B] when fromReroll
	    // is true and [A, C] when it is false.
	    var result = new List<PregeneratedRelicReward>(pregeneratedRelicRewards);

	    for (int i = result.Count - 1; i >= 0; i--)
	    {
		    if (fromReroll && result[i].fromReroll == false) //remove everything but fromReroll
		    {
				result.RemoveAt(i);
		    }
		    else if (fromReroll == false && result[i].fromReroll) // remove if fromReroll
		    {
			    result.RemoveAt(i);
		    }
	    }

	    return result;
    }

    public int GetCurrentBranch() { return currentBranch; }
    public void SetCurrentBranch(int branch) { currentBranch = branch; }

    public bool IsEndless() { return isEndless; }
    public void SetEndless() { isEndless = true; }
    /// <summary>
    /// The tier is stored in startingConditions rather than in this class, and the
    /// RegionRunDifficultyTier property reads it back from there.
    /// </summary>
    public void SetRegionRunDifficultyTier(int difficultyTier) { startingConditions.SetRegionRunDifficultyTier(difficultyTier); }

    public int RegionRunDifficultyTier
    {
	    get
	    {
		    return startingConditions.GetRegionRunDifficultyTier();
	    }
    }

    public List<CardState> GetDeckState() { return deckState; }
    public List<CardState> GetCachedDeckState() { return cachedDeckState; }
    public List<CardState> GetMergedCardStates() { return mergedCardStates; }
    public List<CardState> GetGraftedCardStates() { return graftedCardStates; }
    public List<CardState> GetBoxedCardStates() { return boxedCardStates; }

    public RunState GetRunState() { return runState; }
    
    public StoryRecord GetStoryRecord() { return storyRecord; }
    
    public RunStats GetRunStats() { return runStats; }

    public IReadOnlyList<string> GetObtainedUniqueEndlessRewards()
    {
	    // Returns the live list typed as read-only, so it reflects later additions.
	    return obtainedUniqueEndlessRewards;
    }
    
    public void MarkEndlessRewardAsObtained(string rewardID)
    {
	    obtainedUniqueEndlessRewards.Add(rewardID);
    }

    [SerializeField]
    [HideInInspector]
    private bool wasDevCheatUsed;
    public bool WasDevCheatUsed()
    {
	    return wasDevCheatUsed;
    }

    public void SetWasDevCheatUsed(bool wasUsed)
    {
	    wasDevCheatUsed = wasUsed;
    }

    public List<MerchantGoodState> GetMerchantGoodStates(RewardState.Location location = null, bool activeOnly = false)
    {
	    // When activeOnly is false, the location is ignored and the live list is returned, so
	    // callers may change saved state through it. When it is true, a new list holds only the
	    // goods whose IsActive(location) is true.
	    if (!activeOnly)
	    {
		    return merchantGoodStates;
	    }

	    var activeGoods = new List<MerchantGoodState>(merchantGoodStates.Count);
	    foreach (MerchantGoodState merchantGood in merchantGoodStates)
	    {
		    if (merchantGood.IsActive(location))
		    {
			    activeGoods.Add(merchantGood);
		    }
	    }

	    return activeGoods;
    }

    public void AddMerchantGood(MerchantGoodState good)
    {
	    merchantGoodStates.Add(good);
    }

    public bool HasMerchantGood(MerchantGoodState query, out MerchantGoodState savedGood)
    {
	    savedGood = null;
	    // Matches on the reward data ID rather than on the object, and returns the first match.
	    foreach (MerchantGoodState good in merchantGoodStates)
	    {
		    if (good.RewardData.GetID() == query.RewardData.GetID())
		    {
			    savedGood = good;
			    return true;
		    }
	    }

	    return false;
    }

    public void ClearMerchantGoodStates(RewardState.Location location, bool skipServices)
    {
	    // Goods are not removed; each one is only taken off the given location. With skipServices
	    // false every good is affected. With it true, services keep their location and all other
	    // goods lose it.
	    foreach (MerchantGoodState good in merchantGoodStates)
	    {
		    if (!skipServices || !good.IsService)
		    {
			    good.RemoveFromLocation(location);
		    }
	    }
    }

    public void ClearAllMerchantGoodStates()
    {
	    merchantGoodStates.Clear();
    }

    public List<StoryEventState> GetActiveStoryEventStates(int distance)
    {
	    // Returns a new list of the events active at this distance, keeping their saved order.
	    // Index-based lookups below count positions in this filtered list, not in
	    // storyEventStates.
	    List<StoryEventState> storyEvents = new List<StoryEventState>(storyEventStates.Count);
	    foreach (StoryEventState story in storyEventStates)
	    {
		    if (story.IsActive(distance))
		    {
			    storyEvents.Add(story);
		    }
	    }

	    return storyEvents;
    }

    public StoryEventState GetStoryEventAtIndex(int distance, int index)
    {
	    List<StoryEventState> storyEvents = GetActiveStoryEventStates(distance);
	    // A negative or too-large index is logged as a save problem, and null is returned instead
	    // of throwing.
	    if (index >= 0 && index < storyEvents.Count)
	    {
		    return storyEvents[index];
	    }

	    Log.Error(LogGroups.Save,
			    $"Requested story in save at index {index} but only {storyEvents.Count} active stories exist for distance {distance}. Check save file.");
	    return null;
    }

    public bool HasStoryEventAtIndex(int distance, int index)
    {
        // Uses the same filtered index space as GetStoryEventAtIndex, so callers can check before
        // that method would log an error.
        return GetActiveStoryEventStates(distance)?.HasIndex(index) ?? false;
    }

    public void AddStoryEvent(StoryEventState story)
    {
	    storyEventStates.Add(story);
    }

    public bool HasStoryEvent(StoryEventState query, out StoryEventState savedEvent)
    {
	    savedEvent = null;
	    // Compares with Equals against each saved event and hands back the saved instance, which
	    // may be a different object from the query.
	    foreach (StoryEventState story in storyEventStates)
	    {
		    if (story.Equals(query))
		    {
			    savedEvent = story;
			    return true;
		    }
	    }

	    return false;
    }

    public bool HasStoryEvent(StoryEventData query)
    {
	    foreach (StoryEventState story in storyEventStates)
	    {
		    // Unlike the overload above, this compares the event's data rather than the state
		    // object, and reports only whether a match exists.
		    if (story.StoryEventData == query)
		    {
			    return true;
		    }
	    }

	    return false;
    }

    public void ClearAllStoryEventStates()
    {
	    storyEventStates.Clear();
    }

	public void LoadStoryEventsFromFile(AllGameData allGameData, SaveManager saveManager)
	{
		//remove any of those bad boys. Iterating in reverse here so if we remove one, it doesn't mess with our loop.
		for (int i = storyEventStates.Count - 1; i >= 0 ; i--)
		{
			if (false == storyEventStates[i].LoadFromFile(allGameData, saveManager))
			{
				storyEventStates.RemoveAt(i);
			}
		}
		//and repeat for our follow ups.
		for (int i = followupEventStates.Count - 1; i >= 0; i--)
		{
			if (false == followupEventStates[i].LoadFromFile(allGameData, saveManager))
			{
				followupEventStates.RemoveAt(i);
			}
		}
	}

	public void AddFollowupEvent(FollowupEventState followupState)
	{
		followupEventStates.Add(followupState);
	}

	public bool HasFollowupEvent(StoryEventData eventData)
	{
		// Claimed follow-ups also count here, whereas GetActiveFollowupEvents leaves them out.
		foreach(FollowupEventState followupState in followupEventStates)
		{
			if(followupState.StoryEventData == eventData)
			{
				return true;
			}
		}

		return false;
	}


	public List<FollowupEventState> GetActiveFollowupEvents()
	{
		var followupEvents = new List<FollowupEventState>(followupEventStates.Count);

		foreach(FollowupEventState followupState in followupEventStates)
		{
			if(!followupState.Claimed)
			{
				followupEvents.Add(followupState);
			}
		}

		return followupEvents;
	}

	public void ClearAllFollowupEventStates()
	{
		followupEventStates.Clear();
	}

	public List<RewardState> GetRewardStates(RewardState.Location location, bool unclaimedOnly = false)
	{
		var rewards = new List<RewardState>(rewardStates.Count);
		foreach (RewardState reward in rewardStates)
		{
			// A reward is kept when it is active at the location and is not excluded for being
			// claimed. Claimed rewards are dropped only when unclaimedOnly is true. Example: for
			// an active, claimed reward, unclaimedOnly false keeps it and unclaimedOnly true drops
			// it.
			if (reward.IsActive(location) && !(reward.Claimed && unclaimedOnly))
			{
				rewards.Add(reward);
			}
		}

		return rewards;
	}

	public void AddReward(RewardState reward)
	{
		rewardStates.Add(reward);
	}
	


    public bool HasReward(RewardState query, out RewardState savedReward)
    {
		savedReward = null;
		// Returns the first saved reward that Equals the query, handing back the stored instance.
		foreach (RewardState reward in rewardStates)
		{
			if (reward.Equals(query))
			{
				savedReward = reward;
				return true;
			}
		}

		return false;
    }

	public void ClearAllRewardStates()
	{
		rewardStates.Clear();
	}

    public List<string> GetGrantableCardRewards() { return grantableCardRewards; }
    public List<string> GetGrantableRelicRewards() { return grantableRelicRewards; }
    public List<string> GetGrantableEnhancerRewards() { return grantableEnhancerRewards; }

    public void SaveGeneratedGrantableReward<T>(T data) where T : GrantableRewardData, IGrantableDataFromFileLoadable
    {
	    // The ID is set from the data before serialization so that it is included in the stored
	    // JSON. The branches compare the exact type T, so a T matching none of the three listed
	    // types stores nothing.
	    data.SetIdFromData();
	    string jsonData = JsonUtility.ToJson(data);
	    if (typeof(T) == typeof(CardRewardData))
	    {
		    grantableCardRewards.Add(jsonData);
	    }
	    else if (typeof(T) == typeof(RelicRewardData))
	    {
		    grantableRelicRewards.Add(jsonData);
	    }
	    else if (typeof(T) == typeof(EnhancerRewardData))
	    {
			grantableEnhancerRewards.Add(jsonData);
	    }
    }



    public int GetTowerHP() { return Convert.ToInt32(towerHP.Value); }
    public void SetTowerHP(int setHP) { towerHP.Value = setHP; }

    public int GetMaxTowerHP() { return Convert.ToInt32(maxTowerHP.Value); }
    public void SetMaxTowerHP(int setMaxHP) { maxTowerHP.Value = setMaxHP; }

    public int GetTowerModifiedBaseAttack() { return Convert.ToInt32(towerModifiedBaseAttack.Value); }
    public void SetTowerModifiedBaseAttack(int setModifiedBaseAttack) { towerModifiedBaseAttack.Value = setModifiedBaseAttack; }

    public GameSequence GetGameSequence() { return gameSequence; }
    /// <summary>
    /// The field simply ends up equal to the argument either way; there is no transition check.
    /// </summary>
    public void SetGameSequence(GameSequence setGameSequence) { if (gameSequence != setGameSequence) gameSequence = setGameSequence; }

    public bool IsEndlessStartRunDraftCompleted() { return isEndlessStartRunDraftCompleted; }
    public void SetEndlessStartRunDraftCompleted(bool setIsEndlessStartRunDraftCompleted) { isEndlessStartRunDraftCompleted = setIsEndlessStartRunDraftCompleted; }

    public bool AreRunOpeningRewardsCompleted() { return areRunOpeningRewardsCompleted; }
    public void SetRunOpeningRewardsCompleted(bool setAreRunOpeningRewardsCompleted) { areRunOpeningRewardsCompleted = setAreRunOpeningRewardsCompleted; }

    public int GetGold()
    {
		// Gold corruption could cause a conversion error but in the end it meant the player had 0 gold
		try
		{
			return Convert.ToInt32(gold.Value);
		}
		catch (OverflowException)
		{
			return 0;
		}
    }
    public void SetGold(int setGold) { gold.Value = setGold; }
    
    public bool HasAbilityBeenPermanentlyDisabled(string abilityId) {
	    return permanentlyDisabledAbilities.Contains(abilityId);
    }
    
    public void SetAbilityPermanentlyDisabled(string abilityId) {
	    permanentlyDisabledAbilities.Add(abilityId);
    }
    
    public void ResetPermanentlyDisabledAbilities() {
	    permanentlyDisabledAbilities.Clear();
    }

    public int GetDragonsHoardAmount() { return Convert.ToInt32(dragonsHoard.Value); }
    public int GetDragonsHoardCap() { return Convert.ToInt32(dragonsHoardCap.Value); }
    public void SetDragonsHoardAmount(int amount) { dragonsHoard.Value = amount; }
    public void SetDragonsHoardCap(int cap) { dragonsHoardCap.Value = cap; }

    public bool IsForgeToggleActive() { return forgeActiveToggle; }
    public void SetForgeToggleActive(bool isActive) { forgeActiveToggle = isActive; }

    public int GetForgePoints() { return Convert.ToInt32(forgePoints.Value); }
    public void SetForgePoints(int amount) { forgePoints.Value = amount; }

    public int GetCombatScore() { return combatScore; }
    public void SetCombatScore(int setScore) { combatScore = setScore; }

    /// <summary>
    /// The isEndless argument is used instead of the stored flag. Battle scores from every record,
    /// across all loops, are summed as a float, and the score modifiers then transform that total
    /// one after another, in the order GetScoreModifiers returns them.
    /// </summary>
    public int GetScore(BalanceData balanceData, bool isEndless)
    {
	    if (isEndless)
	    {
		    // Endless runs don't keep score
		    return 0;
	    }

	    ScoringData scoringData = balanceData.GetScoringData();

	    // we'll be incrementally adding to this float, then rounding down at the end
	    float totalScore = 0;

	    foreach (CompletedBattleRecord battleRecord in completedBattles)
	    {
		    totalScore += scoringData.CalculateBattleScore(battleRecord);
	    }

	    // Keeps the modifier index inside the run. Example: with a run length of 10, distance 12
	    // gives 9 and distance -3 gives 0.
	    int scenarioDifficultyMultiplierIndex = Mathf.Clamp(GetRunState().GetCurrentDistance(), 0, GetRunState().GetRunLength() - 1);

	    // Multiply the score by extra modifiers
	    foreach (ScoreModifierData scoreModifier in scoringData.GetScoreModifiers(
			             GetGold(),
			             scenarioDifficultyMultiplierIndex))
	    {
		    totalScore = scoreModifier.ApplyTo(totalScore);
	    }

	    // Mathf.RoundToInt rounds to the nearest integer, with halves going to even: 10.5 becomes
	    // 10 and 11.5 becomes 12.
	    return Mathf.RoundToInt(totalScore);
    }

    /// <summary>
    /// True only when both class IDs are present and the run state reports itself set up.
    /// </summary>
    public bool IsSetUp() { return GetMainClassID() != null && GetSubClassID() != null && runState.IsSetUp(); }

    public CompletedBattleRecord GetBattleRecord(int battleIndex)
    {
	    // Returns the earliest-added record with this battle index, whatever its loop, or the
	    // default when no record matches.
	    return completedBattles.Find(c => c.battleIndex == battleIndex);
    }

    public bool IsVictoriousAfterGameOver(BalanceData balanceData)
    {
	    return GetVictoryTypeAfterGameOver(balanceData, out _) != SaveManager.VictoryType.None;
    }

    public SaveManager.VictoryType GetVictoryTypeAfterGameOver(BalanceData balanceData, out bool isTfbLoss)
    {
	    // Only records from the current loop count. The first loss found, in list order, ends the
	    // check with no victory, and isTfbLoss then tells whether that loss was at the final-boss
	    // distance. Otherwise, every index below the expected count must have been won. A win at
	    // the final-boss distance then upgrades the result to TrueFinalBoss.
	    isTfbLoss = false;

	    bool isRegionRun = GetRunTypeEnum() == RunType.RegionRun;
	    var numTotalBattles = balanceData.GetRunData(startingConditions.IsFtueRun, IsEndless(), isRegionRun).GetNumDistances();
	    // Example: with 10 distances in a normal run, battles 0 to 8 must be won and the final
	    // boss sits at 9. An FTUE run must win all 10 and has no final-boss distance. A region run
	    // needs 0 to 8 and has none either.
	    var expectedCompletedBattles = startingConditions.IsFtueRun ? numTotalBattles : numTotalBattles - 1;
	    var tfbDistance = startingConditions.IsFtueRun || isRegionRun ? TFBFightData.NO_DISTANCE_INDEX : numTotalBattles - 1;
	    // The using declaration disposes the pooled list handle when the method exits, on every
	    // return path.
	    using var _ = GenericPools.GetList<int>(out var battlesWon);

	    int currentLoopIndex = runState.GetLoopIndex();
	    foreach (var battle in completedBattles)
	    {
		    if (battle.loopIndex != currentLoopIndex)
		    {
			    continue;
		    }

		    if (battle.WonBattle() == false)
		    {
			    //Record whether the lost battle is the TFB
			    isTfbLoss = battle.battleIndex == tfbDistance;
			    return SaveManager.VictoryType.None;
		    }

		    battlesWon.Add(battle.battleIndex);
	    }

	    for (int i = 0; i < expectedCompletedBattles; i++)
	    {
		    if (!battlesWon.Contains(i))
		    {
			    return SaveManager.VictoryType.None;
		    }
	    }

	    return battlesWon.Contains(tfbDistance) ? SaveManager.VictoryType.TrueFinalBoss : SaveManager.VictoryType.Standard;
    }

    public int GetNumBattlesWon()
    {
	    int numBattlesWon = 0;
	    // Counts wins across all loops, not only the current one.
	    foreach (CompletedBattleRecord battleRecord in completedBattles)
	    {
		    if ( battleRecord.WonBattle() )
		    {
			    ++numBattlesWon;
		    }
	    }

	    return numBattlesWon;
    }

    public int GetRelicBattleCount(RelicState relicState, int runLength)
    {
	    // Uses the first record whose relic data ID matches. Loop and distance are flattened into
	    // a single battle position. Example: with runLength 10, a relic granted at loop 0,
	    // distance 7 (position 7) and checked at loop 1, distance 2 (position 12) gives 5. A relic
	    // with no record gives 0.
	    foreach (var r in relicRecords)
	    {
		    if (r.relicState.GetRelicDataID() == relicState.GetRelicDataID())
		    {
			    int currLoopBattleCount = runState.GetCurrentDistance() + runState.GetLoopIndex() * runLength;
			    int relicLoopBattleCount = r.distanceGranted + r.loopIndexGranted * runLength;
			    var battleCount = currLoopBattleCount - relicLoopBattleCount;

			    return battleCount;
		    }
	    }

	    return 0;
    }

    public List<int> GetTowerHPOverTime() { return towerHPOverTime; }
    public List<int> GetGoldOverTime() { return goldOverTime; }

    /// <summary>
    /// Call before and after each battle, because RecordBattleComplete reads the last two entries
    /// as the before and after values.
    /// </summary>
    public void SetHPGoldCheckpoint(int towerMaxHp, int towerHp, int gold)
    {
	    towerMaxHPOverTime.Add(towerMaxHp);
	    towerHPOverTime.Add(towerHp);
	    goldOverTime.Add(gold);
    }

    public void CacheDeckState()
    {
	    // Clearing first makes each call replace the snapshot rather than append to it.
	    ResetCachedDeckState();

	    // Caching references and manipulating data that cached references point to can cause weird behaviors when doing FTUE tutorial
	    cachedDeckState.AddRange(deckState);
    }

    private void ResetCachedDeckState()
    {
	    cachedDeckState.Clear();
    }

    public CardState GetMergedCardState(int id)
    {
	    if (id < 0 || id >= mergedCardStates.Count)
	    {
		    return null;
	    }

	    return mergedCardStates[id];
    }
    public int AddMergedCardState(CardState cardState)
    {
	    mergedCardStates.Add(cardState);
	    // The returned index is the ID that GetMergedCardState expects later; the grafted and
	    // boxed pairs below follow the same rule.
	    return mergedCardStates.Count - 1;
    }

    public CardState GetGraftedCardState(int id)
    {
	    if (id < 0 || id >= graftedCardStates.Count)
	    {
		    return null;
	    }

	    return graftedCardStates[id];
    }
    public int AddGraftedCardState(CardState cardState)
    {
	    graftedCardStates.Add(cardState);
	    return graftedCardStates.Count - 1;
    }

    public CardState GetBoxedCardState(int id)
    {
	    if (id < 0 || id >= boxedCardStates.Count)
	    {
		    return null;
	    }

	    return boxedCardStates[id];
    }

    public int AddBoxedCardState(CardState cardState)
    {
	    boxedCardStates.Add(cardState);
	    return boxedCardStates.Count - 1;
    }

    public void RecordBattleComplete(int loopIndex, int battleDistance, int scenarioIndex, int turnsLasted, int totalTurns, ScenarioDifficulty difficulty, AllGameData allGameData)
    {
	    // Check the overall health over time to see if any health was lost
	    int maxTowerHealthLossIndex = towerMaxHPOverTime.Count;
	    int maxHealthChange = maxTowerHealthLossIndex >= 2 ? towerMaxHPOverTime[maxTowerHealthLossIndex - 2] - towerMaxHPOverTime[maxTowerHealthLossIndex - 1] : 0;
	    int healthLossIndex = towerHPOverTime.Count;
	    int healthChange = healthLossIndex >= 2 ? towerHPOverTime[healthLossIndex - 2] - towerHPOverTime[healthLossIndex - 1] : 0;
	    healthChange -= Math.Max(0, maxHealthChange);
	    bool hasLostHealth = healthChange > 0;

	    Log.Info(LogGroups.Gameplay, $"HP change during battle: {(healthLossIndex >= 2 ? towerHPOverTime[healthLossIndex - 2].ToString() : "???")}->{(healthLossIndex >= 2 ? towerHPOverTime[healthLossIndex - 1].ToString() : "???")} Lost health? {hasLostHealth}");

	    // healthLost can be negative when HP rose. trialID and titanTrial are read from the node
	    // at the run state's current distance, not from battleDistance.
	    completedBattles.Add(new CompletedBattleRecord
	    {
		    loopIndex = loopIndex,
		    battleIndex = battleDistance,
		    scenarioIndex = scenarioIndex,
		    scoreEvent = ScoringData.GetScoreEvent(difficulty, hasLostHealth),
		    healthLost = healthChange,
		    bossHPRemaining = 0f,
		    turnsLasted = turnsLasted,
		    totalTurns = totalTurns,
		    trialID = GetTrialData(allGameData)?.GetID(),
		    titanTrial = IsTitanTrialEnabled()
	    });
    }

    public void RecordBattleLost(int loopIndex, int battleDistance, int scenarioIndex, int turnsLasted, int totalTurns, float setBossHPRemaining, ScenarioDifficulty difficulty, AllGameData allGameData)
    {
	    // Hard and Boss map to their own loss events, and every other difficulty counts as a
	    // normal loss. healthLost is left at its default here.
	    ScoreEvent scoreEvent = ScoreEvent.NONE;
	    switch (difficulty)
	    {
		    case ScenarioDifficulty.Hard:
			    scoreEvent = ScoreEvent.HardBattleLoss;
			    break;

		    case ScenarioDifficulty.Boss:
			    scoreEvent = ScoreEvent.BossBattleLoss;
			    break;

		    default:
			    scoreEvent = ScoreEvent.NormalBattleLoss;
			    break;
	    }

	    completedBattles.Add(new CompletedBattleRecord
	    {
		    loopIndex = loopIndex,
		    battleIndex = battleDistance,
		    scenarioIndex = scenarioIndex,
		    scoreEvent = scoreEvent,
		    bossHPRemaining = setBossHPRemaining,
		    turnsLasted = turnsLasted,
		    totalTurns = totalTurns,
		    trialID = GetTrialData(allGameData)?.GetID(),
		    titanTrial = IsTitanTrialEnabled()
	    });
    }

    public string GetStoryState() { return storyStateJson; }
    public void SetStoryState(string state) { storyStateJson = state; }

    public CardState GetEventCachedCardState()
    {
	    // Returns the first flagged card in deck order, or null when none is flagged.
	    foreach (CardState cardState in deckState)
	    {
		    if (cardState.IsEventCachedCard)
		    {
			    return cardState;
		    }
	    }

	    return null;
    }

    public void GetEventCachedCardDuplicatesState(List<CardState> duplicateCachedCardStates)
    {
	    // Appends every flagged card to the caller's list without clearing it first.
	    foreach (CardState cardState in deckState)
	    {
		    if (cardState.IsEventCachedCard)
		    {
			    duplicateCachedCardStates.Add(cardState);
		    }
	    }
    }

    public void SetEventCachedCardState(CardState cardState)
    {
	    // Flags only the card that is the same object as the argument and clears the flag on every
	    // other card, so passing null clears them all.
	    foreach (CardState cur in deckState)
	    {
		    cur.SetIsEventCachedCard(cur == cardState);
	    }
    }

    public void AddBlessing(RelicState relicState)
    {
	    blessings.Add(relicState);
	    // Only relics with a meta condition get a grant record, which GetRelicBattleCount later
	    // reads.
	    if (relicState.GetContainsMetaCondition())
	    {
		    var r = new RelicStateRecord(relicState, runState.GetLoopIndex(), runState.GetCurrentDistance());
		    relicRecords.Add(r);
	    }
    }
    public void RemoveBlessing(RelicState relicState)
    {
	    // Removes only the first matching entry, while RemoveAll drops every grant record that
	    // holds this same object. ClearBlessings below leaves relicRecords untouched.
	    blessings.Remove(relicState);
	    if (relicState.GetContainsMetaCondition())
	    {
		    relicRecords.RemoveAll(record => record.relicState == relicState);
	    }
    }
    public void ClearBlessings()
    {
	    blessings.Clear();
    }

    public void AddCovenants(List<CovenantState> newCovenants)
    {
	    // The same entries go both to this unserialized list and to startingConditions;
	    // AddMutators does the same for mutators.
	    covenants.AddRange(newCovenants);
	    startingConditions.AddRelicData(StartingConditions.RelicListType.Covenants, newCovenants);
    }

    public void AddMutators(List<MutatorState> newMutators)
    {
	    mutators.AddRange(newMutators);
	    startingConditions.AddRelicData(StartingConditions.RelicListType.Mutators, newMutators);
    }

    public void SetPyreArtifactState(PyreArtifactState setPyreArtifactState)
    {
	    pyreArtifactState = setPyreArtifactState;
    }

    public void SetInitialSouls(List<string> soulIds)
    {
	    startingConditions.SetSoulIds(soulIds);
    }

    public void AddSoul(SoulState soul)
    {
	    souls.Add(soul);
    }

    public void RemoveSoul(SoulState soul)
    {
	    // Matches by relic data ID, not by object, and removes only the first match.
	    var result = souls.Find((x) => x.GetRelicDataID() == soul.GetRelicDataID());

	    if (result != null)
	    {
		    souls.Remove(result);
	    }
    }

    /// <summary>
    /// Not serialized, and CreatePreviewCopy does not carry it over, so a preview has it null.
    /// </summary>
    private CharacterData pyreCharacterData;

    public CharacterData GetPyreCharacterData() { return pyreCharacterData; }
    public void SetPyreCharacterData(CharacterData setPyreCharacterData) { pyreCharacterData = setPyreCharacterData; }

    public void SetEnabledDlcs(List<DLC> dlcList) { startingConditions.SetEnabledDlcs(dlcList); }
    public void SetIsFtueRun(bool isFtue) { startingConditions.SetFtue(isFtue); }

    public RandomState GetRandomState() { return randomState; }
    public void SetRandomState(RandomState randomState) { this.randomState = randomState; }

    public TimeSpan GetRunTime()
    {
	    return TimeSpan.FromSeconds(runTime);
    }

    public void UpdateRunTime(TimeSpan timeSpan)
    {
	    // Adds the span to the stored seconds and truncates. Example: adding 1.9 s three times
	    // from 0 gives 1, then 2, then 3, instead of 5.7.
	    this.runTime = (int)(GetRunTime() + timeSpan).TotalSeconds;
    }

    public TrialData GetTrialData(AllGameData allGameData, bool onlyIfEnabled = true)
    {
	    // By default a trial counts only when the current node's trial is enabled; pass false to
	    // read the configured trial even when it is disabled.
	    if (onlyIfEnabled && !GetTrialEnabled())
	    {
		    return null;
	    }
	    
	    return GetCurrentTrialData(allGameData);
    }

    public TrialInfo CurrentTrialInfo
    {
	    get
	    {
		    var runState = GetRunState();
		    if (runState == null)
			    return null;
		    // Null when there is no run state or no node at the current distance, so every trial
		    // query and setter below is bound to the current distance.
		    return runState.GetNodeStateAtDistance(runState.GetCurrentDistance())?.trialInfo;
	    }
    }

    public bool GetTrialEnabled()
    {
	    return CurrentTrialInfo?.trialEnabled ?? false;
    }

    public void SetTrialEnabled(bool enabled)
    {
	    var info = CurrentTrialInfo;
	    // Does nothing when the current node has no trial info, for example after SetupTrial was
	    // called with an empty ID.
	    if (info != null)
		    info.trialEnabled = enabled;
    }
    
    public TrialData GetCurrentTrialData(AllGameData allGameData)
    {
	    // An unknown ID is logged and treated the same as having no trial.
	    if (string.IsNullOrEmpty(CurrentTrialInfo?.trialDataId))
	    {
		    return null;
	    }

	    TrialData data = allGameData.FindTrialData(CurrentTrialInfo.trialDataId);
	    if (data == null)
	    {
		    Log.Error(LogGroups.Save, "Failed to find trial data with ID " + CurrentTrialInfo.trialDataId + " while loading save file.");
		    return null;
	    }
        return data;
    }

    public TrialData GetRandomTrialDataFromList(TrialDataList trials, AllGameData allGameData)
    {
	    // A null list, a null array or an empty array all give null without creating a bucket.
	    if (trials == null)
	    {
		    return null;
	    }
	    if (trials.TrialsData == null)
	    {
		    return null;
	    }
	    if (trials.TrialsData.Length == 0)
	    {
		    return null;
	    }
	    TrialDataBucket trialDataBucket = null;
	    // Buckets are matched by list name, so a later list with the same name reuses the bucket
	    // set up from the first one, and Pop continues from that bucket's state.
	    foreach (TrialDataBucket existingBucket in trialDataBuckets)
	    {
		    if (existingBucket.ListName == trials.ListName)
		    {
			    trialDataBucket = existingBucket;
			    trialDataBucket.SetAllGameData(allGameData);
			    break;
		    }
	    }
	    if (trialDataBucket == null)
	    {
		    trialDataBucket = new TrialDataBucket();
		    trialDataBucket.Setup(trials);
		    trialDataBucket.SetAllGameData(allGameData);
		    trialDataBuckets.Add(trialDataBucket);
	    }
	    return trialDataBucket.Pop();
    }  
    
    private NodeState GetCurrentNodeState()
    {
	    return runState.GetNodeStateAtDistance(runState.GetCurrentDistance());
    }

    public bool IsTitanTrialEnabled()
    {
	    return GetCurrentNodeState()?.titanTrialEnabled ?? false;
    }

    public void SetTitanTrialEnabled(bool enabled)
    {
	    var nodeState = GetCurrentNodeState();
	    if (nodeState != null)
	    {
		    nodeState.titanTrialEnabled = enabled;
	    }
    } 

    /// <summary>
    /// Counts every record with titanTrial set, whether it was won or lost, across all loops.
    /// </summary>
    public int GetNumTitanTrialsWon()
    {
	    int numTitanTrials = 0;
	    foreach (CompletedBattleRecord battleRecord in completedBattles)
	    {
		    if (battleRecord.titanTrial)
		    {
			    ++numTitanTrials;
		    }
	    }

	    return numTitanTrials;
    }

    public void LoadMerchantGoodsFromFile(SaveManager saveManager)
    {
	    //remove any of those bad boys. Iterating in reverse here so if we remove one, it doesn't mess with our loop.
	    for (int i = merchantGoodStates.Count - 1; i >= 0 ; i--)
	    {
		    if (false == merchantGoodStates[i].LoadRewardData(saveManager))
		    {
			    merchantGoodStates.RemoveAt(i);
		    }
	    }
    }

    public void SetupTrial(string trialId, int distance, int rewardIndex)
    {
	    if (GetNodeAtDistance(distance, out NodeState node))
	    {
		    // An empty or null trial ID removes the node's trial info instead of storing an empty
		    // one. A missing node is only logged.
		    if (string.IsNullOrEmpty(trialId))
		    {
			    node.trialInfo = null;
			    return;
		    }

		    node.trialInfo = new TrialInfo
		    {
			    trialDataId = trialId,
			    rewardIndex = rewardIndex
		    };
	    }
    }

    public void AddGeneratedBoss(string bossId, int distance)
    {
	    if (GetNodeAtDistance(distance, out NodeState node))
	    {
		    node.bossId = bossId;
	    }
    }

    public string GetGeneratedBossId(int distance)
    {
	    // Returns string.Empty when the node cannot be found, but returns whatever bossId holds
	    // when it can, which may be unset.
	    if (GetNodeAtDistance(distance, out NodeState node))
	    {
		    return node.bossId;
	    }

	    return string.Empty;
    }

    public void ClearAllPregeneratedRelicRewards()
    {
	    pregeneratedRelicRewards.Clear();
    }

    public void AddPregeneratedRelicReward(IRewardGiver giver, RewardState.Location location, RelicRewardData relicReward, bool fromReroll = false)
    {
	    // Stores the grantable reward's ID alongside its relic ID; the RelicData overload below
	    // stores null in its place.
	    pregeneratedRelicRewards.Add(new PregeneratedRelicReward(giver.GetRewardGiverID(), location, relicReward.GetRelicData().GetID(), relicReward.GetID(), fromReroll));
    }

    public void AddPregeneratedRelicReward(IRewardGiver giver, RewardState.Location location, RelicData relicData, bool fromReroll = false)
    {
	    pregeneratedRelicRewards.Add(new PregeneratedRelicReward(giver.GetRewardGiverID(), location, relicData.GetID(), null, fromReroll));
    }

    public void RemovePregeneratedRelicReward(IRewardGiver giver, RewardState.Location location)
    {
	    // Removes every entry for this giver and location, rerolled or not, walking backwards so
	    // that RemoveAt leaves the remaining indices valid.
	    for (int i = pregeneratedRelicRewards.Count - 1; i >= 0; i--)
	    {
		    PregeneratedRelicReward reward = pregeneratedRelicRewards[i];
		    if (reward.id.rewardGiverID == giver.GetRewardGiverID() && reward.id.location == location)
		    {
			    pregeneratedRelicRewards.RemoveAt(i);
		    }
	    }
    }
    
    public bool IsRelicReserved(string relicID)
    {
	    // A relic counts as reserved if it is already held as a blessing or sits in any
	    // pregenerated reward, including rerolled ones.
	    foreach (RelicState relic in blessings)
	    {
		    if (relic.GetRelicDataID() == relicID)
		    {
			    return true;
		    }
	    }

	    foreach (PregeneratedRelicReward reward in pregeneratedRelicRewards)
	    {
			if (reward.relicDataID == relicID)
			{
				return true;
			}
	    }
	    return false;
    }

    private bool GetNodeAtDistance(int distance, out NodeState nodeState)
    {
	    // Logs and returns false when either the run state or the node is missing, so callers only
	    // need to check the result.
	    RunState runState = GetRunState();

	    nodeState = null;
	    if (runState == null)
	    {
		    Log.Error(LogGroups.Save, $"Cannot get node at distance [{distance}] because run state is null.");
		    return false;
	    }

	    nodeState = runState.GetNodeStateAtDistance(distance);
	    if (nodeState == null)
	    {
		    Log.Error(LogGroups.Save, $"Cannot get node at distance [{distance}] because node state is null.");
		    return false;
	    }

	    return nodeState != null;
    }

    // Expects the sub type to be culled for combat before being passed in
    public void IncrementRunStat(RunStat.StatType statType, int value, string subType = null)
    {
	    runStats.IncrementRunStatValue(statType, value, subType);
    }

    // Expects the sub type to be culled for combat before being passed in
    public void SetRunStat(RunStat.StatType statType, int value, string subType = null)
    {
	    runStats.SetRunStatValue(statType, value, subType);
    }

    // Expects the sub type to be culled for combat before being passed in
    public int GetRunStat(RunStat.StatType statType, string subType = null)
    {
	    return runStats.GetRunStatValue(statType, subType);
    }

    public DateTime GetDailyChallengeStartDate()
    {
	    // A null or unparsable string leaves the out value at DateTime.MinValue, which is then
	    // returned.
	    DateTime.TryParse(dailyChallengeStartDate, out DateTime dateDiff);
	    return dateDiff;
    }

    public void SetDailyChallengeStartDate(DateTime startDate)
    {
	    // Only the date is stored, so reading it back yields midnight of that day.
	    dailyChallengeStartDate = startDate.ToString("yyyy-MM-dd");
    }

    [SerializeField]
    [HideInInspector]
    private string dailyChallengeStartDate;

    public T GetDlcSaveData<T>(DLC dlc) where T : class, IDlcSaveData
    {
	    return null;
    }

    public RelicPersistentState GetRelicPersistentState()
    {
	    return relicPersistentState;
    }

    public ReplayData GetReplayData()
    {
	    return replayData;
    }

    public IReadOnlyList<UnlockProgress> GetUnlockProgressAtStartOfRun()
    {
	    return unlockProgressAtBegOfRun;
    }

    public void SetUnlockProgressAtStartOfRun(List<UnlockProgress> setUnlockProgress)
    {
	    // Copies the list so that later changes to the caller's list do not reach the save.
	    unlockProgressAtBegOfRun = new List<UnlockProgress>(setUnlockProgress);
    }

    /// <summary>
    /// Mark a particular region as visited
    /// </summary>
    public void SetRegionVisited(int regionIndex)
    {
	    // Appends without a duplicate check; HasRegionBeenVisited only needs Contains.
	    regionRunVisitedRegions.Add(regionIndex);
    }

    public bool HasRegionBeenVisited(int regionIndex)
    {
	    return regionRunVisitedRegions.Contains(regionIndex);
    }

    public List<int> GetVisitedRegions()
    {
	    return regionRunVisitedRegions;
    }

    public void SetRegionBossDefeated(string bossId)
    {
	    // Appends without a duplicate check; HasRegionBossBeenDefeated only tests membership.
	    regionRunDefeatedBosses.Add(bossId);
    }

    public bool HasRegionBossBeenDefeated(string bossId)
    {
	    return regionRunDefeatedBosses.Contains(bossId);
    }

    /// <summary>
    /// Checks for any duplicate/invalid items in the save file and removes any,
    /// Called when the save is loaded in.
    /// </summary>
    /// <returns>True if any invalid states were found and removed</returns>
    public bool Sanitize(AllGameData allGameData)
    {
	    bool hadInvalidStates = false;

	    // Only blessings are checked. The first occurrence of each relic ID is kept. Later copies
	    // survive only if the ID is an endless mutator or, in a region run, appears in the balance
	    // data's list of relics that duplicate. Example: [A, B, A] gives [A, B], and
	    // hadInvalidStates becomes true.
	    var cleanedBlessings = new List<RelicState>(blessings.Count);
	    foreach (RelicState blessing in blessings)
	    {
		    bool isDuplicateRegionRunItem = false;
		    if (GetRunTypeEnum() == RunType.RegionRun)
		    {
			    isDuplicateRegionRunItem = allGameData.GetBalanceData().GetRelicsWhichDuplicateInRegionRun()
			                               .Find(i => blessing.GetRelicDataID() == i.GetID()) != null;
		    }
		    
		    if (cleanedBlessings.Contains(blessing, RelicComparerById.Inst) == false || 
		        allGameData.FindEndlessMutatorData(blessing.GetRelicDataID()) != null || isDuplicateRegionRunItem)
		    {
			    cleanedBlessings.Add(blessing);
		    }
	    }
	    hadInvalidStates |= blessings.Count != cleanedBlessings.Count;
	    blessings = cleanedBlessings;
	    
	    return hadInvalidStates;
    }

    // Upgrade the save data's state to the current expected version before it is used anywhere
    // else in the codebase that might rely on assumptions about this schema/behaviors.
    public UpgradeResult UpgradeToCurrentVersion(BalanceData balanceData)
    {
	    int currentVersion = 68;
	    int fileVersion = GetVersion();

	    // Each step must move the version up by exactly one, or the version == GetVersion() test
	    // ends the loop. Example: a file at 66 builds class levels to reach 67 and then reaches
	    // 68. A file at 64 has no step, stops and fails. A file above 68 skips the loop and also
	    // fails.
	    for (int version = fileVersion; version < currentVersion && version == GetVersion(); version++)
	    {
		    if (version == 65)
		    {
			    SetVersion(66);
		    }
		    else if (version == 66)
		    {
			    IReadOnlyList<ClassData> classes = balanceData.GetClassDatas();
			    List<StartingConditions.ClassLevelInfo> classLevelInfos = new List<StartingConditions.ClassLevelInfo>(classes.Count);
			    // Builds one level entry for every class in the balance data, taking the old
			    // subclass level for the selected subclass and the old class level for the rest.
			    for (int i = 0; i < classes.Count; i++)
			    {
					ClassData curClass = classes[i];
					string curId = curClass.GetID();
					// This line tries to look for the level of the selected subclass first and copies the found value over to the rest. 
					// The logic above was from a previous version that had class level and unlocks in different values. We don't need that 
					// but still need to keep the old variable on the code until the version is modified.
					int curLevel = (startingConditions.SubclassId == curId) ? startingConditions.Deprecated_SubclassLevel : startingConditions.Deprecated_ClassLevel;
					classLevelInfos.Add(new StartingConditions.ClassLevelInfo(curId, curLevel));
			    }
				startingConditions.SetClassLevelsAndUnlocks(new StartingConditions.UnlockInfo(classLevelInfos, true));
			    SetVersion(67);
		    }
		    else if (version == 67)
		    {
			    SetVersion(68);
		    }
	    }

	    if (GetVersion() != currentVersion)
	    {
			Log.Error(LogGroups.Save, "Can't upgrade save data from version " + GetVersion() + " to " + currentVersion);
			return UpgradeResult.UpgradeFailed;
	    }

	    // Runs only after a successful version upgrade; a deleted replay alone is enough to report
	    // UpgradedSuccessfully for a save that was already current.
	    bool hasDeletedAReplay = RemoveBattleReplayIfBuidNumberHasChanged();

	    if (fileVersion == currentVersion && !hasDeletedAReplay)
	    {
		    return UpgradeResult.NoUpgradeNeeded;
	    }

	    return UpgradeResult.UpgradedSuccessfully;
    }

    private bool RemoveBattleReplayIfBuidNumberHasChanged()
    {
	    // When the replay has no build number recorded, the save's own build version number is
	    // used instead.
	    var replayBuildNumber = string.IsNullOrEmpty(replayData.GetLastBuildNumber()) ? GetBuildVersion().number : replayData.GetLastBuildNumber();
	    
	    // Replay is from the current build
	    if (replayBuildNumber == AppManager.BuildNumber) {
		    return false;
	    }
	    
	    // Don't remove replays from special builds
        if (BuildVersion.IsSpecialBuildNumber(AppManager.BuildNumber))
	    {
		    return false;
	    }

	    // Returns whatever the revert reports, which tells the caller whether anything was
	    // removed.
	    return replayData.RevertBattleReplayEntries();
    }

    public SaveData CreatePreviewCopy()
    {
	    // The JSON round trip deep-copies every field Unity serializes. Unserialized fields in the
	    // preview keep their initializers, so trialDataBuckets is empty and pyreCharacterData is
	    // null. The lists reassigned below are then shared with this object, so changes made
	    // through the preview's deck, card-variant lists, blessings, covenants or mutators also
	    // change this save.
	    string json = JsonUtility.ToJson(this);
	    var preview = JsonUtility.FromJson<SaveData>(json);

	    // deck state must have component references preserved
	    preview.deckState = deckState;
	    preview.mergedCardStates = mergedCardStates;
	    preview.graftedCardStates = graftedCardStates;
	    preview.boxedCardStates = boxedCardStates;

	    // Some custom Polymorphism injections have these kinds of component references
	    preview.blessings = blessings;
	    preview.covenants = covenants;
	    preview.mutators = mutators;
	    preview.pyreArtifactState = pyreArtifactState;

	    return preview;
    }
}
