/*
 * Builds the reward tiles from the serialized GameData list, places the mastery reward item among
 * them, and routes input while the panel is shown. Initialize must run before Open, because it
 * creates the item views that Open, Close and input handling iterate over. Open subscribes the
 * highlight handlers and shows the panel; Close unsubscribes them, hides the panel and raises
 * ChallengeRewardsClosedSignal. Highlighting a tile activates it and deactivates the other tiles,
 * so at most one tile shows its objective panel.
 */
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;

public sealed class ChallengeRewardsUI : NavigationGroup
{
	public Signal ChallengeRewardsClosedSignal { get; } = new Signal();

	[SerializeField]
	private GameUISelectableButton closeButton;

	[SerializeField]
	private Transform itemsParent;

	[SerializeField]
	private List<GameData> rewardDatas = new List<GameData>();

	[SerializeField]
	private ChallengeCardMasteryRewardItemUI masteryRewardItemUI;

	private List<ChallengeRewardsItemUI> challengeRewardItems = new List<ChallengeRewardsItemUI>();

	[SerializeField]
	private MasteryFrameType rewardMasteryFrameType = MasteryFrameType.Pyre;

	private SaveManager saveManager;

	public bool IsOpen => base.gameObject.activeSelf;

	/// <summary>
	/// Returns null when no tiles were created, so callers must cope with having no default
	/// selection.
	/// </summary>
	public IGameUIComponent GetDefaultGameUISelectable()
	{
		return challengeRewardItems.FirstOrDefault()?.RewardSelectable;
	}

	public void Initialize(SaveManager setSaveManager)
	{
		saveManager = setSaveManager;
		// Creates one tile view per rewardDatas entry under itemsParent and calls Set on each with
		// the save manager.
		challengeRewardItems = GameObjectUtil.PopulateViewList<GameData, ChallengeRewardsItemUI, SaveManager>(itemsParent, rewardDatas, saveManager);
		masteryRewardItemUI.Set(rewardMasteryFrameType, saveManager, challengeRewardItems.Count);
		for (int i = 0; i < challengeRewardItems.Count; i++)
		{
			UnlockCriteria unlockCriteria = challengeRewardItems[i].UnlockCriteria;
			// When UnlockMasteryCriteria is null the lifted comparison is false, so the mastery
			// item is not moved. Each tile whose progress reaches the mastery target moves the
			// mastery item to sibling index i - 1, and later matches overwrite earlier ones.
			// Example: with four tiles where only tiles 1 and 2 qualify, the last call is
			// SetSiblingIndex(1).
			if (saveManager.TryGetUnlockCriteriaProgress(unlockCriteria, out var _, out var currentValue) && currentValue >= masteryRewardItemUI.UnlockMasteryCriteria?.GetTargetUnlockCount())
			{
				masteryRewardItemUI.transform.SetSiblingIndex(i - 1);
			}
		}
	}

	public void Open()
	{
		foreach (ChallengeRewardsItemUI challengeRewardItem in challengeRewardItems)
		{
			challengeRewardItem.ItemHighlightedSignal.AddListener(OnItemHighlighted);
			challengeRewardItem.SetActivated(activated: false);
		}
		masteryRewardItemUI.ItemHighlightedSignal.AddListener(OnCardMasteryItemHighlighted);
		masteryRewardItemUI.SetActivated(activated: false);
		base.gameObject.SetActive(value: true);
		// Navigation input modes produce no pointer enter, so the first tile is activated up
		// front. This dereferences FirstOrDefault and needs at least one tile.
		if (InputManager.Inst.currentInputModeUsesNavigation)
		{
			challengeRewardItems.FirstOrDefault().SetActivated(activated: true);
		}
	}

	public void Close()
	{
		foreach (ChallengeRewardsItemUI challengeRewardItem in challengeRewardItems)
		{
			challengeRewardItem.ItemHighlightedSignal.RemoveListener(OnItemHighlighted);
		}
		// Listeners are removed to mirror Open, so repeated Open and Close cycles do not stack
		// handlers.
		masteryRewardItemUI.ItemHighlightedSignal.RemoveListener(OnCardMasteryItemHighlighted);
		base.gameObject.SetActive(value: false);
		ChallengeRewardsClosedSignal.Dispatch();
	}

	private void OnItemHighlighted(ChallengeRewardsItemUI highlightedItem)
	{
		foreach (ChallengeRewardsItemUI challengeRewardItem in challengeRewardItems)
		{
			challengeRewardItem.SetActivated(highlightedItem == challengeRewardItem);
		}
	}

	private void OnCardMasteryItemHighlighted(ChallengeCardMasteryRewardItemUI highlightedItem)
	{
		// There is a single mastery item, so this only turns it on when it is the item that was
		// highlighted.
		masteryRewardItemUI.SetActivated(highlightedItem == masteryRewardItemUI);
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// A hidden panel consumes nothing and lets the input reach other handlers.
		if (!base.gameObject.activeSelf)
		{
			return false;
		}
		if (closeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			Close();
			return true;
		}
		foreach (ChallengeRewardsItemUI challengeRewardItem in challengeRewardItems)
		{
			if (challengeRewardItem.ApplyScreenInput(triggeredUI, triggeredMappingID))
			{
				return true;
			}
		}
		if (masteryRewardItemUI.ApplyScreenInput(triggeredUI, triggeredMappingID))
		{
			return true;
		}
		// Both the generic close input and AccessHud dismiss the panel with a cancel sound.
		if (InputHelper.IsCloseInput(triggeredMappingID) || triggeredMappingID == InputManager.Controls.AccessHud)
		{
			SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
			Close();
			return true;
		}
		// Any input not handled above is still consumed while the panel is open, so nothing behind
		// it reacts.
		return true;
	}
}
