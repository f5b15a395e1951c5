/*
 * Run-opening screen that lists the run's boss scenarios, a showcase of starting cards and the
 * active pyre heart, then animates the cards out as floating rewards when closed. The save, relic
 * and floating-reward managers arrive through NewProviderAvailable, and CanInitialize holds
 * Initialize back until the save and relic managers are mapped. Initialize builds every section
 * and sets the open flag. Close clears that flag, so the close sequence is built once per opening.
 * ApplyScreenInput consumes input and tracks the hovered card, which drives the zoom button and
 * the card-details preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using UnityEngine;

public class RunOpeningScreen : UIScreen
{
	[SerializeField]
	private FaderUI overlay;

	[SerializeField]
	private CanvasGroup contentCanvasGroup;

	[Space]
	[SerializeField]
	protected List<BossDetailsUI> bossDetailsUIs;

	[SerializeField]
	private GameObject cardSectionRoot;

	[SerializeField]
	private LayoutGroupReplacementElement cardLayout;

	[SerializeField]
	private LayoutGroupReplacementElement cardBgLayout;

	[SerializeField]
	private TooltipHoverComponent cardTooltipHelper;

	[SerializeField]
	private GameUISelectableButton confirmButton;

	[SerializeField]
	private GameObject zoomButton;

	[Space]
	[SerializeField]
	private List<CardDraftBgItem> cardDraftBgItems = new List<CardDraftBgItem>();

	[Space]
	[SerializeField]
	private PyreHeartInfoUI pyreHeartInfoUI;

	protected new SaveManager saveManager;

	private RelicManager relicManager;

	protected FloatingRewardManager floatingRewardManager;

	private List<CardUI> cardUIs;

	/// <summary>
	/// Card under the pointer or focus. It is null when there is none, which hides the zoom button
	/// and disables the preview input.
	/// </summary>
	private CardUI currentFocusedCardUI;

	protected Sequence closeSequence;

	/// <summary>
	/// Guards Close so only the first call after Initialize builds a close sequence.
	/// </summary>
	private bool open;

	protected override void Start()
	{
		base.Start();
		CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		closeSequence?.Kill();
		CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
	}

	protected override bool CanInitialize()
	{
		if (base.CanInitialize() && saveManager != null)
		{
			return relicManager != null;
		}
		return false;
	}

	protected override void Initialize()
	{
		base.Initialize();
		open = true;
		overlay.Set(on: true);
		contentCanvasGroup.alpha = 1f;
		contentCanvasGroup.interactable = true;
		confirmButton.interactable = true;
		int runLength = saveManager.GetRunLength();
		int num = 0;
		// Fills boss slots in run order, stopping at whichever runs out first. With a run length
		// of 8, bosses at scenarios 2, 5 and 7, and only two slots, scenarios 2 and 5 are shown
		// and 7 is skipped.
		for (int i = 0; i < runLength && num < bossDetailsUIs.Count; i++)
		{
			ScenarioData scenarioData = saveManager.GetScenarioData(i);
			if (scenarioData.GetDifficulty() == ScenarioDifficulty.Boss)
			{
				bossDetailsUIs[num].Set(scenarioData, null);
				num++;
			}
		}
		List<CardData> startOfRunShowcaseCards = saveManager.StartOfRunShowcaseCards;
		cardSectionRoot.SetActive(!startOfRunShowcaseCards.IsNullOrEmpty());
		if (!startOfRunShowcaseCards.IsNullOrEmpty())
		{
			// Duplicate showcase cards collapse into one entry with a count. The list A, A, B
			// yields A with displayCount 2 and B with 1, so two card views are built.
			Dictionary<CardData, int> dictionary = new Dictionary<CardData, int>();
			foreach (CardData item in startOfRunShowcaseCards)
			{
				dictionary[item] = dictionary.GetValueOrDefault(item) + 1;
			}
			List<CardUI.StateParams> list = new List<CardUI.StateParams>();
			foreach (KeyValuePair<CardData, int> entry in dictionary)
			{
				CardState cardState = new CardState(entry.Key, saveManager);
				list.Add(new CardUI.StateParams
				{
					uiState = CardUI.CardUIState.Screen,
					cardState = cardState,
					masteryType = saveManager.GetMastery(cardState),
					displayCount = entry.Value,
					saveManager = saveManager
				});
			}
			cardLayout.EnableLayoutGroup();
			cardBgLayout.EnableLayoutGroup();
			cardUIs = cardLayout.PopulateViewList<CardUI.StateParams, CardUI>(list);
			SetCardDraftBgItems(cardUIs.Where((CardUI ui) => ui.gameObject.activeSelf).ToList<IDraftableUI>());
			UpdateCardTooltipSides();
		}
		CharacterData activePyreHeart = saveManager.GetActiveSavePyreCharacterData();
		pyreHeartInfoUI.Initialize(activePyreHeart);
	}

	public override void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
	{
		zoomButton.SetActive(currentFocusedCardUI != null && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
	}

	public override void Close()
	{
		if (open)
		{
			open = false;
			confirmButton.interactable = false;
			// Any earlier sequence is killed before a new one is built, so two never run together.
			closeSequence?.Kill();
			closeSequence = null;
			closeSequence = DOTween.Sequence();
			// Cards only fly out when the card section is visible, views exist and a floating
			// reward manager is mapped. Otherwise the screen just fades.
			if (cardSectionRoot.activeSelf && cardUIs != null && floatingRewardManager != null)
			{
				cardLayout.DisableLayoutGroup();
				cardBgLayout.DisableLayoutGroup();
				foreach (CardUI cardUI in cardUIs)
				{
					if (cardUI.gameObject.activeSelf)
					{
						closeSequence.AppendCallback(delegate
						{
							CreateFloatingReward(cardUI);
						});
						// Each active card adds a 0.15 second gap, so three cards delay the fade
						// by about 0.45 seconds.
						closeSequence.AppendInterval(0.15f);
					}
				}
			}
			closeSequence.AppendCallback(delegate
			{
				overlay.FadeOff();
			});
			// The content fade is timed to the overlay's fade duration. base.Close is appended
			// after it, so the screen closes once the fade is done.
			closeSequence.Append(contentCanvasGroup.DOFade(0f, overlay.FadeDuration));
			closeSequence.AppendCallback(delegate
			{
				base.Close();
			});
			SoundManager.PlayButtonActivatedSfxSignal.Dispatch(confirmButton);
		}
	}

	public override void SetScreenActive(bool active)
	{
		if (active)
		{
			// Reactivation restores full opacity because Close leaves the content faded to zero.
			contentCanvasGroup.alpha = 1f;
		}
		base.SetScreenActive(active);
	}

	private void CreateFloatingReward(CardUI cardUI)
	{
		floatingRewardManager.CreateFloatingRewardFromObject(new FloatingRewardUI.Data
		{
			type = RewardType.Card,
			showCount = false
		}, cardUI.gameObject, delegate
		{
			// When the card lands, its data is looked up again by ID and removed from the save's
			// pending starting cards.
			CardData cardData = saveManager.GetAllGameData().FindCardData(cardUI.GetCardState().GetCardDataID());
			saveManager.RemoveStartingCardFromPending(cardData);
		});
	}

	private void SetCardDraftBgItems(List<IDraftableUI> cardDraftItems)
	{
		for (int i = 0; i < cardDraftBgItems.Count; i++)
		{
			CardDraftBgItem cardDraftBgItem = cardDraftBgItems[i];
			// Background tile i follows card view i, and tiles without a matching active card are
			// hidden. Five tiles and three cards leave the last two off.
			CardUI cardUI = (i < cardDraftItems.Count) ? (cardDraftItems[i] as CardUI) : null;
			if (cardUI != null && cardUI.gameObject.activeSelf)
			{
				cardDraftBgItem.gameObject.SetActive(value: true);
				cardDraftBgItem.SetRarity(cardUI.GetCardState().GetRarity());
			}
			else
			{
				cardDraftBgItem.gameObject.SetActive(value: false);
			}
		}
	}

	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (InputHelper.IsCloseInput(triggeredMappingID))
		{
			Close();
			return true;
		}
		if (confirmButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
		{
			Close();
			return true;
		}
		if (triggeredMappingID == InputManager.Controls.ShowCardPreview && currentFocusedCardUI != null)
		{
			screenManager.ShowScreen(ScreenName.CardDetails, delegate(IScreen screen)
			{
				(screen as CardDetailsScreen)?.ShowCard(currentFocusedCardUI.GetCardState(), null, null, null, null, null);
				// The focus is dropped once the details screen is shown, and the tooltip helper's
				// focused view is reset with it.
				currentFocusedCardUI = null;
				cardTooltipHelper.ResetFocusedUI();
			});
			return true;
		}
		switch (triggeredMappingID)
		{
		case InputManager.Controls.PointerEnter:
		{
			if ((triggeredUI != null ? triggeredUI.GetUISubComponent<IDraftableUI>() : null) is CardUI cardUI)
			{
				zoomButton.SetActive(InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
				currentFocusedCardUI = cardUI;
			}
			break;
		}
		case InputManager.Controls.PointerExit:
		{
			if ((triggeredUI != null ? triggeredUI.GetUISubComponent<IDraftableUI>() : null) is CardUI)
			{
				zoomButton.SetActive(value: false);
				currentFocusedCardUI = null;
			}
			break;
		}
		}
		// Card tooltips only get input while the card section is visible in the hierarchy.
		if (cardSectionRoot.activeInHierarchy)
		{
			cardTooltipHelper.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
		}
		// Every input is reported as handled, whether or not anything used it.
		return true;
	}

	public override ScreenName GetScreenName()
	{
		return ScreenName.RunOpening;
	}

	public override IGameUIComponent GetDefaultGameUISelectable()
	{
		return confirmButton;
	}

	public GameUISelectableButton GetConfirmButton()
	{
		return confirmButton;
	}

	public override void NewProviderAvailable(IProvider newProvider)
	{
		base.NewProviderAvailable(newProvider);
		DepInjector.MapProvider(newProvider, ref saveManager);
		DepInjector.MapProvider(newProvider, ref relicManager);
		DepInjector.MapProvider(newProvider, ref floatingRewardManager);
	}

	private void UpdateCardTooltipSides()
	{
		if (cardUIs == null)
		{
			return;
		}
		for (int i = 0; i < cardUIs.Count; i++)
		{
			// Every card but the last shows its tooltip on top, and the last shows it on the left.
			// Three cards get Top, Top, Left.
			cardUIs[i].SetTooltipSide((i < cardUIs.Count - 1) ? TooltipSide.Top : TooltipSide.Left);
		}
	}

	public override void ProviderRemoved(IProvider provider)
	{
		base.ProviderRemoved(provider);
		DepInjector.UnmapProvider(provider, ref saveManager);
		DepInjector.UnmapProvider(provider, ref relicManager);
		DepInjector.UnmapProvider(provider, ref floatingRewardManager);
	}
}
