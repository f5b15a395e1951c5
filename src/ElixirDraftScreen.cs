/*
 * Runs a draft where the player picks one of several generated elixir cards. The cards are either
 * new elixirs built from a list of card data, or upgraded variants of an elixir already in
 * progress. Each setup method builds one CardUI state per candidate, fills the layout, sizes the
 * background items and shows the content. ApplyDraft then moves any in-progress elixir to the
 * standby pile and adds the chosen card to the hand. It also records analytics and a replay entry
 * and fires the one-shot chosen callback. The hide and show buttons toggle the content, and focus,
 * input handling and interaction blocking all follow whether that content is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;
using static CardUI;

/// <summary>
/// Draft screen for elixir choices; skipping is turned off in Initialize, but SkipDraft still
/// reports an empty GrantResult through the callback if it runs.
/// </summary>
public sealed class ElixirDraftScreen : DraftScreenBase
{
    /// <summary>
    /// Only chooses which of the two backgrounds is shown; candidate generation does not depend on
    /// it.
    /// </summary>
    public enum DraftType { Infusion, CraftedSpike }

    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private TransformResizer resizer;
    [SerializeField] private Transform screenContentTransform;
    [SerializeField] private Transform backgroundTransform;
    [SerializeField] private GameUISelectableButton hideButton;
    [SerializeField] private GameUISelectableButton showButton;
    [SerializeField] private Transform hideInformation;
    [SerializeField] private TMP_Text hideInformationLabel;
    /// <summary>
    /// Matched by index to the active card UIs in SetCardDraftBgItems; items beyond the number of
    /// active cards are hidden.
    /// </summary>
    [SerializeField] private List<CardDraftBgItem> cardDraftBgItems = new List<CardDraftBgItem>();
    [SerializeField] private GameObject elixirBackground;
    [SerializeField] private GameObject spikeBackground;

    private CardStatistics cardStatistics;
    /// <summary>
    /// Set by either setup method and cleared right after its first call in ApplyDraft or
    /// SkipDraft, so one setup reports at most one result.
    /// </summary>
    private Action<GrantResult, CardState, CardData, CardUpgradeData> cardChosenCallback;
        
    private MonsterManager monsterManager;
    private HeroManager heroManager;

    /// <summary>
    /// The elixir being upgraded, or null when drafting new elixirs; ApplyDraft uses it to decide
    /// whether to move a card to standby and which animation timescale to use.
    /// </summary>
    private CardState elixirInProgress;

    protected override float animateInDurationMultiplier => timing.mixAnimateInDurationMultiplier;

    protected override void Initialize()
    {
        // Set before base.Initialize runs so the flag is already in place during base
        // initialization.
        canSkip = false;

        base.Initialize();
    }

    public override void NewProviderAvailable(IProvider provider)
    {
        base.NewProviderAvailable(provider);
        
        // relicManager is mapped here too; all four managers are copied into every StateParams
        // during setup, so they must be mapped before either setup method runs.
        DepInjector.MapProvider(provider, ref monsterManager);
        DepInjector.MapProvider(provider, ref heroManager);
        DepInjector.MapProvider(provider, ref relicManager);
        DepInjector.MapProvider(provider, ref cardStatistics);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);
        
        // Mirrors the mapping above so references from a removed provider are dropped.
        DepInjector.UnmapProvider(removeProvider, ref monsterManager);
        DepInjector.UnmapProvider(removeProvider, ref heroManager);
        DepInjector.UnmapProvider(removeProvider, ref relicManager);
        DepInjector.UnmapProvider(removeProvider, ref cardStatistics);
    }

    /// <summary>
    /// Builds one candidate per potential upgrade, each a copy of the given elixir with that
    /// upgrade added. Upgrades that TryGenerateUpgradedElixir rejects are dropped, so fewer cards
    /// than upgrades can appear.
    /// </summary>
    public void SetupForElixirUpgrade(DraftType draftType,
        CardState card,
        List<CardUpgradeData> potentialUpgrades,
        ElixirConfigurationData configurationData,
        string title,
        Action<GrantResult, CardState, CardData, CardUpgradeData> setCardChosenCallback = null)
    {
        cardChosenCallback = setCardChosenCallback;
        elixirInProgress = card;

        TMP_Text headerRef = headerLabel.OrNull();
        if (headerRef != null)
        {
            headerRef.SetTextSafe(title);
        }

        itemLayout.EnableLayoutGroup();

        var stateParamsList = new List<StateParams>();
        
        // Base card data of the in-progress elixir; every candidate shares this base card, so its
        // mastery is looked up for all of them.
        var data = allGameManagers.GetAllGameData().FindCardData(card.GetCardDataID());
        
        foreach (var upgrade in potentialUpgrades)
        {
            if (ElixirHelper.TryGenerateUpgradedElixir(card, upgrade, allGameManagers.GetAllGameData(),
                saveManager, relicManager, out CardState upgradedElixir))
            {
                stateParamsList.Add(new StateParams() {
                    uiState = CardUIState.FaceDown,
                    cardState = upgradedElixir,
                    cardStats = cardStatistics,
                    monsterManager = monsterManager,
                    heroManager = heroManager,
                    relicManager = relicManager,
                    saveManager = saveManager,
                    masteryType = saveManager.GetMastery(data),
                    displayCount = 1,
                    upgradeData = upgrade});
            }
        }
        
        // Only UIs whose GameObject is active are passed on, so inactive views are left out of
        // background sizing and the draftable list; the tooltip side is still set on all of them.
        var cardUIs = itemLayout.PopulateViewList<CardUI.StateParams, CardUI>(stateParamsList, canCreate: true, selectablesCollection);
        SetCardDraftBgItems(cardUIs.Where(ui => ui.gameObject.activeSelf).ToList<IDraftableUI>());
        FinishSetup(cardUIs.Where(ui => ui.gameObject.activeSelf).ToList<IDraftableUI>());
        foreach (CardUI cardUI in cardUIs)
        {
            cardUI.SetTooltipSide(TooltipSide.Right);
        }

        elixirBackground.SetActive(draftType == DraftType.Infusion);
        spikeBackground.SetActive(draftType == DraftType.CraftedSpike);
        // Forces the content visible even if the player had hidden it during an earlier draft.
        ShowContent(true);
    }

    /// <summary>
    /// Builds one fresh elixir per entry in cards; each gets a configured base upgrade or a random
    /// upgrade not yet used by an earlier candidate in this call.
    /// </summary>
    public void SetupForNewElixir(DraftType draftType,
        List<CardData> cards,
        ElixirConfigurationData configurationData,
        string title,
        Action<GrantResult, CardState, CardData, CardUpgradeData> setCardChosenCallback = null)
    {
        cardChosenCallback = setCardChosenCallback;
        // Null marks a fresh draft, so ApplyDraft moves nothing to standby and uses the
        // new-infusion timescale.
        elixirInProgress = null;

        TMP_Text headerRef = headerLabel.OrNull();
        if (headerRef != null)
        {
            headerRef.SetTextSafe(title);
        }

        itemLayout.EnableLayoutGroup();

        var stateParamsList = new List<StateParams>();

        // Pooled list shared by every GenerateNewElixir call in the loop so random upgrades don't
        // repeat among candidates; the using declaration returns it at method end.
        using var usingList = GenericPools.GetList<CardUpgradeData>(out var usedUpgrades);
        for (int i = 0; i < cards.Count; i++)
        {
            var newCard = cards[i];
            saveManager.GetMetagameSave().MarkCardDiscovered(newCard); // Put before generating block-text to update block text correctly (e.g. 1 block with 3 CgS instead of "3 blocks")
            // For example, with three cards that have no base upgrade and four unused possible
            // upgrades, each card gets a different one. Once the possibilities run out, a card
            // gets no upgrade and upgradeData is null.
            var generatedElixir = ElixirHelper.GenerateNewElixir(newCard, configurationData, saveManager, relicManager, usedUpgrades, out CardUpgradeData initialUpgrade);
            stateParamsList.Add(new StateParams() {
                uiState = CardUIState.FaceDown,
                cardState = generatedElixir,
                cardStats = cardStatistics,
                monsterManager = monsterManager,
                heroManager = heroManager,
                relicManager = relicManager,
                saveManager = saveManager,
                masteryType = saveManager.GetMastery(newCard),
                displayCount = 1,
                upgradeData = initialUpgrade });
        }
        var cardUIs = itemLayout.PopulateViewList<CardUI.StateParams, CardUI>(stateParamsList, canCreate: true, selectablesCollection);
        SetCardDraftBgItems(cardUIs.Where(ui => ui.gameObject.activeSelf).ToList<IDraftableUI>());
        FinishSetup(cardUIs.Where(ui => ui.gameObject.activeSelf).ToList<IDraftableUI>());
        foreach (CardUI cardUI in cardUIs)
        {
            cardUI.SetTooltipSide(TooltipSide.Right);
        }
        elixirBackground.SetActive(draftType == DraftType.Infusion);
        spikeBackground.SetActive(draftType == DraftType.CraftedSpike);
        ShowContent(true);
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.Elixir;
    }

    /// <summary>
    /// Registration also waits for the asset loading manager to be available.
    /// </summary>
    protected override bool CanRegister()
    {
        return base.CanRegister() && assetLoadingManager != null;
    }

    /// <summary>
    /// Turns off the edge highlight before the base draft handling. The pick is only applied when
    /// saveManager is present; without it no card is added and the callback is not fired.
    /// </summary>
    protected override void ApplyDraft(IDraftableUI draftedItem)
    {
        (draftedItem as CardUI).SetEdgeFxActive(EdgeHighlight.Off);
        base.ApplyDraft(draftedItem);

        CardState cardState = (draftedItem as CardUI).GetCardState();
        CardUpgradeData cardUpgrade = (draftedItem as CardUI).GetCardUpgrade();

        CardData card = null;
        if (saveManager != null)
        {
            // The hand card is created from base card data; the drafted candidate's modifiers are
            // carried over through copyModifiersFromCard.
            card = saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
            cardState.GetCardStateModifiers();

            CardManager.AddCardUpgradingInfo addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo();
            addCardUpgradingInfo.copyModifiersFromCard = cardState;

            if (elixirInProgress != null)
            {
                // The old elixir leaves the hand for the standby pile before its upgraded
                // replacement is added.
                cardManager.MoveToStandByPile(elixirInProgress, false, false);
            }

            float animationTimescale = elixirInProgress == null
                ? timing.mixNewInfusionGenerationTimeScale
                : timing.mixInfusionUpgradeTimeScale;
            // The callback below receives this new hand card, not the candidate shown in the
            // draft.
            var resultCardState = cardManager.AddNewCardWithSpecialTimescale(card, CardPile.HandPile, 
                false, 
                permanent:false, 
                addCardUpgradingInfo,
                animationTimescale);

            // Rare cards get their own collect sound; every other rarity uses the default.
            soundManager.PlaySfx(card.GetRarity() == CollectableRarity.Rare ? "Collect_CardRare" : "Collect_Card");

            Log.Info(LogGroups.Gameplay, "Drafted card " + cardState.GetAssetName());

            AnalyticsTrackCardPick(card);
            ReplayRecordDraftChoice(draftedItem, card);
            if (cardChosenCallback != null)
            {
                cardChosenCallback(new GrantResult(cardState.GetCardDataID(), cardState.GetAssetName(), "ElixirDraft"),
                    resultCardState, card, cardUpgrade);
                cardChosenCallback = null;
            }
        }
    }
        
    protected override int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data)
    {
        // Uses the card-draft skip gold value from balance data.
        return GetGoldForSkippingOverride(data.cardDraft);
    }
        
    protected override void SkipDraft()
    {
        base.SkipDraft();
        // All-null card arguments and a GrantResult with null IDs signal that nothing was chosen.
        cardChosenCallback?.Invoke(new GrantResult(null, null, "ElixirDraft"), null, null, null);
        cardChosenCallback = null;
            
        AnalyticsTrackCardPick(null);
        ReplayRecordDraftChoice(null, null);
    }

    protected override void CreateFloatingReward(IDraftableUI draftedItem, Action callback)
    {
        // No floating reward is shown; the callback runs at once so the draft flow continues.
        callback?.Invoke();
    }

    protected override void UpdateFocusedItem(IDraftableUI item)
    {
        base.UpdateFocusedItem(item);

        CardUI cardUI = item as CardUI;
        if (cardUI != null)
        {
            FocusCardInLayoutGroup(cardUI, itemLayout, CardTooltipContainer.LoreTooltipSetting.Preferences, skipTooltipDelay: false);
            // The Selected edge highlight is only applied when the input mode uses navigation.
            if (InputManager.Inst.currentInputModeUsesNavigation)
            {
                cardUI.SetEdgeFxActive(EdgeHighlight.Selected);
            }
        }
    }
    /// <summary>
    /// Clears the focus and highlight of the previously focused card before the base resets its own
    /// focus state.
    /// </summary>
    protected override void ResetFocusedItem()
    {
        CardUI cardUI = previouslyFocusedItem as CardUI;
        if (cardUI != null)
        {
            cardUI.ResetFocus();
            cardUI.SetEdgeFxActive(EdgeHighlight.Off);
        }

        base.ResetFocusedItem();
    }

    /// <summary>
    /// Sends the IDs of the first three candidates, with null for any missing slot, and the chosen
    /// card ID, or "None" for a skip. Without a saveManager it only logs a warning.
    /// </summary>
    private void AnalyticsTrackCardPick(CardData cardChosen)
    {
        var cardChosenStr = cardChosen != null ? cardChosen.GetAssetKey() : "None";
        if (saveManager == null)
        {
            Log.Warning(LogGroups.Analytics, $"AnalyticsTrackCardPick: cardChosen [{cardChosenStr}] not tracked because saveManager is null");
            return;
        }
        
        var cardPickEvent = new AnalyticsEvent.CardPickEvent(saveManager.GetCommonAnalyticsRunProperties())
        {
            string1 = draftItems.Count > 0 ? ((draftItems[0] as CardUI).GetCardState().GetID()) : null,
            string2 = draftItems.Count > 1 ? ((draftItems[1] as CardUI).GetCardState().GetID()) : null,
            string3 = draftItems.Count > 2 ? ((draftItems[2] as CardUI).GetCardState().GetID()) : null,
            stringSelected1 = cardChosen != null ? cardChosen.GetID() : "None",
        };
        Analytics.Track(cardPickEvent);
    }

    private void ReplayRecordDraftChoice(IDraftableUI draftedItem, CardData cardChosen)
    {
        // -1 records a skip; TryGetDraftChoiceUI maps any negative index back to the skip button.
        int choiceIndex = draftedItem != null ? draftItems.IndexOf(draftedItem) : -1;
        Log.Assert(draftedItem == null || choiceIndex >= 0, LogGroups.Engine);
        // A skip records an empty key.
        string cardAssetKey = cardChosen?.GetID() ?? String.Empty;
        allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryElixirDraftChoice(choiceIndex, cardAssetKey));
    }
    
    /// <summary>
    /// Resolves a recorded replay choice to the UI to trigger. It fails when the index is out of
    /// range, when the candidate's hashed ID differs from the recorded hash, or when the card has
    /// no GameUISelectableButton.
    /// </summary>
    public bool TryGetDraftChoiceUI(int choiceIndex, byte cardDataIdHash, out MonoBehaviour draftChoiceUI)
    {
        // -1 means chose reward, anything besides is card index
        if (choiceIndex < 0)
        {
            draftChoiceUI = skipButton;
            return true;
        }
        
        if (!draftItems.HasIndex(choiceIndex))
        {
            draftChoiceUI = null;
            return false;
        }

        CardUI card = draftItems[choiceIndex] as CardUI;
        // The candidate's card-state ID is hashed to a byte; an empty string is used when the card
        // or its state is missing.
        var cardAssetKeyHash = ReplayManager.HashString(card?.GetCardState()?.GetID() ?? "");
        if (cardDataIdHash != cardAssetKeyHash)
        {
            draftChoiceUI = null;
            return false;
        }
        
        draftChoiceUI = card?.SelectableUI as GameUISelectableButton;
        return draftChoiceUI != null;
    }

    /// <summary>
    /// For example, with four background items and three active cards, the first three are shown
    /// with their card's rarity, the fourth is hidden, and the resizer receives 3.
    /// </summary>
    private void SetCardDraftBgItems(List<IDraftableUI> cardDraftItems)
    {
        var uiItemCount = 0;
        for (int i = 0; i < cardDraftBgItems.Count; i++)
        {
            CardDraftBgItem bgItem = cardDraftBgItems[i];
            CardUI cardUI = i < cardDraftItems.Count ? cardDraftItems[i] as CardUI : null;
            if (cardUI != null && cardUI.gameObject.activeSelf)
            {
                bgItem.gameObject.SetActive(true);
                bgItem.SetRarity(cardUI.GetCardState().GetRarity());
                ++uiItemCount;
            }
            else
            {
                bgItem.gameObject.SetActive(false);
            }
        }
        resizer.ApplyDimensions(uiItemCount, 0);
    }

    /// <summary>
    /// Hide and show both toggle visibility. While content is hidden, any other input returns false
    /// without being handled here.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        if (hideButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false)
            || showButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
        {
            // Toggles from the current visibility rather than from which button was triggered.
            var show = !screenContentTransform.gameObject.activeSelf;
            ShowContent(show);
            return true;
        }

        if (screenContentTransform.gameObject.activeSelf)
        {
            return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
        }

        return false;
    }

    /// <summary>
    /// Returns without changing anything if the game managers, hand UI, screen manager or tooltip
    /// manager is missing.
    /// </summary>
    public void ShowContent(bool show)
    {
        if (allGameManagers == null)
        {
            return;
        }
        HandUI handUI = allGameManagers.GetHandUI();
        if (handUI == null || screenManager == null || screenManager.TooltipManager == null)
        {
            return;
        }
        
        screenManager.TooltipManager.ClearTooltips();
        screenContentTransform.gameObject.SetActive(show);
        backgroundTransform.gameObject.SetActive(show);
        hideInformation.gameObject.SetActive(!show);
        // Copies the header text so the hidden-state label shows the draft title.
        hideInformationLabel.SetText(headerLabel.text);
        hideButton.gameObject.SetActive(show);
        showButton.gameObject.SetActive(!show);
        
        screenManager.UpdateInteractable(false);

        handUI.GetSelectionBehaviour().UnFocusCard();
        handUI.RequestExitViewCharactersMode();

        // When hiding under navigation input, hand cards are refocused so selection can move to
        // the hand.
        if (show == false && InputManager.Inst.currentInputModeUsesNavigation)
        {
            handUI.RefocusCardsIfNoCardAnimating();
        }
    }

    public override bool DoesBlockInteractions()
    {
        // Interactions are blocked only while the draft content is visible.
        return screenContentTransform.gameObject.activeSelf;
    }
    
    /// <summary>
    /// While content is hidden, the default selectable is the first hand card if the hand has any;
    /// otherwise the base choice is used.
    /// </summary>
    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        if (screenContentTransform.gameObject.activeSelf)
        {
            return base.GetDefaultGameUISelectable();
        }

        HandUI handUI = allGameManagers != null ? allGameManagers.GetHandUI() : null;
        if (handUI != null && handUI.GetCardUIsCount() > 0)
        {
            return handUI.GetCardUI(0).SelectableUI;
        }

        return base.GetDefaultGameUISelectable();
    }

    public override void SetScreenInteractable(bool setInteractable)
    {
        base.SetScreenInteractable(setInteractable);

        // Each interactability change also asks the hand to leave view-characters mode.
        HandUI handUI = allGameManagers != null ? allGameManagers.GetHandUI() : null;
        if (handUI != null)
        {
            handUI.RequestExitViewCharactersMode();
        }
    }
}
