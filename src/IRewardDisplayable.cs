/// <summary>
/// Reward that can be shown and granted, with properties for skipping, button label keys and
/// overrides, unlock state, sound cue and IDs, and methods to set up its display, claim and grant
/// it. GrantReward reports through two optional callbacks; source defaults to Map, cost to 0,
/// prepaid to false and allowCancelOverride to true. ClaimReward's increment flag defaults to true.
/// </summary>
public interface IRewardDisplayable
{
	bool CanBeSkipped { get; }

	bool CanBeSkippedOverride { get; }

	bool RewardRequiresPlayerInput { get; }

	string CollectButtonLabelKey { get; }

	string CollectButtonLabelOverride { get; }

	string SkipButtonLabelKeyOverride { get; }

	bool Unlocked { get; }

	string CollectSFXCueName { get; }

	string ReplayDataId { get; }

	string RelicIdToNotify { get; }

	int GetGoldForSkipping(BalanceData balanceData);

	bool CanGrantWithoutRewardSequence(SaveManager saveManager, GrantableRewardData.Source source);

	void RefreshStateWhenDisplayed(SaveManager saveManager);

	void SetUpDisplay(RewardDetailsUI rewardDetailsUI, SaveManager saveManager);

	void ClaimReward(bool increment = true);

	void GrantReward(SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager, AllGameManagers allGameManagers, System.Action<GrantResult> rewardGrantedCallback = null, System.Action interactionCompleteCallback = null, GrantableRewardData.Source source = GrantableRewardData.Source.Map, int cost = 0, bool prepaid = false, bool allowCancelOverride = true);

	FloatingRewardUI.Data GetFloatingReward();
}
