/*
 * Shows one drafted mutator pair: a positive and a negative half, each drawn by its own child
 * view, plus a combined title and two icons. Set fills the halves, title and icons from the pair.
 * Initialize links the parent draft screen and builds the preview list from the halves' reward
 * data. Pointer enter and exit over this object show and hide that preview through the parent
 * screen, and AnimateReveal flips the view to remove the overlay that hides the modifiers.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using LansaLix;
using TMPro;

public sealed class EndlessMutatorPairUI : MonoBehaviour, IDataView<EndlessMutatorPairRewardData.EndlessMutatorPair>, IDraftableUI, IGameUISubComponent
{
	[SerializeField] private EndlessMutatorUI endlessMutatorUIPositive = null!;
	[SerializeField] private EndlessMutatorUI endlessMutatorUINegative = null!;
	[SerializeField] private TextMeshProUGUI   titleText               = null!;
	[SerializeField] private Image             positiveIcon            = null!;
	[SerializeField] private Image             negativeIcon            = null!;
	[SerializeField] private RectTransform     tweenTransform          = null!;
	[SerializeField] private RectTransform     modifierOverlay         = null!;

	private EndlessMutatorPairRewardData.EndlessMutatorPair mutatorPair = null!;
	private IGameUIComponent?                               selectableUI = null!;
	private RectTransform                                   choiceTransform = null!;
	private readonly List<StoryChoiceData.RewardInfo> rewardInfosForPreview = new List<StoryChoiceData.RewardInfo>();
	private EndlessMutatorDraftScreen? parentScreen = null!;

	Transform IDraftableUI.rootTransform => transform;

	Transform IDraftableUI.contentTransform => transform;

	/// <summary>
	/// Cached after the first lookup that finds a component.
	/// </summary>
	public IGameUIComponent? SelectableUI => selectableUI ?? (selectableUI = GetComponent<IGameUIComponent>());

	public EndlessMutatorPairRewardData.EndlessMutatorPair MutatorPair => mutatorPair;

	public EndlessMutatorUI GetEndlessMutatorUIPositive()
	{
		return endlessMutatorUIPositive;
	}

	public EndlessMutatorUI GetEndlessMutatorUINegative()
	{
		return endlessMutatorUINegative;
	}

	public void Initialize(EndlessMutatorDraftScreen? screen, SaveManager saveManager,
		StatusEffectManager statusEffectManager, RelicManager relicManager)
	{
		choiceTransform = GetComponent<RectTransform>();
		parentScreen = screen;
		endlessMutatorUIPositive.Initialize(saveManager);
		endlessMutatorUINegative.Initialize(saveManager);

		// Reads the rewardData the two halves hold at this moment, so the preview matches whatever
		// they were set to before Initialize.
		CreateRewardInfosForPreview(saveManager);
	}

	public void Clear()
	{
		mutatorPair = null!;
		gameObject.SetActive(false);
	}

	/// <summary>
	/// A null pair clears and hides this view instead of showing it; index is not used.
	/// </summary>
	public void Set(EndlessMutatorPairRewardData.EndlessMutatorPair data, int index = 0)
	{
		if (data != null)
		{
			mutatorPair = data;
			gameObject.SetActive(true);

			endlessMutatorUIPositive.Set(mutatorPair.positive);
			endlessMutatorUINegative.Set(mutatorPair.negative);

			// For example, halves titled A and B give the title "A & B".
			var pairTitle = mutatorPair.positive.RewardTitle + " & " + mutatorPair.negative.RewardTitle;
			titleText.SetTextSafe(pairTitle);
			positiveIcon.sprite = mutatorPair.positive.RewardSprite;
			negativeIcon.sprite = mutatorPair.negative.RewardSprite;
		}
		else
		{
			Clear();
		}
	}

	private void CreateRewardInfosForPreview(SaveManager saveManager)
	{
		rewardInfosForPreview.Clear();
		// Only card, relic and card-removal rewards get a preview entry; other reward types add
		// nothing, so the list holds zero to two entries.
		foreach (RewardData rewardData in new[] {endlessMutatorUIPositive.rewardData, endlessMutatorUINegative.rewardData})
		{
			var rewardInfo = new StoryChoiceData.RewardInfo();
			if (rewardData is CardRewardData cardReward)
			{
				rewardInfo.previewType = StoryChoiceData.PreviewType.Card;
				rewardInfo.dataKey = cardReward.GetCardData().GetAssetKey();
				rewardInfo.sourceString = "???";
				rewardInfosForPreview.Add(rewardInfo);
			}
			else if (rewardData is RelicRewardData relicReward)
			{
				rewardInfo.previewType = StoryChoiceData.PreviewType.Relic;
				rewardInfo.dataKey = relicReward.GetRelicData().GetAssetKey();
				rewardInfo.sourceString = "???";
				rewardInfosForPreview.Add(rewardInfo);
			}
			else if (rewardData is RemoveQualityCardRewardData removeQualityCardRewardData)
			{
				// A removal reward is previewed by the card it would remove, and is skipped when
				// no such card is found.
				CardData cardToRemove = removeQualityCardRewardData.FindCardDataToRemove(saveManager);
				if (cardToRemove != null)
				{
					rewardInfo.previewType = StoryChoiceData.PreviewType.Card;
					rewardInfo.dataKey = cardToRemove.GetAssetKey();
					rewardInfo.sourceString = "???";
					rewardInfosForPreview.Add(rewardInfo);
				}
			}
		}
	}

	public void SetRevealed(bool revealed)
	{
		endlessMutatorUIPositive.SetRevealed(revealed);
		endlessMutatorUINegative.SetRevealed(revealed);
		modifierOverlay.gameObject.SetActive(!revealed);
	}

	public Tween AnimateReveal()
	{
		// Falls back to 0.2 seconds per half when no AllGameManagers instance exists.
		float tweenDuration = AllGameManagers.Instance == null
			? 0.2f
			: AllGameManagers.Instance.GetAllGameData().GetBalanceData().GetAnimationTimingData()
			                 .draftNonCardTimeToFlip;
		// Squashes the view to a tenth of its height, switches to the revealed state at the
		// thinnest point, then scales back. The whole flip takes twice tweenDuration, for example
		// 0.4 seconds with the fallback.
		return DOTween.Sequence()
			.Append(tweenTransform.DOScale(new Vector3(1f, 0.1f, 1f), tweenDuration).SetEase(Ease.InQuad))
			.AppendCallback(() => SetRevealed(true))
			.Append(tweenTransform.DOScale(1f, tweenDuration).SetEase(Ease.OutQuad));
	}

	public void EnableInteractivity(bool interactive)
	{
		// Only a Selectable on this object has its interactable flag set, while both halves are
		// updated either way.
		if (SelectableUI is Selectable selectable)
			selectable.interactable = interactive;

		endlessMutatorUIPositive.EnableInteractivity(interactive);
		endlessMutatorUINegative.EnableInteractivity(interactive);
	}

	public void SetTooltipSide(TooltipSide tooltipSide)
	{
		endlessMutatorUIPositive.SetTooltipSide(tooltipSide);
		endlessMutatorUINegative.SetTooltipSide(tooltipSide);
	}

	public void SetTooltipsEnabled(bool enabled)
	{
		endlessMutatorUIPositive.TooltipsEnabled = enabled;
		endlessMutatorUINegative.TooltipsEnabled = enabled;
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent? triggeredUI, InputManager.Controls triggeredMappingID)
	{
		switch (triggeredMappingID)
		{
			case InputManager.Controls.PointerEnter:
				if (triggeredUI?.component?.transform == transform)
				{
					// Fires only when the triggering component's transform is this object's own
					// transform.
					parentScreen.ShowPreview(this, rewardInfosForPreview, choiceTransform);
					SoundManager.PlaySfxSignal.Dispatch("UI_HighlightLight");
				}
				break;

			case InputManager.Controls.PointerExit:
				if (triggeredUI?.component?.transform == transform)
				{
					// If the pointer moves from view A to view B and B's enter arrives first, A's
					// exit leaves B's preview showing, because HidePreview checks which view is
					// current.
					parentScreen.HidePreview(this);
				}
				break;
		}

		// Never consumes the input, so the screen's own handling still runs.
		return false;
	}
}
