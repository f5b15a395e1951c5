/*
 * Presents a single card through the reward-display interface, but it grants nothing. SetUpDisplay
 * hands the card state to the details UI. GetFloatingReward shows one card using the card's
 * sprite. GrantReward only fires the supplied callbacks with a default result. ClaimReward and
 * RefreshStateWhenDisplayed do nothing, and no save data is touched.
 */
using System;

public class CardDisplayedAsReward : IRewardDisplayable
{
	private CardState cardState;

	public bool CanBeSkipped { get; set; }

	public bool CanBeSkippedOverride => false;

	public bool Unlocked => true;

	public bool RewardRequiresPlayerInput => false;

	public string CollectButtonLabelKey => "OK";

	public string CollectButtonLabelOverride { get; set; }

	public string SkipButtonLabelKeyOverride { get; set; }

	public string CollectSFXCueName => "Draft_Blessing";

	/// <summary>
	/// Falls back to an empty string when no card state was given, so the replay id is never null.
	/// </summary>
	public string ReplayDataId => cardState?.GetCardDataID() ?? string.Empty;

	public string RelicIdToNotify => string.Empty;

	public CardDisplayedAsReward(CardState cardState)
	{
		this.cardState = cardState;
	}

	/// <summary>
	/// Returns false for every save manager and source.
	/// </summary>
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
		rewardDetailsUI.SetCardState(cardState, saveManager);
	}

	public FloatingRewardUI.Data GetFloatingReward()
	{
		return new FloatingRewardUI.Data
		{
			type = RewardType.Card,
			count = 1,
			sprite = cardState.GetSprite()
		};
	}

	public void ClaimReward(bool increment = true)
	{
	}

	public void GrantReward(SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager, AllGameManagers allGameManagers, Action<GrantResult> rewardGrantedCallback = null, Action interactionCompleteCallback = null, GrantableRewardData.Source source = GrantableRewardData.Source.Map, int cost = 0, bool prepaid = false, bool allowCancelOverride = true)
	{
		// Reports a default GrantResult first and then signals that the interaction is complete;
		// no card is added anywhere.
		rewardGrantedCallback?.Invoke(default(GrantResult));
		interactionCompleteCallback?.Invoke();
	}

	public void RefreshStateWhenDisplayed(SaveManager saveManager)
	{
	}
}
