/*
 * Shows a card draft: Setup turns each offered CardData into a face-down CardUI with its own
 * CardState. Each card is marked discovered and given relic modifiers, one random card gets the
 * starting relic upgrade and a possible relic bonus card summary, and a random subset gets a draft
 * enhancer upgrade. Picking a card adds it to the deck with its modifiers and extra copies,
 * updates run flags and unlock tracking, logs analytics and a replay entry, notifies relics, and
 * calls the chosen-callback once. Skipping reports an empty result through the same callback,
 * analytics and replay paths. Monster, hero and card statistics managers come from provider
 * mapping and are copied into each card's state parameters during Setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DG.Tweening;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Audio;
using LansaLix.Logging;
using TMPro;
using UnityEngine;

public sealed class CardDraftScreen : DraftScreenBase
{
  [SerializeField]
  private List<CardDraftBgItem> cardDraftBgItems = new List<CardDraftBgItem>();
  [SerializeField]
  private List<BonusCardSummaryItem> _bonusCardSummaryItems = new List<BonusCardSummaryItem>();
  [SerializeField]
  private TransformResizer resizer;
  /// <summary>
  /// Stays -1 until Setup stores the extra copies; both AddCardToDeck and the displayed copy count
  /// use it.
  /// </summary>
  private int currentExtraCopies = -1;
  private List<CardUI> cardUIs = new List<CardUI>();
  private CardStatistics cardStatistics;
  /// <summary>
  /// Invoked at most once per draft, because ApplyDraft and SkipDraft both clear it after calling.
  /// </summary>
  private Action<GrantResult> cardChosenCallback;
  private MonsterManager monsterManager;
  private HeroManager heroManager;
  /// <summary>
  /// When true, relic bonus card summaries and the relic draft-chosen hook are skipped, and
  /// enhancers are not applied to cards with the level-monster trait.
  /// </summary>
  private bool fromRewardNode;

  protected override float animateInDurationMultiplier => this.timing.draftAnimateInDurationMultiplier;

  /// <summary>
  /// Provider mapping fills these managers when they become available; ProviderRemoved clears them
  /// again for the same provider.
  /// </summary>
  public override void NewProviderAvailable(IProvider provider)
  {
    base.NewProviderAvailable(provider);
    DepInjector.MapProvider<MonsterManager>(provider, ref this.monsterManager);
    DepInjector.MapProvider<HeroManager>(provider, ref this.heroManager);
    DepInjector.MapProvider<CardStatistics>(provider, ref this.cardStatistics);
  }

  public override void ProviderRemoved(IProvider removeProvider)
  {
    base.ProviderRemoved(removeProvider);
    DepInjector.UnmapProvider<MonsterManager>(removeProvider, ref this.monsterManager);
    DepInjector.UnmapProvider<HeroManager>(removeProvider, ref this.heroManager);
    DepInjector.UnmapProvider<CardStatistics>(removeProvider, ref this.cardStatistics);
  }

  public void Setup(
    List<CardData> cards,
    string title,
    int setExtraCopies,
    bool setCanSkip,
    bool setFromRewardNode,
    CardManager cardManager,
    Action<GrantResult> setCardChosenCallback = null)
  {
    Log.Info(LogGroups.Gameplay, "Running DraftScreenUI.Setup");
    this.fromRewardNode = setFromRewardNode;
    this.currentExtraCopies = setExtraCopies;
    this.cardChosenCallback = setCardChosenCallback;
    this.canSkip = setCanSkip;
    this.SetUpSkipButton();
    this.headerLabel.OrNull<TMP_Text>()?.SetTextSafe(title);
    this.itemLayout.EnableLayoutGroup();
    bool hasMonsterUnits = false;
    cards.ForEach(card => hasMonsterUnits |= card.IsSpawnerCard());
    ClassData mainClass = this.saveManager.GetMainClass();
    ClassData subClass = this.saveManager.GetSubClass();
    // The main class's enhancer pool wins; the subclass's pool is used only when the main one is
    // null. If both are null, no card is enhanced.
    EnhancerPool enhancerPool = mainClass.GetRandomDraftEnhancerPool() != null ? mainClass.GetRandomDraftEnhancerPool() : subClass.GetRandomDraftEnhancerPool();
    using (GenericPools.GetList<int>(out List<int> enhancedCardIndices))
    {
      if (enhancerPool != null && cards.Count > 0)
      {
        // Min keeps the RemoveRange count below non-negative; for example, 3 cards with 1 to
        // enhance gives indices [0,1,2], shuffled to [2,0,1], then RemoveRange(1,2) leaves [2].
        int numEnhancedCards = Mathf.Min(this.saveManager.GetNumCardsToApplyRandomDraftEnhancerTo(), cards.Count);
        enhancedCardIndices.EnsureCapacity<int>(numEnhancedCards);
        for (int index = 0; index < cards.Count; ++index)
          enhancedCardIndices.Add(index);
        enhancedCardIndices.Shuffle<int>(RngId.Rewards);
        enhancedCardIndices.RemoveRange(numEnhancedCards, cards.Count - numEnhancedCards);
      }
      // One random card index gets the starting upgrade and is the one flagged for the relic bonus
      // check below.
      int upgradedCardIndex = RandomManager.Range(0, cards.Count, RngId.Rewards);
      // Hides every summary item first, so that only the items set during this Setup are visible.
      foreach (Component bonusCardSummaryItem in this._bonusCardSummaryItems)
        bonusCardSummaryItem.gameObject.SetActive(false);
      using (GenericPools.GetList<CardUI.StateParams>(out List<CardUI.StateParams> stateParams))
      {
        for (int index = 0; index < cards.Count; ++index)
        {
          CardData card = cards[index];
          this.saveManager.GetMetagameSave().MarkCardDiscovered(card);
          CardState cardState = new CardState(card, this.saveManager, true);
          this.relicManager.ApplyStartingUpgradeToDraftCard(cardState, index == upgradedCardIndex);
          CardState relicBonusCardState;
          // The bonus summary item is looked up by the card's index, so there must be at least as
          // many summary items as cards when this branch runs.
          if (!this.fromRewardNode && cardManager != null && this._bonusCardSummaryItems != null && this.relicManager.TryApplyRelicBonusCardState(cardState, index == upgradedCardIndex, out relicBonusCardState) && relicBonusCardState != null)
          {
            this._bonusCardSummaryItems[index].Set(relicBonusCardState, cardState);
            this._bonusCardSummaryItems[index].gameObject.SetActive(true);
          }
          if (enhancerPool != null && enhancedCardIndices.Contains(index) && (!this.fromRewardNode || !cardState.HasTrait(typeof (CardTraitLevelMonsterState))))
          {
            using (GenericPools.GetList<EnhancerData>(out List<EnhancerData> enhancers))
            {
              // Picks one random enhancer from the pool's choices and uses the card upgrade from
              // its first effect as a permanent upgrade.
              CardUpgradeData paramCardUpgradeData = enhancerPool.GetAllChoices(enhancers).RandomElement<EnhancerData>(RngId.Rewards).GetEffects()[0].GetParamCardUpgradeData();
              CardUpgradeState cardUpgradeState = new CardUpgradeState();
              cardUpgradeState.Setup(paramCardUpgradeData, false, false);
              cardState.ApplyPermanentUpgrade(cardUpgradeState, this.saveManager, true);
            }
          }
          // Relic modifiers are applied after the starting upgrade and the enhancer, for every
          // card.
          this.relicManager.ApplyCardStateModifiers(cardState, true);
          // Cards start face down; the displayed count is the save's copies per added card plus
          // the extra copies, e.g. 1 + 1 shows 2.
          stateParams.Add(new CardUI.StateParams()
          {
            uiState = CardUI.CardUIState.FaceDown,
            cardState = cardState,
            cardStats = this.cardStatistics,
            monsterManager = this.monsterManager,
            heroManager = this.heroManager,
            relicManager = this.relicManager,
            saveManager = this.saveManager,
            masteryType = this.saveManager.GetMastery(card),
            displayCount = this.saveManager.GetNumCopiesOfAddedCards() + setExtraCopies
          });
        }
        this.cardUIs.Clear();
        this.cardUIs = this.itemLayout.PopulateViewList<CardUI.StateParams, CardUI>(stateParams, true, this.selectablesCollection);
        // Both calls get only the active views, so background items and draft items line up by
        // index.
        this.SetCardDraftBgItems(Enumerable.ToList<IDraftableUI>(Enumerable.Where<CardUI>(
        this.cardUIs, ui => ui.gameObject.activeSelf)));
        this.FinishSetup(Enumerable.ToList<IDraftableUI>(Enumerable.Where<CardUI>(
        this.cardUIs, ui => ui.gameObject.activeSelf)));
      }
    }
  }

  public override ScreenName GetScreenName() => ScreenName.Draft;

  protected override bool CanRegister() => base.CanRegister() && this.assetLoadingManager != null;

  protected override bool ShouldCloseScreenAfterFloatingRewardDone() => false;

  /// <summary>
  /// The highlight is turned off before the base class runs its own drafting logic.
  /// </summary>
  protected override void ApplyDraft(IDraftableUI draftedItem)
  {
    (draftedItem as CardUI).SetEdgeFxActive(CardUI.EdgeHighlight.Off);
    base.ApplyDraft(draftedItem);
    CardState cardState = (draftedItem as CardUI).GetCardState();
    if (this.saveManager != null)
    {
      CardData cardData = this.saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
      // The card is added with the CardState's modifiers, so upgrades and enhancements made in
      // Setup carry into the deck.
      this.saveManager.AddCardToDeck(cardData, cardState.GetCardStateModifiers(), true, this.currentExtraCopies);
      // Both flags are overwritten on every draft, so they reflect the card type of the most
      // recent pick rather than building up over the run.
      this.saveManager.SpellDraftedThisRun = cardData.GetCardType() == CardType.Spell;
      this.saveManager.UnitDraftedThisRun = cardData.GetCardType() == CardType.Monster;
      this.soundManager.PlaySfx(cardData.GetRarity() == CollectableRarity.Rare ? "Collect_CardRare" : "Collect_Card");
      Log.Info(LogGroups.Gameplay, "Drafted card " + cardState.GetAssetName(), LogOptions.None);
      this.AnalyticsTrackCardPick(cardData);
      this.ReplayRecordDraftChoice(draftedItem, cardData);
      // A rare pick adds 2 to the tracked value and any other rarity adds 1.
      this.saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulCardsDrafted, cardData.GetRarity() == CollectableRarity.Rare ? 2 : 1);
    }
    // Relics are told about the pick only outside reward nodes, and never for cards with the
    // level-monster trait.
    if (!this.fromRewardNode && !cardState.HasTrait(typeof (CardTraitLevelMonsterState)))
      this.relicManager.OnDraftCardChosen(cardState);
    if (this.cardChosenCallback == null)
      return;
    this.cardChosenCallback(new GrantResult(cardState.GetCardDataID(), cardState.GetAssetName(), "CardDraft"));
    // Cleared so that a later ApplyDraft or SkipDraft cannot fire the callback a second time.
    this.cardChosenCallback = null;
  }

  protected override int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data) => this.GetGoldForSkippingOverride(data.cardDraft);

  protected override void SkipDraft()
  {
    base.SkipDraft();
    // A skip reports null id and name with the same source tag; analytics logs "None" and the
    // replay records index -1.
    this.cardChosenCallback?.Invoke(new GrantResult(null, null, "CardDraft"));
    this.cardChosenCallback = null;
    this.AnalyticsTrackCardPick(null);
    this.ReplayRecordDraftChoice(null, null);
  }

  protected override void CreateFloatingReward(IDraftableUI draftedItem, Action callback)
  {
    this.floatingRewardManager.CreateFloatingRewardFromObject(new FloatingRewardUI.Data()
    {
      type = RewardType.Card
    }, draftedItem.rootTransform.gameObject, callback);
    this.SpawnSelectVFX(draftedItem.rootTransform, this.floatingRewardManager.transform);
  }

  protected override void UpdateFocusedItem(IDraftableUI item)
  {
    base.UpdateFocusedItem(item);
    if (!(item is CardUI cardUI))
      return;
    // The last argument passes whether the current input mode does not use navigation.
    UIScreen.FocusCardInLayoutGroup(cardUI, this.itemLayout, CardTooltipContainer.LoreTooltipSetting.Preferences, false, !InputManager.Inst.currentInputModeUsesNavigation);
    // The selected edge highlight is shown only in navigation input modes.
    if (!InputManager.Inst.currentInputModeUsesNavigation)
      return;
    cardUI.SetEdgeFxActive(CardUI.EdgeHighlight.Selected);
  }

  protected override void ResetFocusedItem()
  {
    // The previous card's focus and highlight are cleared before the base reset replaces the
    // focused item.
    if (this.previouslyFocusedItem is CardUI previouslyFocusedItem)
    {
      previouslyFocusedItem.ResetFocus();
      previouslyFocusedItem.SetEdgeFxActive(CardUI.EdgeHighlight.Off);
    }
    base.ResetFocusedItem();
  }

  private void AnalyticsTrackCardPick(CardData cardChosen)
  {
    string cardChosenKey = cardChosen != null ? cardChosen.GetAssetKey() : "None";
    if (this.saveManager == null)
    {
      Log.Warning(LogGroups.Analytics, "AnalyticsTrackCardPick: cardChosen [" + cardChosenKey + "] not tracked because saveManager is null");
    }
    else
    {
      AnalyticsEvent.CardPickEvent cardPickEvent = new AnalyticsEvent.CardPickEvent(this.saveManager.GetCommonAnalyticsRunProperties());
      // Only the first three offered cards are logged; a slot with no card is null.
      cardPickEvent.string1 = this.draftItems.Count > 0 ? (this.draftItems[0] as CardUI).GetCardState().GetID() : null;
      cardPickEvent.string2 = this.draftItems.Count > 1 ? (this.draftItems[1] as CardUI).GetCardState().GetID() : null;
      cardPickEvent.string3 = this.draftItems.Count > 2 ? (this.draftItems[2] as CardUI).GetCardState().GetID() : null;
      cardPickEvent.stringSelected1 = cardChosen != null ? cardChosen.GetID() : "None";
      Analytics.Track(cardPickEvent);
    }
  }

  private void ReplayRecordDraftChoice(IDraftableUI draftedItem, CardData cardChosen)
  {
    // Index -1 marks a skip, which TryGetDraftChoiceUI maps back to the skip button during replay.
    int index = draftedItem != null ? this.draftItems.IndexOf(draftedItem) : -1;
    Log.Assert(draftedItem == null || index >= 0, LogGroups.Engine);
    string cardChosenId = cardChosen?.GetID() ?? string.Empty;
    this.allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryCardDraftChoice(index, cardChosenId));
  }

  /// <summary>
  /// Maps a recorded replay choice back to its UI. A negative index means the skip button; an
  /// out-of-range index or a card id whose ReplayManager hash differs from the recorded byte gives
  /// false. The result uses Unity's object-to-bool conversion, so it is true only for an existing
  /// GameUISelectableButton.
  /// </summary>
  public bool TryGetDraftChoiceUI(
    int choiceIndex,
    byte cardDataIdHash,
    out MonoBehaviour draftChoiceUI)
  {
    if (choiceIndex < 0)
    {
      draftChoiceUI = this.skipButton;
      return true;
    }
    if (!this.draftItems.HasIndex<IDraftableUI>(choiceIndex))
    {
      draftChoiceUI = null;
      return false;
    }
    CardUI draftItem = this.draftItems[choiceIndex] as CardUI;
    if (cardDataIdHash != ReplayManager.HashString(draftItem?.GetCardState()?.GetID() ?? ""))
    {
      draftChoiceUI = null;
      return false;
    }
    draftChoiceUI = (draftItem?.SelectableUI as GameUISelectableButton);
    return draftChoiceUI;
  }

  /// <summary>
  /// Background item i follows draft card i; for example, 4 background items and 3 cards show three
  /// rarity backgrounds, hide the fourth, and size the resizer for 3.
  /// </summary>
  private void SetCardDraftBgItems(List<IDraftableUI> cardDraftItems)
  {
    int activeDraftCards = 0;
    for (int index = 0; index < this.cardDraftBgItems.Count; ++index)
    {
      CardDraftBgItem cardDraftBgItem = this.cardDraftBgItems[index];
      CardUI draftCard = index >= cardDraftItems.Count ? null : cardDraftItems[index] as CardUI;
      if (draftCard != null && draftCard.gameObject.activeSelf)
      {
        cardDraftBgItem.gameObject.SetActive(true);
        cardDraftBgItem.SetRarity(draftCard.GetCardState().GetRarity());
        ++activeDraftCards;
      }
      else
        cardDraftBgItem.gameObject.SetActive(false);
    }
    this.resizer.ApplyDimensions(activeDraftCards, 0.0f, Ease.Unset, 0.0f);
  }

  public override bool ApplyScreenInput(
    CoreInputControlMapping mapping,
    IGameUIComponent triggeredUI,
    InputManager.Controls triggeredMappingID)
  {
    // Settings input is handled before any draft-specific input.
    if (this.screenManager.TryHandleSettingsInput(triggeredMappingID))
      return true;
    switch (triggeredMappingID)
    {
      case InputManager.Controls.PointerEnter:
        if (!this.animatingIn)
        {
          // Hovering a bonus summary item is ignored while the screen is still animating in.
          BonusCardSummaryItem hoveredSummaryItem = triggeredUI == null ? null : triggeredUI.component.GetComponent<BonusCardSummaryItem>();
          if (hoveredSummaryItem != null && hoveredSummaryItem.CardState != null && hoveredSummaryItem.ParentCardState != null)
          {
            foreach (CardUI draftCard in this.cardUIs)
            {
              // Compares CardState references; each summary item was set with the same CardState
              // object that went into that card's state parameters.
              if (draftCard.GetCardState() == hoveredSummaryItem.ParentCardState)
              {
                CardData cardData = this.saveManager.GetAllGameData().FindCardData(hoveredSummaryItem.CardState.GetCardDataID());
                if (cardData != null)
                {
                  UIScreen.BringCardToFrontOfLayoutGroup(draftCard, this.itemLayout);
                  draftCard.SetBonusCardTooltip(hoveredSummaryItem.CardState, cardData);
                }
                // The input counts as handled even when the bonus card's data is not found.
                return true;
              }
            }
            break;
          }
          break;
        }
        break;
      case InputManager.Controls.PointerExit:
        BonusCardSummaryItem exitedSummaryItem = triggeredUI == null ? null : triggeredUI.component.GetComponent<BonusCardSummaryItem>();
        if (exitedSummaryItem != null)
        {
          foreach (CardUI draftCard in this.cardUIs)
          {
            if (draftCard.GetCardState() == exitedSummaryItem.ParentCardState)
            {
              // Leaving a summary item resets its parent card's focus, which undoes the
              // bring-to-front and tooltip from hovering.
              draftCard.ResetFocus();
              return true;
            }
          }
          break;
        }
        break;
    }
    return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
  }
}
