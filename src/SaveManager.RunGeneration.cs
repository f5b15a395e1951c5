/*
 * Builds the contents of a run: start-of-run setup, reward and merchant goods generation per
 * distance and branch, story event selection and followup queueing, and the final-section state.
 * Most generators look up what the current RunState places at a (distance, branch) pair. They then
 * build a state object and check ActiveSaveData for an equal saved one. A match is reactivated at
 * the new location instead of being added again, so rerunning generation moves existing entries
 * rather than duplicating them. SetupRun is the entry point for a new run or an endless loop. It
 * configures the RunState, builds nodes, rolls starting story events and only then advances the
 * random stream to the next node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
	/// <summary>
	/// Generates node rewards and merchant goods for every branch at the current distance. The
	/// endless and allied-champion flags are read once and shared across all branches.
	/// </summary>
	public void GenerateRewardsForCurrentDistance()
	{
		RunState runState = GetRunState();
		int currentDistance = runState.GetCurrentDistance();
		bool isEndlessRun = IsEndlessRun;
		bool hasAlliedChampion = HasAlliedChampion;
		// The branch count is requested again on each iteration, so it reflects the RunState for
		// the current distance.
		for (int branch = 0; branch < runState.GetNumBranchesAtDistance(currentDistance); branch++)
		{
			GenerateNodeRewardsAtDistance(currentDistance, branch, isEndlessRun, hasAlliedChampion);
			GenerateMerchantGoodsAtDistance(currentDistance, branch, -1);
		}
	}

	/// <summary>
	/// Picks one node from each random-node container at this distance and branch, appending the
	/// picks to outNodes.
	/// </summary>
	private void ResolveRandomMapNodesAtDistance(int distance, int branch, out List<MapNodeData> outNodes, bool useForcedNode)
	{
		outNodes = new List<MapNodeData>();
		// toProcessRandomNodes is cleared only on branch 0. When branches are resolved in order,
		// picks from earlier branches at the same distance stay recorded, so containers that
		// disallow duplicates avoid repeating them across branches.
		if (branch == 0)
		{
			toProcessRandomNodes.Clear();
		}
		RunState runState = GetRunState();
		List<RandomMapDataContainer> list = runState.RandomMapNodesAtDistance(distance, branch);
		// Local to this call: at most one banner node is accepted per distance and branch. A
		// second banner pick is discarded and retried.
		bool bannerNodeGenerated = false;
		foreach (RandomMapDataContainer randomMapDataContainer in list)
		{
			if (!toProcessRandomNodes.TryGetValue(randomMapDataContainer, out var outValue))
			{
				outValue = new List<MapNodeData>();
				toProcessRandomNodes.Add(randomMapDataContainer, outValue);
			}
			bool flag = false;
			// Each container gets up to 20 draws to find an acceptable node. If all 20 are
			// duplicates or extra banners, no node is added and an error is logged.
			int num = 20;
			for (int i = 0; i < num; i++)
			{
				MapNodeData mapNodeData = randomMapDataContainer.GetMapNodeData(useForcedNode, distance, branch, this, relicManager, outNodes, bannerNodeGenerated);
				// A forced single-side node is taken as drawn, skipping the duplicate and banner
				// checks.
				if (useForcedNode && randomMapDataContainer.ForcedSingleSideNode)
				{
					outValue.Add(mapNodeData);
					outNodes.Add(mapNodeData);
					flag = true;
					break;
				}
				// A null draw means the container has nothing to offer. It counts as handled, so
				// no error is logged and nothing is added.
				if (mapNodeData == null)
				{
					flag = true;
					break;
				}
				if (!randomMapDataContainer.DisallowDuplicatesOnSameSection || !outValue.Contains(mapNodeData))
				{
					if (mapNodeData.GetIsBannerNode())
					{
						if (bannerNodeGenerated)
						{
							continue;
						}
						bannerNodeGenerated = true;
					}
					outValue.Add(mapNodeData);
					outNodes.Add(mapNodeData);
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				Log.Error(LogGroups.Gameplay, $"Failed to generate unique randomized nodes for '{branch}' at distance '{distance}'.");
			}
		}
	}

	/// <summary>
	/// Pregenerates relic picks for everything at this distance and branch that can grant relic
	/// rewards: reward nodes, merchants, the trial reward, story events and mutator post-battle
	/// rewards. Each pick is keyed by a RewardState.Location.
	/// </summary>
	private void GenerateRelicRewardsAtDistance(int distance, int branch, int numBranches)
	{
		foreach (RewardNodeData rewardNode in GetRunState().RewardsAtDistance(distance, branch))
		{
			if (rewardNode != null)
			{
				// num is the reward's position within its node, used as the third Location
				// component. For example, a node with two rewards uses (distance, branch, 0) and
				// (distance, branch, 1).
				int num = 0;
				foreach (RewardData rewards in rewardNode.GetRewards())
				{
					rewards.PregenerateRelicRewards(rewardNode, new RewardState.Location(distance, branch, num), this);
					num++;
				}
			}
		}
		foreach (MerchantData merchant in GetRunState().MerchantsAtDistance(distance, branch))
		{
			for (int i = 0; i < merchant.GetNumRewards(); i++)
			{
				merchant.GetReward(i).RewardData.PregenerateRelicRewards(merchant, new RewardState.Location(distance, branch, i), this);
			}
		}
		NodeState nodeStateAtDistance = GetRunState().GetNodeStateAtDistance(distance);
		// Trial rewards belong to the distance, not a branch, so they are pregenerated only once,
		// on branch 0, and only for relic-pool rewards.
		if (nodeStateAtDistance.trialInfo != null && branch == 0)
		{
			TrialData trialData = allGameData.FindTrialData(nodeStateAtDistance.trialInfo.trialDataId);
			if (trialData != null)
			{
				RewardData grantableReward = trialData.GetGrantableReward(nodeStateAtDistance.trialInfo);
				if (grantableReward != null && grantableReward is RelicPoolRewardData)
				{
					grantableReward.PregenerateRelicRewards(trialData, new RewardState.Location(distance, branch, 0), this);
				}
			}
		}
		// Story events are handled only on the last branch, once per distance. Each active event
		// and its followup events are pregenerated under Location(0, 0, rewardIndex), independent
		// of distance and branch.
		if (branch == numBranches - 1)
		{
			foreach (StoryEventState activeStoryEventState in ActiveSaveData.GetActiveStoryEventStates(distance))
			{
				List<StoryEventData> storyEvents = new List<StoryEventData>();
				storyEvents.Add(activeStoryEventState.StoryEventData);
				foreach (FollowupEventData followupEvent in activeStoryEventState.StoryEventData.FollowupEvents)
				{
					storyEvents.Add(followupEvent.StoryEventData);
				}
				foreach (StoryEventData storyEvent in storyEvents)
				{
					int rewardIndex = 0;
					foreach (RewardData possibleReward in storyEvent.GetPossibleRewards())
					{
						possibleReward.PregenerateRelicRewards(storyEvent, new RewardState.Location(0, 0, rewardIndex), this);
						rewardIndex++;
					}
				}
			}
		}
		foreach (MutatorState mutator in GetMutators())
		{
			MutatorData mutatorData = allGameData.FindMutatorData(mutator.GetRelicDataID());
			foreach (RelicEffectData effect in mutatorData.GetEffects())
			{
				RewardData paramReward = effect.GetParamReward();
				if (paramReward != null)
				{
					// Only post-battle reward effects are supported and pregenerated, once per
					// distance on branch 0. Any other mutator effect carrying a reward logs a
					// warning and is skipped.
					if (effect.GetEffectClassName() == "RelicEffectAddPostBattleReward")
					{
						if (branch == 0)
						{
							paramReward.PregenerateRelicRewards(mutatorData, new RewardState.Location(distance, branch, 0), this);
						}
					}
					else
					{
						Log.Warning(LogGroups.Save, "GenerateRelicRewardsAtDistance: Unknown mutator effect " + mutatorData.name + " " + effect.GetEffectClassName());
					}
				}
			}
		}
	}

	/// <summary>
	/// Repeats the merchant part of GenerateRelicRewardsAtDistance with the same location scheme,
	/// for merchant rerolls.
	/// </summary>
	private void GenerateRerollRelicRewardsAtDistance(int distance, int branch)
	{
		foreach (MerchantData item in GetRunState().MerchantsAtDistance(distance, branch))
		{
			for (int i = 0; i < item.GetNumRewards(); i++)
			{
				// fromReroll keeps these relic picks apart from the earlier pregenerated ones.
				item.GetReward(i).RewardData.PregenerateRelicRewards(item, new RewardState.Location(distance, branch, i), this, fromReroll: true);
			}
		}
	}

	/// <summary>
	/// Activates each grantable reward of each reward node at this distance and branch. The node's
	/// position in the list becomes the reward index, so a null entry still takes up an index.
	/// </summary>
	private void GenerateNodeRewardsAtDistance(int distance, int branch, bool isEndlessRun, bool hasAlliedChampion)
	{
		List<RewardNodeData> rewardNodes = GetRunState().RewardsAtDistance(distance, branch);
		for (int i = 0; i < rewardNodes.Count; i++)
		{
			RewardNodeData rewardNodeData = rewardNodes[i];
			if (rewardNodeData != null)
			{
				List<GrantableRewardData> grantableRewards = rewardNodeData.GetGrantableRewards(this, isEndlessRun, hasAlliedChampion);
				foreach (GrantableRewardData item in grantableRewards)
				{
					ActivateRewardForIndex(item, distance, i, branch);
				}
			}
		}
	}

	/// <summary>
	/// Builds and activates the rewards for the battle just won at the current distance. Nothing is
	/// generated after the last battle of a non-endless run. With a run length of 9, distance 7
	/// passes (8 &lt; 9), but distance 8 fails (9 &lt; 9 is false).
	/// </summary>
	public void GeneratePostBattleRewards(ScenarioData scenarioData)
	{
		int currentDistance = GetCurrentDistance();
		if (IsEndlessRun || currentDistance + 1 < GetRunState().GetRunLength())
		{
			bool isEndlessRun = IsEndlessRun;
			bool hasAlliedChampion = HasAlliedChampion;
			List<GrantableRewardData> list = GetRunData().GetDistanceData(currentDistance)?.GetBattleRewards(this, isEndlessRun, hasAlliedChampion);
			// A missing distance entry yields an empty list, so relics can still add post-battle
			// rewards to it.
			list = list ?? new List<GrantableRewardData>();
			// Relics may change the list before any reward is activated.
			relicManager.ApplyPostBattleRelicRewards(scenarioData, list);
			foreach (GrantableRewardData item in list)
			{
				// Post-battle rewards use POST_BATTLE_REWARD_INDEX as both index and branch, which
				// keeps them apart from node rewards.
				ActivateRewardForIndex(item, currentDistance, RewardState.POST_BATTLE_REWARD_INDEX, RewardState.POST_BATTLE_REWARD_INDEX);
			}
			GrantableRewardData trialReward = GetTrialReward(list);
			if (trialReward != null)
			{
				// The trial reward is chosen with the post-battle list available and is tagged
				// with the enabled trial's ID. The ID is null when no trial is enabled.
				ActivateRewardForIndex(trialReward, currentDistance, RewardState.POST_BATTLE_REWARD_INDEX, RewardState.POST_BATTLE_REWARD_INDEX).SetTrialID(GetTrialData(onlyIfEnabled: true)?.GetID());
			}
			if (IsTitanTrialEnabled())
			{
				TitanTrialRewardData reward = GetBalanceData().GetTrueFinalBossUnlockInfo(currentDistance)?.Reward;
				if (reward != null)
				{
					ActivateRewardForIndex(reward, currentDistance, RewardState.POST_BATTLE_REWARD_INDEX, RewardState.POST_BATTLE_REWARD_INDEX).SetTitanTrial();
				}
			}
		}
	}

	/// <summary>
	/// Registers a reward granted before the run begins, at distance -1 with the post-battle index
	/// and branch.
	/// </summary>
	public RewardState GeneratePreRunRelicReward(GrantableRewardData reward)
	{
		return ActivateRewardForIndex(reward, -1, RewardState.POST_BATTLE_REWARD_INDEX, RewardState.POST_BATTLE_REWARD_INDEX);
	}

	/// <summary>
	/// Argument order is (distance, index, branch), but SetActive takes (distance, branch, index).
	/// An equal saved reward is reused and moved to the new location, so the saved list holds one
	/// entry per distinct reward.
	/// </summary>
	private RewardState ActivateRewardForIndex(GrantableRewardData reward, int distance, int index, int branch)
	{
		RewardState rewardState = new RewardState(reward, this);
		if (ActiveSaveData.HasReward(rewardState, out var savedRewardState))
		{
			savedRewardState.SetActive(distance, branch, index);
			return savedRewardState;
		}
		rewardState.SetActive(distance, branch, index);
		ActiveSaveData.AddReward(rewardState);
		return rewardState;
	}

	/// <summary>
	/// Rolls starting story events in two passes. Every event in the required pool that passes
	/// validity and its roll is queued, with no cap. The optional pool is then shuffled and walked
	/// until GetMaxStartingEventCount events succeed.
	/// </summary>
	private void GenerateStartingStoryEvents()
	{
		StoryEventPoolData requiredStartingEventPool = GetRunData().GetRequiredStartingEventPool();
		if (requiredStartingEventPool != null)
		{
			foreach (StoryEventData storyEvent in requiredStartingEventPool.SetUnclaimedStoryEvents(this))
			{
				// The roll passes when it is at most PriorityTicketCount, so a count of 100 or
				// more passes every roll from 0 to 100.
				bool passedRoll = RandomManager.Range(0, 100, RngId.StoryEvents) <= storyEvent.PriorityTicketCount;
				if (IsStoryEventValid(storyEvent) && passedRoll)
				{
					QueueFollowupEvents(storyEvent);
				}
			}
		}
		int eventsLeft = GetRunData().GetMaxStartingEventCount();
		StoryEventPoolData startingEventPoolData = GetRunData().GetStartingEventPoolData();
		if (startingEventPoolData == null)
		{
			// Without an optional pool only the required pool is used. Required events never count
			// against eventsLeft.
			return;
		}
		List<StoryEventData> storyEvents = startingEventPoolData.SetUnclaimedStoryEvents(this);
		ListExtensions.Shuffle(storyEvents, RngId.StoryEvents);
		foreach (StoryEventData storyEvent in storyEvents)
		{
			if (eventsLeft <= 0)
			{
				break;
			}
			bool passedRoll = RandomManager.Range(0, 100, RngId.StoryEvents) <= storyEvent.PriorityTicketCount;
			if (IsStoryEventValid(storyEvent) && passedRoll)
			{
				QueueFollowupEvents(storyEvent);
				// Only successful events use up a slot. With a maximum of 2, the loop stops after
				// the second queued event, even if more events would pass.
				eventsLeft--;
			}
		}
	}

	/// <summary>
	/// Chooses one story event for each event pool at this distance and branch by lottery, weighted
	/// by PriorityTicketCount. The result is stored with the pool's position as its index.
	/// </summary>
	private void GenerateStoryEventsAtDistance(int distance, int branch)
	{
		List<StoryEventPoolData> eventPools = GetRunState().EventsAtDistance(distance, branch);
		for (int i = 0; i < eventPools.Count; i++)
		{
			List<StoryEventData> storyEvents = eventPools[i].SetUnclaimedStoryEvents(this);
			LotteryBucket<StoryEventData> lotteryBucket = new LotteryBucket<StoryEventData>(RngId.StoryEvents);
			bool eventChosen = false;
			int maxAttempts = 20;
			// Up to 20 attempts. Each attempt refills the bucket, since failed candidates were
			// removed in the previous pass. j is passed to IsStoryEventValid as a runs-started
			// bonus, so later attempts relax the runs-completed requirement.
			for (int j = 0; !eventChosen && j < maxAttempts; j++)
			{
				foreach (StoryEventData storyEvent in storyEvents)
				{
					lotteryBucket.AddTickets(storyEvent, storyEvent.PriorityTicketCount);
				}
				// An empty pool cannot produce an event, so the method logs and returns, skipping
				// any remaining pools.
				if (storyEvents.Count <= 0)
				{
					Log.Error(LogGroups.Save, $"Failed to find viable story event for distance {distance} branch {branch}");
					return;
				}
				while (!lotteryBucket.IsEmpty())
				{
					StoryEventData next = lotteryBucket.GetNext();
					// Invalid draws are removed so the bucket eventually empties and the next
					// attempt begins.
					if (next == null || !IsStoryEventValid(next, j, distance))
					{
						lotteryBucket.RemoveTickets(next);
						continue;
					}
					StoryEventState storyEventState = new StoryEventState(next);
					storyEventState.SetActiveIndex(distance, branch, i);
					ActiveSaveData.AddStoryEvent(storyEventState);
					eventChosen = true;
					break;
				}
			}
			if (!eventChosen)
			{
				Log.Error(LogGroups.Save, $"Failed to find viable story event for distance {distance} branch {branch}");
			}
		}
	}

	/// <summary>
	/// Decides whether a story event may be offered now. In multiplayer runs the runs-started,
	/// class, covenant and clan checks are skipped. The distance check runs only when a distance is
	/// given.
	/// </summary>
	private bool IsStoryEventValid(StoryEventData storyEventData, int runsStartedModifier = 0, int distance = -1)
	{
		if (IsEventQueued(storyEventData))
		{
			return false;
		}
		if (!IsMultiplayerRun())
		{
			// runsStartedModifier lowers the bar. With NumRunsCompletedToSee 3 and 1 started run,
			// the event fails at j = 0 (1 <= 2) and j = 1 (2 <= 2), and passes at j = 2 (3 <= 2 is
			// false).
			if (GetTrackedValue(MetagameSaveData.TrackedValue.StartedRuns) + runsStartedModifier <= storyEventData.NumRunsCompletedToSee - 1)
			{
				return false;
			}
			if (!storyEventData.NumClassesUnlockedValid(this))
			{
				return false;
			}
			if (!storyEventData.CovenantLevelValid(this))
			{
				return false;
			}
			if (!storyEventData.ClanLevelsValid(this))
			{
				return false;
			}
		}
		if (distance != -1 && !storyEventData.IsDistanceValid(distance))
		{
			return false;
		}
		if (!storyEventData.IsValidGivenMutators(GetMutators()))
		{
			return false;
		}
		// An event is blocked if any event it excludes is already active or queued as a followup.
		foreach (StoryEventData excludingStoryEventDatum in storyEventData.ExcludingStoryEventData)
		{
			if (IsEventQueued(excludingStoryEventDatum))
			{
				return false;
			}
		}
		// Only events with DLC.None pass this check.
		if (storyEventData.DLC != DLC.None)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Counts an event as queued if it is an active story event or a pending followup. With no
	/// active save, nothing is queued.
	/// </summary>
	private bool IsEventQueued(StoryEventData eventData)
	{
		if (ActiveSaveData != null && (ActiveSaveData.HasStoryEvent(eventData) || ActiveSaveData.HasFollowupEvent(eventData)))
		{
			return true;
		}
		return false;
	}

	public void QueueFollowupEvents(StoryEventData queueingEvent)
	{
		if (queueingEvent != null && queueingEvent.FollowupEvents != null)
		{
			foreach (FollowupEventData followupEvent in queueingEvent.FollowupEvents)
			{
				// Each followup records the distance at which it was queued.
				FollowupEventState followupEventState = new FollowupEventState(followupEvent, GetCurrentDistance());
				ActiveSaveData.AddFollowupEvent(followupEventState);
			}
		}
	}

	/// <summary>
	/// Returns the first pending followup, in list order, that can show now. After victory, only
	/// followups marked CanShowAfterVictory are considered.
	/// </summary>
	public bool TryGetNextQueuedEvent(out FollowupEventState followupEventState)
	{
		List<FollowupEventState> activeFollowupEvents = ActiveSaveData.GetActiveFollowupEvents();
		VictorySectionState victorySectionState = GetVictorySectionState();
		followupEventState = null;
		foreach (FollowupEventState item in activeFollowupEvents)
		{
			if (victorySectionState != VictorySectionState.Victory || item.CanShowAfterVictory)
			{
				bool flag = item.CanShow(this);
				if (flag)
				{
					followupEventState = item;
					break;
				}
			}
		}
		return followupEventState != null;
	}

	public bool HasStoryEvent(StoryEventState eventState, out StoryEventState savedEventState)
	{
		return ActiveSaveData.HasStoryEvent(eventState, out savedEventState);
	}

	/// <summary>
	/// Maps the current distance onto the run's final sections. With a run length of 9: distance 9
	/// or more gives Victory. Distance 7 in a region run gives RegionRunBoss. Distance 8 gives
	/// TrueFinalBoss or Victory, except in tutorial or endless runs, where it gives NotReached like
	/// every earlier distance.
	/// </summary>
	public VictorySectionState GetVictorySectionState()
	{
		int runLength = GetRunLength();
		int currentDistance = GetCurrentDistance();
		if (currentDistance >= runLength)
		{
			return VictorySectionState.Victory;
		}
		if (currentDistance == runLength - 2 && IsRegionRun)
		{
			return VictorySectionState.RegionRunBoss;
		}
		if (currentDistance == runLength - 1 && !IsFtueRun && !IsEndlessRun)
		{
			if (DoesMeetCriteriaForFacingTrueFinalBoss())
			{
				return VictorySectionState.TrueFinalBoss;
			}
			return VictorySectionState.Victory;
		}
		return VictorySectionState.NotReached;
	}

	/// <summary>
	/// Builds goods for the merchants at this distance and branch. An index of -1 covers every
	/// merchant there, and each merchant's list position becomes its active index. excludedRewards
	/// starts from excludedStates and grows as goods are added, so later slots and merchants avoid
	/// rewards already chosen.
	/// </summary>
	private void GenerateMerchantGoodsAtDistance(int distance, int branch, int index = -1, bool generateServices = true, List<MerchantGoodState> excludedStates = null, bool fromReroll = false)
	{
		List<GrantableRewardData> excludedRewards = new List<GrantableRewardData>(excludedStates?.Count ?? 0);
		if (excludedStates != null)
		{
			foreach (MerchantGoodState excludedState in excludedStates)
			{
				GrantableRewardData rewardData = excludedState.RewardData;
				if (rewardData != null)
				{
					excludedRewards.Add(rewardData);
				}
			}
		}
		List<MerchantData> merchants = GetRunState().MerchantsAtDistance(distance, branch, index);
		for (int i = 0; i < merchants.Count; i++)
		{
			MerchantData merchantData = merchants[i];
			List<GrantableRewardData> grantableRewards = new List<GrantableRewardData>();
			for (int j = 0; j < merchantData.GetNumRewards(); j++)
			{
				MerchantRewardData reward = merchantData.GetReward(j);
				// A slot tied to a mutator is offered only when that mutator is active in the run.
				if (reward.RequiredMutator != null && !GetMutators().Any((MutatorState x) => x.GetRelicDataID() == reward.RequiredMutator.GetID()))
				{
					continue;
				}
				AddGrantableRewards(distance, branch, index, generateServices, fromReroll, reward, grantableRewards, merchantData, j, excludedRewards, i);
			}
			using UsingGenericPoolObject<List<IMerchantAddGoodsRelicEffect>> usingGenericPoolObject = GenericPools.GetList<IMerchantAddGoodsRelicEffect>(out var relicEffects);
			// Relics may add one extra good per effect. It uses GetNumRewards() as its reward
			// index, one past the last slot. For example, a merchant with 3 slots gets index 3.
			foreach (IMerchantAddGoodsRelicEffect relicEffect in relicManager.GetRelicEffects(relicEffects))
			{
				if (!relicEffect.TryGetAdditionalRewardForMerchant(merchantData, out var merchantReward))
				{
					continue;
				}
				List<GrantableRewardData> grantableRewardDatas = new List<GrantableRewardData>();
				AddGrantableRewards(distance, branch, index, generateServices, fromReroll, merchantReward, grantableRewardDatas, merchantData, merchantData.GetNumRewards(), excludedRewards, i);
			}
		}
	}

	/// <summary>
	/// Turns one merchant slot into saved merchant goods. The slot's reward data gathers
	/// candidates, keyed by merchant, distance, branch and slot, skipping excluded items.
	/// </summary>
	private void AddGrantableRewards(int distance, int branch, int index, bool generateServices, bool fromReroll, MerchantRewardData reward, List<GrantableRewardData> grantableRewardDatas, MerchantData chosenMerchantData, int rewardIndex, List<GrantableRewardData> excludedItems, int merchantIndex)
	{
		reward.RewardData.GatherGrantableRewards(grantableRewardDatas, this, new PregeneratedRewardID(chosenMerchantData, distance, branch, rewardIndex), excludedItems, fromReroll);
		foreach (GrantableRewardData grantableRewardData in grantableRewardDatas)
		{
			GrantableRewardData rewardData = grantableRewardData;
			string relicDataIdToNotify = string.Empty;
			if (TryGetReplacementMerchantRewardData(grantableRewardData, out var replacement, out var relicEffectReplacer))
			{
				rewardData = replacement;
				// The relic ID for notifications is kept only when the replacing effect allows
				// notifications. Otherwise it stays empty.
				relicDataIdToNotify = ((relicEffectReplacer != null && relicEffectReplacer.CanShowNotifications) ? relicEffectReplacer.GetRelicDataId() : string.Empty);
			}
			if (!rewardData.CanBeGranted(this))
			{
				continue;
			}
			if (!generateServices && rewardData.IsSerivceMerchantReward)
			{
				continue;
			}
			MerchantGoodState merchantGoodState = new MerchantGoodState(rewardData, this, reward.OncePerVisit, relicDataIdToNotify);
			// Added before the saved-state check, so later slots exclude this reward even when a
			// saved good is reused.
			excludedItems.Add(rewardData);
			// A specific merchant index overrides the merchant's list position.
			int activeIndex = ((index != -1) ? index : merchantIndex);
			// An equal saved good is reused and moved to this location instead of being added
			// again.
			if (ActiveSaveData.HasMerchantGood(merchantGoodState, out var savedGoodState))
			{
				savedGoodState.SetActive(distance, branch, activeIndex);
				continue;
			}
			merchantGoodState.SetActive(distance, branch, activeIndex);
			ActiveSaveData.AddMerchantGood(merchantGoodState);
		}
	}

	/// <summary>
	/// Asks each replacement relic effect in turn. The first effect that returns a replacement
	/// wins, and the loop stops there.
	/// </summary>
	private bool TryGetReplacementMerchantRewardData(GrantableRewardData rewardData, out GrantableRewardData replacement, out IMerchantReplacementRelicEffect relicEffectReplacer)
	{
		replacement = null;
		relicEffectReplacer = null;
		using UsingGenericPoolObject<List<IMerchantReplacementRelicEffect>> usingGenericPoolObject = GenericPools.GetList<IMerchantReplacementRelicEffect>(out var result);
		foreach (IMerchantReplacementRelicEffect relicEffect in allGameManagers.GetRelicManager().GetRelicEffects(result))
		{
			if (relicEffect.TryGetReplacement(rewardData, out replacement))
			{
				relicEffectReplacer = relicEffect;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Charges only gold purchases. Other currencies change nothing in this method.
	/// </summary>
	public void PurchaseReward(GrantableRewardData reward, int value, MerchantData.Currency currency)
	{
		if (currency == MerchantData.Currency.Gold)
		{
			// Only gold purchases change gold here, and the cost is not adjusted as a reward.
			AdjustGold(-value, isReward: false, applyTrialDataModifiers: false);
		}
	}

	/// <summary>
	/// Installs the stored endless-run candidate as the active run: the candidate is marked
	/// endless, given a new ID and has its replay data cleared. Both candidate fields are cleared
	/// after the move, so a second call fails until new ones are stored. The random state is read
	/// after the save data is set, and relics are registered last.
	/// </summary>
	public bool CreateEndlessRunFromPotential()
	{
		Log.Assert(potentialEndlessSaveData != null, LogGroups.Gameflow, "LoopEndlessRun: potentialEndlessSaveData doesn't exist");
		Log.Assert(potentialEndlessMutableRules != null, LogGroups.Gameflow, "LoopEndlessRun: potentialEndlessMutableRules doesn't exist");
		if (potentialEndlessSaveData == null || potentialEndlessMutableRules == null)
		{
			return false;
		}
		potentialEndlessSaveData.SetEndless();
		potentialEndlessSaveData.SetNewId();
		potentialEndlessSaveData.GetReplayData().Clear();
		activeRunType = potentialEndlessSaveData.GetRunTypeEnum();
		activeSharecode = potentialEndlessSaveData.GetShareCode();
		ActiveSaveRunTypeData.SetSaveData(potentialEndlessSaveData);
		potentialEndlessSaveData = null;
		mutableRules = potentialEndlessMutableRules;
		potentialEndlessMutableRules = null;
		RandomManager.Init(ActiveSaveData.GetRandomState(), this);
		RegisterRelics();
		return true;
	}

	/// <summary>
	/// Sets up the next endless loop, then moves the game sequence to DestinationReached.
	/// </summary>
	public void LoopEndlessRun()
	{
		SetupRun();
		SetGameSequence(SaveData.GameSequence.DestinationReached);
	}

	/// <summary>
	/// Prepares a new run or an endless loop. Without a story manager or main class it logs and
	/// returns before changing anything. Endless loops skip the starting deck, draft, start-of-run
	/// relic and champion-upgrade steps, and bump the loop index instead.
	/// </summary>
	public void SetupRun()
	{
		DeterminismLogRunStart();
		RunState runState = GetRunState();
		if (storyManager == null || !HasMainClass())
		{
			Log.Error(LogGroups.Save, "Can't set up RunState because StoryManager is null or no Main Class has been chosen!");
			return;
		}
		Log.Info(LogGroups.Save, $"SetupRun");
		RunData runData = GetRunData();
		List<RelicState> list = new List<RelicState>();
		list.AddRange(GetCovenants());
		list.AddRange(GetMutators());
		list.AddRange(GetActiveSavePyreArtifactStates());
		RunState.SetupData setupData = new RunState.SetupData
		{
			loopIndex = (IsEndlessRun ? (runState.GetLoopIndex() + 1) : 0),
			runData = runData,
			covenantsAndMutators = list,
			enabledDlcs = new List<DLC>(GetStartingConditions().GetEnabledDlcs())
		};
		runState.Setup(setupData);
		if (!IsEndlessRun)
		{
			RelicManager.AdditionalChampions additionalChampions = relicManager.GetShouldAddAlliedChampionCardToStartingDeck();
			switch (additionalChampions)
			{
			case RelicManager.AdditionalChampions.AlliedOnly:
				AddCardToDeck(GetSubClass().GetChampionCard(GetSubChampionIndex()), null, applyExistingRelicModifiers: false, 0, applyExtraCopiesMutator: false, showAnimation: false, setupStartingUpgrades: true, setPurified: false);
				break;
			// Adds the two champions not chosen, plus the chosen sub champion. Each other index
			// flips between 0 and 1; with main index 1 and sub index 0, it adds main 0, sub 1 and
			// sub 0.
			case RelicManager.AdditionalChampions.AllFour:
			{
				int otherMainIndex = ((GetMainChampionIndex() == 0) ? 1 : 0);
				int otherSubIndex = ((GetSubChampionIndex() == 0) ? 1 : 0);
				AddCardToDeck(GetMainClass().GetChampionCard(otherMainIndex), null, applyExistingRelicModifiers: false, 0, applyExtraCopiesMutator: false, showAnimation: false, setupStartingUpgrades: true, setPurified: false);
				AddCardToDeck(GetSubClass().GetChampionCard(otherSubIndex), null, applyExistingRelicModifiers: false, 0, applyExtraCopiesMutator: false, showAnimation: false, setupStartingUpgrades: true, setPurified: false);
				AddCardToDeck(GetSubClass().GetChampionCard(GetSubChampionIndex()), null, applyExistingRelicModifiers: false, 0, applyExtraCopiesMutator: false, showAnimation: false, setupStartingUpgrades: true, setPurified: false);
				break;
			}
			}
		}
		if (IsRegionRun)
		{
			RegionRunSetupHelper.AddMutatorsForDifficultyTier(RegionRunDifficultyTier(), this, relicManager);
		}
		if (!IsEndlessRun)
		{
			runState.AddCardDraftRarityDataToRun(runData.GetCardDraftRarityData());
			startOfRunShowcaseCards.Clear();
			startOfRunRewards.Clear();
			relicManager.ApplyStartOfRunRelicEffects(ref startOfRunShowcaseCards, ref startOfRunRewards);
			deckNotifications.ForEach(delegate(IDeckNotifications rn)
			{
				rn.DeckChangedNotification(GetDeckState(), GetVisibleDeckCount());
			});
			SetUnlockProgressAtStartOfRun();
		}
		NeedToShowRunOpeningInfo = true;
		NeedToShowRunOpeningDrafts = true;
		// The mutator notice is shown only when mutators exist and this is not a region run.
		NeedToShowOffMutators = GetMutatorCount() > 0 && !IsRegionRun;
		SpellDraftedThisRun = false;
		UnitDraftedThisRun = false;
		ActiveSaveData.SetEndlessStartRunDraftCompleted(setIsEndlessStartRunDraftCompleted: false);
		if (IsRegionRun)
		{
			foreach (SoulState selectedSoul in GetSelectedSouls())
			{
				// One attachable soul is enough to set the flag.
				if (SoulHelper.CanPlayerAttachSoulEffect(selectedSoul, this))
				{
					NeedToAttachAllSoulsOnRunStart = true;
					break;
				}
			}
		}
		Log.Info(LogGroups.Save, ActiveSaveData.GetStartingConditionsCopy().ToString());
		// Nodes must exist before starting events are rolled. The random stream advances only
		// after both, so these rolls come from the current node's stream.
		SetupNodes();
		GenerateStartingStoryEvents();
		if (!IsEndlessRun)
		{
			runData.GetStartingChampionUpgradeRewardData()?.ApplyStartingUpgradesFromPoolToChampion(this);
		}
		RandomManager.AdvanceToNextNode();
		if (!IsEndlessRun)
		{
			activeTimingLudacrisMode = false;
			GameObjectUtil.OrNull(cardStatistics)?.ResetAllStats();
		}
		SetCurrentBranch(0);
		ActiveSaveData.GenerateInscryptionEventPath();
	}

	/// <summary>
	/// Re-resolves card data for every card across the deck, cached deck, merged, grafted and boxed
	/// lists.
	/// </summary>
	public void RefetchAssets()
	{
		List<CardState> deckState = ActiveSaveData.GetDeckState();
		List<CardState> cachedDeckState = ActiveSaveData.GetCachedDeckState();
		List<CardState> mergedCardStates = ActiveSaveData.GetMergedCardStates();
		List<CardState> graftedCardStates = ActiveSaveData.GetGraftedCardStates();
		List<CardState> boxedCardStates = ActiveSaveData.GetBoxedCardStates();
		foreach (CardState item in deckState.Concat(cachedDeckState).Concat(mergedCardStates).Concat(graftedCardStates)
			.Concat(boxedCardStates))
		{
			item.RefetchAssets(allGameData.FindCardData(item.GetCardDataID()));
		}
	}

	/// <summary>
	/// Cards whose data ID no longer resolves are left out, so the result can be shorter than the
	/// deck.
	/// </summary>
	public List<CardData> CollectCardsInDeck()
	{
		List<CardData> list = new List<CardData>(ActiveSaveData.GetDeckState().Count);
		foreach (CardState item in ActiveSaveData.GetDeckState())
		{
			CardData cardData = allGameData.FindCardData(item.GetCardDataID());
			if (cardData != null)
			{
				list.Add(cardData);
			}
		}
		return list;
	}

	/// <summary>
	/// Gathers every card any relic could give. The lists are appended without removing duplicates.
	/// </summary>
	public List<CardData> CollectCardsGivenByRelics()
	{
		using UsingGenericPoolObject<List<RelicState>> usingGenericPoolObject = GenericPools.GetList<RelicState>(out var result);
		GetAllRelics(result);
		List<CardData> list = new List<CardData>();
		foreach (RelicState item in result)
		{
			foreach (IRelicGiveCardsEffect effectsOfType in item.GetEffectsOfType<IRelicGiveCardsEffect>())
			{
				list.AddRange(effectsOfType.GetAllPossibleCardsGivenByRelic(this));
			}
		}
		return list;
	}

	/// <summary>
	/// Each relic effect appends its possible characters into the shared list.
	/// </summary>
	public List<CharacterData> CollectCharactersGivenByRelics()
	{
		using UsingGenericPoolObject<List<RelicState>> usingGenericPoolObject = GenericPools.GetList<RelicState>(out var result);
		GetAllRelics(result);
		List<CharacterData> list = new List<CharacterData>();
		foreach (RelicState item in result)
		{
			foreach (IRelicGiveCharactersEffect effectsOfType in item.GetEffectsOfType<IRelicGiveCharactersEffect>())
			{
				effectsOfType.CollectAllPossibleCharactersGivenByRelicForLoading(list);
			}
		}
		return list;
	}

	/// <summary>
	/// Creates the signals before the game-sequence listener is attached, then creates and
	/// initializes the metagame save.
	/// </summary>
	private void Initialize()
	{
		SubtypeManager.Initialize(allGameData);
		saveGameResetSignal = new Signal();
		saveGameChangedSignal = new Signal();
		gameSequenceChangedSignal = new Signal<SaveData.GameSequence>();
		gameSpeedChangedSignal = new Signal();
		manualRichPresenceUpdateSignal = new Signal();
		unlockClassSignal = new Signal<ClassData>();
		unlockPyreHeartSignal = new Signal<CharacterData>();
		unlockSoulSignal = new Signal();
		unlockChallengeSignal = new Signal<SpChallengeData>();
		lockChallengeSignal = new Signal<SpChallengeData>();
		mutableRules = new MutableRules();
		metagameSaveData = new MetagameSaveData();
		metagameSaveData.Init(this);
		activeTimingLudacrisMode = false;
		gameSequenceChangedSignal.AddListener(HandleGameSequenceChanged);
	}

	private void HandleUserIdChanged()
	{
		// A user is initialized when a player ID exists or none is needed to play. Otherwise the
		// user is cleared.
		if (LansaLix.AppManager.PlatformServices.HasPlayerID() || !LansaLix.AppManager.PlatformServices.IsPlayerIDNeededForPlay())
		{
			InitUser();
		}
		else
		{
			ClearUser();
		}
	}
}
