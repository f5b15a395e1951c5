/*
 * Holds a single mutator offered as an instant, non-skippable relic reward tied to a region's
 * scenario. During pregeneration it picks one mutator from the region data whose scenario matches
 * the reward's distance, and records it with the save manager. The serialized id string and the
 * mutator reference are kept in step by SetData and SetIdFromData, and LoadFromFile rebuilds the
 * reference from the id. Granting adds the relic directly and reports it through the grant
 * callbacks.
 */
using UnityEngine;

public sealed class RegionMutatorRewardData : RelicRewardData, IRewardGiver
{
	[SerializeField]
	[HideInInspector]
	string _mutatorDataId = "";

	[SerializeField]
	[HideInInspector]
	MutatorData _mutatorData;

	public override RelicData GetRelicData()
	{
		return _mutatorData;
	}

	public override string GetRngDeterminismID()
	{
		return _mutatorDataId;
	}

	public override bool IsCompendiumAccesible => (false);

	public override InteractionType interactionType => (InteractionType.Instant);

	public override bool CanBeSkipped => (false);

	public string GetRewardGiverID()
	{
		return GetID();
	}

	/// <summary>
	/// Each region entry whose scenario equals the one at this distance draws a mutator from the
	/// SetupRun stream, and a later match replaces an earlier draw.
	/// </summary>
	public override void PregenerateRelicRewards(IRewardGiver giver, RewardState.Location location, SaveManager saveManager, bool fromReroll = false)
	{
		RegionRunData regionRunData = saveManager.GetRunData().RegionRunData;
		ScenarioData scenarioData = saveManager.GetScenarioData(location.Distance);
		foreach (RegionRunData.RegionMutatorData regionMutatorData in regionRunData.RegionMutators)
		{
			if (regionMutatorData.Scenario == scenarioData)
			{
				_mutatorData = regionMutatorData.Mutators.RandomElement(RngId.SetupRun);
			}
		}

		saveManager.AddPregeneratedRelicReward(giver, location, _mutatorData);
	}

	public void SetData(MutatorData mutatorData)
	{
		_mutatorData = mutatorData;
		SetIdFromData();
	}

	public MutatorData GetData()
	{
		return _mutatorData;
	}

	public override void SetDataFromPool<T>(T poolData, Sprite poolSprite, int[] costsOverride)
	{
		_mutatorData = poolData as MutatorData;
	}

	/// <summary>
	/// Rebuilds the reference from the serialized id, so a save holding an id unknown to the game
	/// data reports failure.
	/// </summary>
	public override bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
	{
		_mutatorData = allGameData.FindMutatorData(_mutatorDataId);
		return _mutatorData != null;
	}

	/// <summary>
	/// Needs _mutatorData set first, since the id is read from it.
	/// </summary>
	public override void SetIdFromData()
	{
		_mutatorDataId = _mutatorData.GetID();
	}

	public override void GrantReward(GrantParams grantParams)
	{
		base.GrantReward(grantParams);
	}

	public override FloatingRewardUI.Data GetFloatingReward() => new FloatingRewardUI.Data()
	{
		type = RewardType.Relic,
		count = 1,
		sprite = _mutatorData.GetIconSmall(),
	};

	/// <summary>
	/// The relic is added before the granted callback reports it, and the completion callback runs
	/// last.
	/// </summary>
	protected override void OnGrantRewardNoDeckScreen(GrantParams grantParams, RelicData relicData)
	{
		grantParams.coreGameManagers.GetSaveManager().AddRelic(relicData);
		grantParams.rewardGrantedCallback?.Invoke(new GrantResult(GetRelicData().GetID(), GetRelicData().GetAssetKey(), "RegionMutator"));
		grantParams.interactionCompleteCallback?.Invoke();
	}

	public override void MarkDiscoveredWhenVisible(MetagameSaveData metagameSave)
	{
	}
}
