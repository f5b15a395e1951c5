/*
 * Offers an endless-mode draft of two positive/negative mutator pairs and records the pair the
 * player picks. GrantReward calls RollEndlessMutatorsToDraft, which drops already-obtained unique
 * rewards from both pools, shuffles each on the Rewards RNG stream and pairs them index by index.
 * If either pool is too small the list comes back empty and the reward is skipped. Otherwise the
 * draft screen's choice callback confirms the grant, marks unique mutators as obtained so later
 * rolls exclude them, and closes the screen.
 */
using System.Collections.Generic;
using System.Linq;
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;

public sealed class EndlessMutatorPairRewardData : GrantableRewardData
{
	[Header("Endless Mutator Reward Data")]
	[SerializeField] private RewardPool positiveMutatorsPool;
	[SerializeField] private RewardPool negativeMutatorsPool;

	/// <summary>
	/// One-shot flag: SetUsingEndlessDraftCheat sets it, and the next roll clears it after
	/// reseeding.
	/// </summary>
	private bool usingEndlessDraftCheat;

	//--------------------------------------------------------------------------
	public sealed class EndlessMutatorPair
	{
		public readonly RewardData positive;
		public readonly RewardData negative;

		//--------------------------------------------------------------------------
		public EndlessMutatorPair(RewardData setPositive, RewardData setNegative)
		{
			positive = setPositive;
			negative = setNegative;
		}
	}

	//--------------------------------------------------------
	public override void GrantReward(GrantParams grantParams)
	{
		List<EndlessMutatorPair> mutatorDraft = RollEndlessMutatorsToDraft(2);

		// Both callbacks fire so the caller treats the reward as skipped and the interaction as
		// finished, with no screen shown.
		if (mutatorDraft.Count == 0)
		{
			Log.Warning(LogGroups.Gameplay, "Ran out of endless mode mutators", LogOptions.None);
			grantParams.rewardSkippedCallback?.Invoke();
			grantParams.interactionCompleteCallback?.Invoke();
			return;
		}

		DoUIScreenConfirmationFlow(ScreenName.EndlessMutatorDraft, grantParams, (IScreen screen, ScreenSetupConfirmationDelegate relicScreenSetupConfirmation) =>
		{
			EndlessMutatorDraftScreen draftScreen = screen as EndlessMutatorDraftScreen;
			// Falls back to RewardTitle when there is no corresponding reward, reward node or
			// tooltip title.
			string rewardTitle = grantParams.correspondingReward?.FromRewardNode?.GetTooltipTitle() ?? RewardTitle;

			draftScreen.Setup(mutatorDraft, rewardTitle, (EndlessMutatorPair mutatorPairChosen) =>
			{
				// The grant result packs both IDs, and both asset keys, as comma-joined
				// "positive,negative" strings.
				relicScreenSetupConfirmation.Invoke(new GrantResult($"{mutatorPairChosen?.positive.GetID()},{mutatorPairChosen?.negative.GetID()}", $"{mutatorPairChosen?.positive.GetAssetKey()},{mutatorPairChosen?.negative.GetAssetKey()}", "EndlessMutators"));
				Log.Assert(mutatorPairChosen != null, LogGroups.Gameplay, "Skipped an endless mutator draft.  These should not be skippable.");
				// Only mutators flagged unique in endless mode are recorded; this obtained list is
				// what RollEndlessMutatorsToDraft filters against.
				if (mutatorPairChosen?.positive != null && mutatorPairChosen.positive.IsUniqueInEndlessMode)
				{
					saveManager.MarkEndlessRewardAsObtained(mutatorPairChosen.positive.GetID());
				}
				if (mutatorPairChosen?.negative != null && mutatorPairChosen.negative.IsUniqueInEndlessMode)
				{
					saveManager.MarkEndlessRewardAsObtained(mutatorPairChosen.negative.GetID());
				}

				draftScreen.GrantRelicAndClose();
			});

		}, RewardGrantedCallbackTiming.OnItemChosen);
	}

	//--------------------------------------------------------------------------
	private List<EndlessMutatorPair> RollEndlessMutatorsToDraft(int numChoices)
	{
		IReadOnlyList<string> receivedEndlessRewardIds = saveManager.GetObtainedUniqueEndlessRewards();
		if (usingEndlessDraftCheat)
		{
			// Reseeds the Rewards stream from a hash of the current game time, so this roll leaves
			// the seeded sequence; clearing the flag limits that to one roll.
			RandomManager.ResetRng(RngId.Rewards, RandomManager.GetMurmurHash(Time.time.ToString()));
			usingEndlessDraftCheat = false;
		}
		List<RewardData> possibleDatas = new List<RewardData>(positiveMutatorsPool.GetRewardDatas());
		// Walks backwards so RemoveAt does not shift indices still to be visited.
		for (int i = possibleDatas.Count - 1; i >= 0; i--)
		{
			if (receivedEndlessRewardIds.Contains(possibleDatas[i].GetID()))
			{
				possibleDatas.RemoveAt(i);
			}
		}

		possibleDatas.Shuffle(RngId.Rewards);

		List<RewardData> negativeDatas = new List<RewardData>(negativeMutatorsPool.GetRewardDatas());
		for (int i = negativeDatas.Count - 1; i >= 0; i--)
		{
			if (receivedEndlessRewardIds.Contains(negativeDatas[i].GetID()))
			{
				negativeDatas.RemoveAt(i);
			}
		}
		negativeDatas.Shuffle(RngId.Rewards);

		// Each pair needs a positive and a negative at the same index, so both lists need
		// numChoices entries; e.g. 3 positives and 1 negative with numChoices 2 gives an empty
		// draft.
		if (possibleDatas.Count < numChoices || negativeDatas.Count < numChoices)
		{
			return new List<EndlessMutatorPair>(0);
		}

		var mutatorDraft = new List<EndlessMutatorPair>(numChoices);
		for (int i = 0; i < numChoices; i++)
		{
			// Pair i takes the i-th shuffled positive and the i-th shuffled negative, so no
			// mutator appears in two pairs.
			mutatorDraft.Add(new EndlessMutatorPair(possibleDatas[i], negativeDatas[i]));
		}
		return mutatorDraft;
	}

	public void SetUsingEndlessDraftCheat()
	{
		usingEndlessDraftCheat = true;
	}

}
