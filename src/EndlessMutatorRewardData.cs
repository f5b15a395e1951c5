/*
 * Wraps an endless mutator as a relic-style reward that is added to the save's relics without a
 * deck screen. The asset sits in _endlessMutatorData and its ID in the hidden serialized
 * _endlessMutatorDataId. SetIdFromData copies data to ID and LoadFromFile resolves the ID back
 * through AllGameData, so they pair up around a save and a load.
 */
#define LANSALIX_LOGGING_ENABLED
using I2.Loc;
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;

public sealed class EndlessMutatorRewardData : RelicRewardData
{
	/// <summary>
	/// Hidden serialized ID that persists across saves; it stays empty until SetIdFromData runs.
	/// </summary>
	[SerializeField, HideInInspector]
	private string _endlessMutatorDataId = "";

	[Header("Endless Mutator Reward Data - IGNORE THE ABOVE RELIC REWARD DATA")]
	[SerializeField] private EndlessMutatorData _endlessMutatorData;

	//--------------------------------------------------------
	public override RelicData GetRelicData()
	{
		return _endlessMutatorData;
	}

	//--------------------------------------------------------
	public override string GetRngDeterminismID()
	{
		// Reads the stored ID rather than the live data, so it depends on SetIdFromData having
		// run.
		return _endlessMutatorDataId;
	}

	//---------------------------------------------------------
	public override bool IsCompendiumAccesible => false;

	//--------------------------------------------------------
	public override void SetDataFromPool<T>(T poolData, Sprite poolSprite, int[] costsOverride)
	{
		// Sprite and cost override are ignored; a pool entry that is not an EndlessMutatorData
		// leaves the field null.
		_endlessMutatorData = poolData as EndlessMutatorData;
	}

	//--------------------------------------------------------
	public override bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
	{
		_endlessMutatorData = allGameData.FindEndlessMutatorData(_endlessMutatorDataId);
		// Returns false when the ID matches no mutator in the game data.
		return _endlessMutatorData != null;
	}

	//--------------------------------------------------------
	public override void SetIdFromData()
	{
		_endlessMutatorDataId = _endlessMutatorData.GetID();
	}

	//--------------------------------------------------------
	protected override void OnGrantRewardNoDeckScreen(GrantParams grantParams, RelicData relicData)
	{
		grantParams.coreGameManagers.GetSaveManager().AddRelic(relicData);
		// Reports the mutator's ID and asset key tagged "EndlessMutator", then ends the
		// interaction.
		grantParams.rewardGrantedCallback?.Invoke(new GrantResult(GetRelicData().GetID(), GetRelicData().GetAssetKey(), "EndlessMutator"));
		grantParams.interactionCompleteCallback?.Invoke();
	}

	//--------------------------------------------------------
	public override void MarkDiscoveredWhenVisible(MetagameSaveData metagameSave)
	{
        //This is set via Floating reward ui
    }

	//--------------------------------------------------------
	public void SetEndlessMutatorData(EndlessMutatorData endlessMutatorData)
	{
		_endlessMutatorData = endlessMutatorData;
	}

	//--------------------------------------------------------
	public CollectableRarity GetRarity()
	{
		// Rarity is read from the mutator data itself.
		return (GetRelicData() as EndlessMutatorData).GetRarity();
	}
}
