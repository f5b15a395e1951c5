/*
 * Wraps an enhancer as a one-use relic-style reward. The enhancer asset and its hidden serialized
 * ID are kept in step by SetIdFromData and LoadFromFile, and that ID also serves as the replay and
 * RNG determinism key. When a deck screen is shown, OnDeckScreenCardChosen spends a use, adds the
 * enhancer to the save, confirms and claims the reward; without one, OnGrantRewardNoDeckScreen
 * adds it and ends the interaction directly. Enhancers return no floating reward data and do
 * nothing when marked visible.
 */
using DG.Tweening;
using I2.Loc;
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;


public sealed class EnhancerRewardData : RelicRewardData
{
	[SerializeField, HideInInspector]
	private string _enhancerDataId;

	[Header("Enhancer Reward Data - IGNORE THE ABOVE RELIC REWARD DATA")]
	[SerializeField] private EnhancerData _enhancerData;

	//--------------------------------------------------------
	public override RelicData GetRelicData() => _enhancerData;

	//--------------------------------------------------------
	public override InteractionType interactionType
	{
		get
		{
			// Enhancers that limit the cards shown on the upgrade screen switch to a draft
			// interaction; all others keep the relic default.
			if (_enhancerData.LimitCardsShownInUpgradeScreen)
			{
				return InteractionType.Draft;
			}

			return base.interactionType;
		}
	}

	//--------------------------------------------------------
	public override bool IsCompendiumAccesible => false; //don't currently want pre-generated deck screens accesible since we didn't intend for the user to access it this way.

	//--------------------------------------------------------
	public override int NumUses => 1;

	//--------------------------------------------------------
	public override int[] Costs
	{
		get
		{
			// Service-merchant rewards return the raw costs field instead of the base property's
			// result.
			if (IsSerivceMerchantReward)
			{
				return costs; 
			}
			return base.Costs;
		}
		
	}

	//--------------------------------------------------------
	public override void SetDataFromPool<T>(T poolData, Sprite poolSprite, int[] costsOverride)
	{

		// Sprite and cost override are unused; a pool entry that is not an EnhancerData leaves the
		// field null.
		_enhancerData = poolData as EnhancerData;
	}

	//--------------------------------------------------------
	public override bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
	{
		_enhancerData = allGameData.FindEnhancerData(_enhancerDataId);
		// Returns false when the stored ID matches no enhancer.
		return _enhancerData != null;
	}

	//--------------------------------------------------------
	public override void SetIdFromData()
	{
		_enhancerDataId = _enhancerData.GetID();
	}

	//--------------------------------------------------------
	public override RewardType DraftCostType => RewardType.Enhancer;

	//--------------------------------------------------------
	public override string GetReplayDataID()
	{
		// Replay and RNG determinism both read the serialized ID, so both depend on SetIdFromData
		// having run.
		return _enhancerDataId;
	}

	//--------------------------------------------------------
	public override string GetRngDeterminismID()
	{
		return _enhancerDataId;
	}

	//--------------------------------------------------------
	public override bool CanBeGranted(SaveManager saveManager)
	{
		// No save state blocks granting an enhancer.
		return true;
	}

	//--------------------------------------------------------
	protected override void OnDeckScreenCardChosen(GrantParams grantParams, ScreenSetupConfirmationDelegate screenSetupConfirmation, RelicData relicData, GrantResult returnGrantedResult)
	{
		// The use is spent before the enhancer is added and the reward claimed; with no
		// corresponding reward the enhancer is still added and the choice confirmed.
		if(grantParams.correspondingReward != null)
			grantParams.correspondingReward.RemainingUses -= 1;

		grantParams.coreGameManagers.GetSaveManager().AddEnhancer(relicData);
		screenSetupConfirmation.Invoke(returnGrantedResult);
		if (grantParams.correspondingReward != null)
			grantParams.correspondingReward.ClaimReward();

	}

	//--------------------------------------------------------
	protected override void OnGrantRewardNoDeckScreen(GrantParams grantParams, RelicData relicData)
	{
		grantParams.coreGameManagers.GetSaveManager().AddEnhancer(relicData);
		// Reports the enhancer's ID and asset key tagged "Enhancer", then ends the interaction.
		grantParams.rewardGrantedCallback?.Invoke(new GrantResult(GetRelicData().GetID(), GetRelicData().GetAssetKey(), "Enhancer"));
		grantParams.interactionCompleteCallback?.Invoke();
	}

	//---------------------------------------------------------
	public override FloatingRewardUI.Data GetFloatingReward()
	{
		// normaly this returns an object for a reward, but we dont want enhancers to show up in the ui
		return null;
	}
	//--------------------------------------------------------
	public override void MarkDiscoveredWhenVisible(MetagameSaveData metagameSave)
	{
	}

	//--------------------------------------------------------
	public void SetEnhancerData(EnhancerData enhancerData)
	{
		_enhancerData = enhancerData; 
	}

	//--------------------------------------------------------
	public CollectableRarity GetRarity()
	{
		// Rarity is read from the enhancer data itself.
		return (GetRelicData() as EnhancerData).GetRarity();
	}
}
