/*
 * Drives the dragon's hoard counter on the HUD: a count display capped at a maximum, the
 * full-state sprite, the claim buttons, the particle effects and the tooltip. SetDragonsHoard and
 * HandleDragonsHoardChanged update the count and the cap. SetHovered and RefreshAvailableToRedeem
 * decide through IsAvailableToRedeem and ShouldShowUI whether the hoard can be claimed, then
 * toggle the buttons and effects to match. The stored cap is read by ShowCount,
 * GetAdjustedRewardCount and IsFull, and RefreshTooltip reads the claim button's state, so each is
 * set before the step that depends on it.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class DragonsHoardUI : HudCountUI, IGameUISubComponent
{
	[SerializeField]
	private GameObject dragonsHoardIcon;

	[SerializeField]
	private SpriteSwapper dragonsHoardFilledSwapper;

	[SerializeField]
	private ParticleSystem dragonsHoardAddedVFX;

	[SerializeField]
	private GameUISelectableButton claimHoardButton;

	[SerializeField]
	private GameUISelectableButton shortcutClaimHoardButton;

	[SerializeField]
	private GameObject dragonsHoardButtonImage;

	[SerializeField]
	private ParticleSystem dragonsHoardAvailableVFX;

	[SerializeField]
	private ParticleSystem dragonsHoardFullVFX;

	/// <summary>
	/// When true, the count is shown together with its cap through the localized format; SetHovered
	/// overwrites this value.
	/// </summary>
	[SerializeField]
	private bool showTotal;

	[SerializeField]
	private TooltipProviderComponent tooltipProvider;

	[Space]
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string dragonsHoardTextKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipTitleKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipActiveBodyKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipInactiveBodyKey;

	private Vector3 initialLocalPosition;

	private int dragonsHoardCap;

	public override RewardType rewardType => RewardType.DragonsHoard;

	protected void Awake()
	{
		// The position is saved so CancelChangeAnimation can put the widget back where it started.
		initialLocalPosition = base.transform.localPosition;
	}

	public void SetDragonsHoard(int amount, int cap, SaveManager saveMannager)
	{
		// The cap is stored first because the count display reads it.
		dragonsHoardCap = cap;
		Set(amount, saveMannager);
		RefreshTooltip();
		SetFull(amount, cap);
	}

	public void HandleDragonsHoardChanged(SaveManager.DragonsHoardChangedSignalData data)
	{
		dragonsHoardCap = data.cap;
		trueCount = data.newAmount;
		Refresh();
		SetFull(trueCount, dragonsHoardCap);
	}

	public void SetHovered(bool hovering, SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager)
	{
		// Hovering switches the label to the count-and-cap format, then the current count is
		// redrawn.
		showTotal = hovering;
		ShowCount(trueCount);
		bool availableToRedeem = IsAvailableToRedeem(saveManager, playerManager, screenManager);
		if (hovering && availableToRedeem)
		{
			dragonsHoardButtonImage.SetActive(value: true);
			SetEnabled(isEnabled: true);
		}
		else
		{
			dragonsHoardButtonImage.SetActive(value: false);
			SetEnabled(isEnabled: false);
		}
		// This runs after the button image is toggled because it reads the image's active state:
		// the shortcut appears only when the hoard is redeemable and the hover button is hidden.
		RefreshShortcutButton(availableToRedeem);
	}

	public void RefreshShortcutButton(bool availableToRedeem)
	{
		shortcutClaimHoardButton.gameObject.SetActive(availableToRedeem && !dragonsHoardButtonImage.activeSelf);
	}

	public void SetFull(int amount, int cap)
	{
		// Sprite index 1 is used only when the amount equals the cap exactly; otherwise index 0 is
		// used.
		dragonsHoardFilledSwapper.SetSprite((amount == cap) ? 1 : 0);
	}

	public bool IsFull()
	{
		return trueCount == dragonsHoardCap;
	}

	public void SetEnabled(bool isEnabled)
	{
		// The state is set before RefreshTooltip because the tooltip body is chosen from it.
		claimHoardButton.SetState(isEnabled ? GameUISelectableButton.State.Normal : GameUISelectableButton.State.Locked);
		RefreshTooltip();
	}

	protected override void ShowCount(int count)
	{
		// The count is clamped so the display never passes the cap: a count of 7 with a cap of 5
		// shows 5.
		count = Mathf.Min(count, dragonsHoardCap);
		currentlyDisplayedCount = count;
		if (showTotal)
		{
			TextMeshProHelper.SetTextSafe(countLabel, dragonsHoardTextKey.Localize(), count, dragonsHoardCap);
		}
		else
		{
			TextMeshProHelper.SetTextSafe(countLabel, "{0}", count);
		}
	}

	protected override int GetAdjustedRewardCount(int count)
	{
		// An incoming reward is limited to the room left: with a cap of 5, 3 shown and a reward of
		// 4, the result is 2.
		return Mathf.Min(count, dragonsHoardCap - currentlyDisplayedCount);
	}

	protected override void CancelChangeAnimation()
	{
		base.CancelChangeAnimation();
		base.transform.localPosition = initialLocalPosition;
	}

	protected override void OnChangeAnimationBegin(int prevCount, int newCount)
	{
		// The effects play only while the object is active and when the count rises or lands on
		// the cap.
		if (base.gameObject.activeInHierarchy && (newCount > prevCount || newCount == dragonsHoardCap))
		{
			dragonsHoardAddedVFX.transform.position = dragonsHoardIcon.transform.position;
			dragonsHoardAddedVFX.OrNull()?.Play();
		}
	}

	public bool ShouldShowUI(SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager)
	{
		SaveData.GameSequence gameSequence = saveManager.GetGameSequence();
		// A won run hides the counter except during post-combat rewards.
		if (saveManager.GetVictorySectionState() == SaveManager.VictorySectionState.Victory && gameSequence != SaveData.GameSequence.BattlePostCombatRewards)
		{
			return false;
		}
		switch (gameSequence)
		{
		default:
			// The unsigned cast makes this a range test: sequence values 5 to 8 pass, and lower
			// values wrap to a large number and fail.
			if ((uint)(gameSequence - 5) > 3u)
			{
				return false;
			}
			break;
		case SaveData.GameSequence.Initial:
		case SaveData.GameSequence.InBattle:
		case SaveData.GameSequence.BattlePostCombatRewards:
		case SaveData.GameSequence.DestinationReached:
			break;
		}
		ScreenName topScreen = screenManager.GetTopScreen();
		switch (topScreen)
		{
		case ScreenName.Map:
		case ScreenName.RelicChoice:
		case ScreenName.Draft:
		case ScreenName.Reward:
		case ScreenName.Merchant:
		case ScreenName.RegionSelection:
		case ScreenName.SoulSaviorMap:
		case ScreenName.Game:
		case ScreenName.BattleIntro:
		case ScreenName.DragonsHoard:
			break;
		case ScreenName.Deck:
		case ScreenName.Unlock:
			return false;
		default:
			// Of the other screens only Settings and Dialog (18 and 19) are allowed.
			if (topScreen < ScreenName.Settings || topScreen > ScreenName.Dialog)
			{
				return false;
			}
			break;
		}
		// Once the sequence and the screen allow it, the counter shows only if the player has the
		// hoard card effect.
		return playerManager.GetHasDragonsHoardCardEffect();
	}

	public void RefreshAvailableToRedeem(SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager)
	{
		bool availableToRedeem = IsAvailableToRedeem(saveManager, playerManager, screenManager);
		if (availableToRedeem && trueCount > 0)
		{
			// A full hoard plays the full effect and a partly filled one plays the available
			// effect, so only one of them runs at a time.
			if (IsFull())
			{
				dragonsHoardFullVFX?.Play();
				dragonsHoardAvailableVFX?.Stop();
			}
			else
			{
				dragonsHoardFullVFX?.Stop();
				dragonsHoardAvailableVFX?.Play();
			}
		}
		else
		{
			dragonsHoardFullVFX?.Stop();
			dragonsHoardAvailableVFX?.Stop();
		}
		RefreshShortcutButton(availableToRedeem);
	}

	public bool IsAvailableToRedeem(SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager)
	{
		if (screenManager == null)
		{
			return false;
		}
		switch (saveManager.GetGameSequence())
		{
		case SaveData.GameSequence.InBattle:
		case SaveData.GameSequence.BattlePostCombatRewards:
			return false;
		}
		switch (screenManager.GetTopScreen())
		{
		case ScreenName.RelicChoice:
		case ScreenName.Draft:
		case ScreenName.Dialog:
		case ScreenName.DragonsHoard:
			return false;
		default:
			// Any remaining screen defers to ShouldShowUI, so a redeemable hoard is always a
			// visible one.
			if (!ShouldShowUI(saveManager, playerManager, screenManager))
			{
				return false;
			}
			return true;
		}
	}

	protected virtual void Set(int amount, int max)
	{
		string text = $"{amount} / {max}";
		TextMeshProHelper.SetTextSafe(countLabel, text, true);
		RefreshTooltip();
	}

	private void RefreshTooltip()
	{
		if (!tooltipProvider)
		{
			return;
		}
		string title = string.Empty;
		if (tooltipTitleKey.HasTranslation())
		{
			title = tooltipTitleKey.Localize();
		}
		string body = string.Empty;
		// Each text is used only if its key has a translation, otherwise it stays empty; the body
		// depends on whether the claim button is in the Normal state.
		if (claimHoardButton.state == GameUISelectableButton.State.Normal)
		{
			if (tooltipActiveBodyKey.HasTranslation())
			{
				body = tooltipActiveBodyKey.Localize();
			}
		}
		else if (tooltipInactiveBodyKey.HasTranslation())
		{
			body = tooltipInactiveBodyKey.Localize();
		}
		SetTooltip(title, body);
	}

	protected virtual void SetTooltip(string title, string body)
	{
		tooltipProvider.OrNull()?.SetTooltipLocalized(title, body);
	}

	public RectTransform GetDragonsHoardTutorialRect()
	{
		return dragonsHoardIcon.transform as RectTransform;
	}
}
