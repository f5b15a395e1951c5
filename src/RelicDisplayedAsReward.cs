/*
 * Presents a relic state as a display-only reward. The reward type given at construction decides
 * which game-data lookup resolves the relic for the details UI. The same type is what the floating
 * reward reports. The reward can't be skipped and gives no skip gold. Granting only fires the
 * callbacks with a default result.
 */
using System;

public class RelicDisplayedAsReward : IRewardDisplayable
{
	/// <summary>
	/// Chooses the lookup table in SetUpDisplay and is copied into the floating reward's type.
	/// </summary>
	private RewardType relicRewardType;

	private RelicState relicState;

	public bool CanBeSkipped => false;

	public bool CanBeSkippedOverride => false;

	public bool Unlocked => true;

	public bool RewardRequiresPlayerInput => false;

	public string CollectButtonLabelKey => "OK";

	public string CollectButtonLabelOverride => null;

	public string SkipButtonLabelKeyOverride => null;

	public string CollectSFXCueName => "Draft_Blessing";

	/// <summary>
	/// Falls back to an empty string when no relic state was given.
	/// </summary>
	public string ReplayDataId => relicState?.GetRelicDataID() ?? string.Empty;

	public string RelicIdToNotify => string.Empty;

	public RelicDisplayedAsReward(RelicState relicState, RewardType rewardType)
	{
		this.relicState = relicState;
		relicRewardType = rewardType;
	}

	public bool CanGrantWithoutRewardSequence(SaveManager saveManager, GrantableRewardData.Source source)
	{
		return false;
	}

	public int GetGoldForSkipping(BalanceData balanceData)
	{
		return 0;
	}

	public void SetUpDisplay(RewardDetailsUI rewardDetailsUI, SaveManager saveManager)
	{
		string relicDataID = relicState.GetRelicDataID();
		RelicData relicData = null;
		// Only EnemyRelic, Mutator and Relic are looked up; any other type leaves relicData null,
		// so the details UI receives null for both card and relic.
		switch (relicRewardType)
		{
		case RewardType.EnemyRelic:
			relicData = saveManager.GetAllGameData().FindEnemySinsData(relicDataID);
			break;
		case RewardType.Mutator:
			relicData = saveManager.GetAllGameData().FindMutatorData(relicDataID);
			break;
		case RewardType.Relic:
			relicData = saveManager.GetAllGameData().FindCollectableRelicData(relicDataID);
			break;
		}
		// The card argument is null because only a relic is shown here.
		rewardDetailsUI.SetCardOrRelic(null, relicData, saveManager);
	}

	public FloatingRewardUI.Data GetFloatingReward()
	{
		return new FloatingRewardUI.Data
		{
			type = relicRewardType,
			count = 1,
			sprite = relicState.GetIcon()
		};
	}

	public void ClaimReward(bool increment = true)
	{
	}

	public void GrantReward(SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager, AllGameManagers allGameManagers, Action<GrantResult> rewardGrantedCallback = null, Action interactionCompleteCallback = null, GrantableRewardData.Source source = GrantableRewardData.Source.Map, int cost = 0, bool prepaid = false, bool allowCancelOverride = true)
	{
		// Reports a default GrantResult and then completes the interaction; no relic is added to
		// the run.
		rewardGrantedCallback?.Invoke(default(GrantResult));
		interactionCompleteCallback?.Invoke();
	}

	public void RefreshStateWhenDisplayed(SaveManager saveManager)
	{
	}
}
