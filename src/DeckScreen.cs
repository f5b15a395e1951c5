/*
 * Shows a grid of cards and, depending on the Mode, lets the player pick cards to purge, upgrade,
 * purify, duplicate, convert or hand back to a caller; viewing modes only display cards. Setup
 * stores a Params object, and once CanInitialize sees that object and the injected managers,
 * Initialize copies its settings, works out any relic effect, collects and filters the cards,
 * reuses pooled CardUIs, sorts them and animates them in. ApplyScreenInput drives focus and the
 * _selectedIndices list, and UpdateSelected redraws highlights and upgrade previews after each
 * change. Confirming runs the mode's Do method, which records a replay entry, changes the save
 * data, fires the registered delegates and calls Close, which clears the delegates and per-opening
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Febucci.UI;
using Malee;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Audio;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One instance is reused across openings: Close and Initialize reset the per-opening fields, while
/// sortOrder, the card pool and the CardInfo list carry over to the next opening.
/// </summary>
public sealed class DeckScreen : UIScreen
{
    [SerializeField] CardUI cardPrefab;
    /// <summary>
    /// Enabled in Initialize and passed to UIScreen.FocusCardInLayoutGroup whenever a card gains
    /// focus.
    /// </summary>
    [SerializeField] LayoutGroupReplacementElement cardRootLayoutReplacer;
    /// <summary>
    /// RefreshMode sets constraintCount to 5 for the start-of-run showcase and 4 otherwise;
    /// Initialize then copies that value into columnCount, which the appear stagger and the scroll
    /// math both use.
    /// </summary>
    [SerializeField] GridLayoutGroup cardGrid;
    [SerializeField] AllGameData allGameData;

    /// <summary>
    /// RefreshMode turns on at most one of these banners. The deck banner shows for Deck and None,
    /// each pile banner for its own pile mode, and selection modes show none.
    /// </summary>
    [Space] [SerializeField] GameObject deckBanner;
    [SerializeField] GameObject drawPileBanner;
    [SerializeField] GameObject discardPileBanner;
    [SerializeField] GameObject exhaustedPileBanner;
    [SerializeField] GameObject eatenPileBanner;

    [SerializeField] GameObject zoomButton;
    [SerializeField] TMP_Text noCardsMessage;
    [SerializeField] Image overlay;

    [Space] [SerializeField] GameObject instructionsRoot;
    [SerializeField] TMP_Text instructionsTitleLabel;
    [SerializeField] TMP_Text instructionsDescriptionLabel;
    [SerializeField] Image instructionsIcon;
    [SerializeField] GameUISelectableButton cancelButton;

    [Space] [SerializeField] Transform selectionConfirmRoot;
    [SerializeField] GameUISelectableButton confirmButton;
    [SerializeField] TMP_Text selectionConfirmButtonLabel;

    [Space] [SerializeField] [AssertNotNull] Transform sortDropdownRoot;
    [SerializeField] [AssertNotNull] GameUISelectableDropdown sortDropdown;

    /// <summary>
    /// RefreshMode picks one of these four spacings from two tests: whether the large UI scale is
    /// on and whether the mode allows selection.
    /// </summary>
    [Space] [SerializeField] Vector2 normalGridSpacing;
    [SerializeField] Vector2 selectionGridSpacing;
    [SerializeField] Vector2 normalGridSpacingLargeUI;
    [SerializeField] Vector2 selectionGridSpacingLargeUI;
    /// <summary>
    /// Fallback instructions text, used only when no reward node, relic or reward data supplies
    /// instructions and Params.instructionsKey is null.
    /// </summary>
    [SerializeField] [LocalizedTextKey] string selectInstructionsKey;
    /// <summary>
    /// Plural text appended to the instructions by RefreshUsesRemainingInstructions, but only when
    /// totalUses is above 1 and some uses remain.
    /// </summary>
    [SerializeField] [LocalizedTextKey] string usesRemainingKey;

    [Space]
    // Action buttons
    [SerializeField] [LocalizedTextKey] string purgeActionKey;
    [SerializeField] [LocalizedTextKey] string upgradeActionKey;
    [SerializeField] [LocalizedTextKey] string purifyActionKey;
    [SerializeField] [LocalizedTextKey] string duplicateActionKey;
    [SerializeField] [LocalizedTextKey] string selectActionKey;

    [Space]
    // No cards messages
    [SerializeField] [LocalizedTextKey] string generalNoCardsKey;
    [SerializeField] [LocalizedTextKey] string noCardsToUpgradeKey;

    /// <summary>
    /// Each entry pairs a Mode with masks. CollectCardsForMode adds the masks of every entry whose
    /// mode matches the current one, unless the Params set ignoreDefaultFilters.
    /// </summary>
    [Space] [SerializeField] [Reorderable] ModeToMaskList defaultFilters;

    /// <summary>
    /// List position is the dropdown index: InitSortDropdown builds labels in this order and
    /// HandleSortOptionChosen maps the chosen index back through it.
    /// </summary>
    [SerializeField] List<SortOption> sortOptions = new();
    /// <summary>
    /// SelectPreselectedCards waits this long once at the start and twice per card, so with the
    /// default 1.0 and two preselected cards the sequence takes 1 + 2 × 2 = 5 seconds.
    /// </summary>
    [SerializeField] float preSelectedPurgeDelay = 1.0f;

    /// <summary>
    /// Zero until the first Initialize; AnimateCardsIn returns early while it is zero.
    /// </summary>
    private int columnCount;
    private Mode mode;
    private bool ignoreUpgradeLimit;
    private bool includeTemporaryCardsInBattle;
    private UpgradeType considerUpgradeType;
    private GrantableRewardData.Source rewardSource;
    private TargetMode targetMode;

    private CardType cardTypeFilter;
    private CardUpgradeMaskData cardUpgradeMaskData;
    private CardState forceExcludeCard;
    private FilterCardStateDelegate filterFunc;
    private bool allowSelectChampion;
    private bool ignoreDefaultFilters;
    private bool showCancel;

    /// <summary>
    /// Close does not reset this, so the last chosen sort carries over to the next opening. It
    /// starts at SortOrder.Default.
    /// </summary>
    private SortOrder sortOrder;
    private bool excludeFilteredOutCards;
    private bool suppressWritingToReplay;

    /// <summary>
    /// baseTitle and baseInstructions are resolved once per Initialize. currentInstructions is the
    /// text that RefreshUsesRemainingInstructions builds on, so the uses suffix is rebuilt from it
    /// each time instead of being appended again.
    /// </summary>
    string baseTitle;
    string baseInstructions;
    string currentInstructions;

    /// <summary>
    /// remainingUses drops by one for each card handled by ForEachSelectedCard and by
    /// DoCardRemoval. DoCardRemoval closes the screen when it reaches zero, and the Clicked handler
    /// refuses new selections at zero.
    /// </summary>
    private int totalUses;
    private int remainingUses;
    private ScrollRect scrollRect;

    private CardPoolUtility _cardPool = new();

    /// <summary>
    /// Holds positions in cardInfos, in the order they were selected. Element 0 is the card that
    /// replay recording, GetSelectedCardIndex and DoCardRemoval act on. Positions become stale
    /// after a sort, so ChangeSort clears this list first.
    /// </summary>
    private List<int> _selectedIndices = new();
    /// <summary>
    /// -1 means no card has focus; SetFocusedCard ignores out-of-range values, so the field is
    /// either -1 or a valid index at the time it is set.
    /// </summary>
    private int _focusedCardIndex = -1;

    /// <summary>
    /// A value of 1 makes a click on another card replace the current selection; larger values let
    /// clicks add cards until this count is reached.
    /// </summary>
    private int numCardsSelectable = 1;

    private RelicData relicData;
    private RelicEffectData relicEffectData;
    /// <summary>
    /// Null when no upgrade goes with this opening. It is built only by SetCardUpgradeDatas, read
    /// by the preview and apply code, and reset by Close.
    /// </summary>
    private CardUpgradesToApply cardUpgradesToApply;
    /// <summary>
    /// Both come from the RelicEffectCardDuplicator found in SetupRelicDataModes; only
    /// DoCardDuplication reads them.
    /// </summary>
    private int numberOfCopies;
    private bool removeOriginal;
    /// <summary>
    /// Forced to 0 when the reward source is Merchant; Cancel pays out this amount.
    /// </summary>
    private int goldForSkip;
    /// <summary>
    /// The overlay's alpha as set in the editor, captured in Awake so SetOverlayOpaque can return
    /// to it.
    /// </summary>
    private float overlayAlpha;
    /// <summary>
    /// Written into the spell-merge replay entry only.
    /// </summary>
    private int numDeckScreensNeededAfterThis;

    private int maxIndex { get { return cardInfos.Count - 1; } }

    /// <summary>
    /// A looping hover sound. UpdateSelected starts it when the first card is selected and stops it
    /// when none are; Close stops it too. INVALID_HANDLE marks that nothing is playing.
    /// </summary>
    private AudioHandle cardHighlightLoop;

    /// <summary>
    /// The delayed purge callback from DoCardRemoval. Close and OnDestroy kill it so the deck
    /// change and delegates do not run after the screen is gone.
    /// </summary>
    private Tween cardAnimationDelayTween;
    /// <summary>
    /// While true, ApplyScreenInput consumes every input without acting on it. It is set during the
    /// purge delay and during the preselected-card sequence.
    /// </summary>
    private bool waitingForAnimation;
    /// <summary>
    /// Shared by the animate-in and animate-out sequences; each kills the previous sequence before
    /// building its own, so the two never run at once.
    /// </summary>
    private Sequence cardAppearAnimationSequence;

    /// <summary>
    /// Display order after SortCards; a card's index here is its position in the grid and the value
    /// stored in the focus and selection fields.
    /// </summary>
    private List<CardInfo> cardInfos = new();

    /// <summary>
    /// Both lists are cleared in Close, so callers register delegates for each opening after Setup.
    /// </summary>
    private List<CardChosenDelegate> cardChosenDelegates = new List<CardChosenDelegate>();
    private List<CardStateChosenDelegate> cardStateChosenDelegates = new List<CardStateChosenDelegate>();

    /// <summary>
    /// Non-null from Setup until the end of Initialize, or until the end of SelectPreselectedCards
    /// when cards are preselected. CanInitialize needs it to be set.
    /// </summary>
    private Params setupParams = null;

    private SaveManager saveManager;
    private GraphicsSettingsManager graphicsSettingsManager;
    private PreferencesManager preferencesManager;
    private CardManager cardManager;
    private RelicManager relicManager;
    private CardStatistics cardStatistics;
    private FloatingRewardManager floatingRewardManager;
    private GraphicsSettingsMainSceneManager graphicsSettingsMainSceneManager;
    private MonsterManager monsterManager;
    private HeroManager heroManager;

    /// <summary>
    /// Only one cancel callback is kept: each registration replaces the previous one. Close sets it
    /// to null.
    /// </summary>
    private Action deckScreenCancelledCallback;
    private SelectablesCollection selectablesCollection;

    /// <summary>
    /// PurifyCard shares the upgrade card look with ApplyUpgrade. Pooled cards get this state in
    /// the InitCardPool callback, and ApplyStateToCachedCards sets it again on every shown card.
    /// </summary>
    private CardUI.CardUIState cardUIState =>
        mode switch
        {
            Mode.ApplyUpgrade => CardUI.CardUIState.ScreenUpgrade,
            Mode.SpellMergeSelection => CardUI.CardUIState.SpellMergeSelection,
            Mode.PurifyCard => CardUI.CardUIState.ScreenUpgrade,
            _ => CardUI.CardUIState.Screen,
        };

    /// <summary>
    /// The one-time duplication warning coroutine; it is stopped when the screen is hidden or
    /// before a new one starts.
    /// </summary>
    private CoroutineController showFtueCoroutine;

    void Awake()
    {
        scrollRect = GetComponentInChildren<ScrollRect>();
        // Read before anything changes the overlay colour, so it holds the editor value.
        overlayAlpha = overlay.color.a;
    }

    protected override void Start()
    {
        base.Start();

        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    protected override void OnDestroy()
    {
        // The preferences signals were subscribed in NewProviderAvailable, and the manager may
        // never have been provided, hence the null check.
        if (preferencesManager != null)
        {
            preferencesManager.screenSettingsPreferenceChanged.RemoveListener(HandleScreenSettingsChangedSignal);
            preferencesManager.uiScaleModeChanged.RemoveListener(HandleUIScaleModeSettingsChangedSignal);
        }

        base.OnDestroy();

        // OrNull guards against a scroll rect Unity has already destroyed; this kills any scroll
        // tween started by ScrollToRow.
        GameObjectUtil.OrNull(scrollRect)?.DOKill(false);
        cardAnimationDelayTween?.Kill(false);
        cardAppearAnimationSequence?.Kill(false);

        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);

        // Destroys every CardUI the pool created, including those still shown in cardInfos.
        _cardPool?.DestroyAllCardUIs();
    }

    public override void SetScreenActive(bool active)
    {
        base.SetScreenActive(active);

        // When hiding, the cards shrink out, stop being active in the deck screen and the overlay
        // returns to its normal alpha. A pending warning coroutine is stopped so it cannot show
        // its dialog over another screen.
        if (!active)
        {
            AnimateCardsOut();
            DeactivateAllCardUIs();
            SetOverlayOpaque(false);

            if (showFtueCoroutine != null)
            {
                showFtueCoroutine.Stop();
            }
        }
        else
        {
            // Opaque only in battle, where IsInBattle sees an injected
            // graphicsSettingsMainSceneManager; SetOverlayOpaque has no effect outside
            // CoreUtil.IsSwitchBuild.
            SetOverlayOpaque(IsInBattle());
            UpdateCardTooltipSides();
        }
    }

    /// <summary>
    /// Puts tooltips on the Left for one position in every four and on the Right for the rest. By
    /// default the counter starts at 0, so indexes 0, 4, 8 get Left. With small-screen sides the
    /// counter starts at 1, so indexes 3, 7, 11 get Left instead.
    /// </summary>
    void UpdateCardTooltipSides()
    {
        if (CardTooltipHelper.UseSmallScreenTooltipSides(graphicsSettingsManager, preferencesManager))
        {
            int i = 1;
            foreach (CardInfo info in cardInfos)
            {
                if (i % 4 == 0)
                {
                    info.cardUI.SetTooltipSide(TooltipSide.Left);
                }
                else
                {
                    info.cardUI.SetTooltipSide(TooltipSide.Right);
                }

                i++;
            }
        }
        else
        {
            int i = 0;
            foreach (CardInfo info in cardInfos)
            {
                if (i % 4 == 0)
                {
                    info.cardUI.SetTooltipSide(TooltipSide.Left);
                }
                else
                {
                    info.cardUI.SetTooltipSide(TooltipSide.Right);
                }

                i++;
            }
        }
    }

    /// <summary>
    /// UpdateSelected runs after every change to the selection so highlights, the confirm button,
    /// the sound and the previews stay in step with the list.
    /// </summary>
    void ClearSelectedIndices()
    {
        _selectedIndices.Clear();
        UpdateSelected();
    }

    /// <summary>
    /// A card already in the list is ignored. A new card that is not focused is focused and
    /// scrolled into view first, so UpdateSelected can place the confirm button over it.
    /// </summary>
    void AddSelectedIndex(int index)
    {
        if (!_selectedIndices.Contains(index))
        {
            if (index != _focusedCardIndex)
            {
                SetFocusedCard(index, true);
                ScrollToCard(index);
            }

            _selectedIndices.Add(index);
            UpdateSelected();
        }
    }

    void RemoveSelectedIndex(int index)
    {
        _selectedIndices.Remove(index);
        UpdateSelected();
    }

    /// <summary>
    /// Only the fields read before Initialize are copied here. mode decides which managers
    /// CanInitialize waits for; Initialize copies the rest of setParams.
    /// </summary>
    public void Setup(Params setParams)
    {
        setupParams = setParams;
        mode = setupParams.mode;
        ignoreUpgradeLimit = setupParams.ignoreUpgradeLimit;
        includeTemporaryCardsInBattle = setupParams.includeTemporaryCardsInBattle;
        considerUpgradeType = setParams.considerUpgradeType;
        suppressWritingToReplay = setParams.suppressWritingToReplay;
        TryInitialize(true);
    }

    /// <summary>
    /// Sets everything that depends on mode alone: banners, column count, spacing, whether
    /// instructions show and the default confirm label.
    /// </summary>
    void RefreshMode()
    {
        deckBanner.SetActive(mode == Mode.Deck || mode == Mode.None);
        drawPileBanner.SetActive(mode == Mode.DrawPile);
        discardPileBanner.SetActive(mode == Mode.DiscardPile);
        exhaustedPileBanner.SetActive(mode == Mode.ExhaustedPile);
        eatenPileBanner.SetActive(mode == Mode.EatenPile);
        cardGrid.constraintCount = mode == Mode.StartOfRunRandomShowcase ? 5 : 4;
        if (PreferencesManager.Instance.UseLargeUIScale())
        {
            cardGrid.spacing = ModeAllowsSelect() ? selectionGridSpacingLargeUI : normalGridSpacingLargeUI;
        }
        else
        {
            cardGrid.spacing = ModeAllowsSelect() ? selectionGridSpacing : normalGridSpacing;
        }

        instructionsRoot.SetActive(ModeHasInstructions());
        TextMeshProHelper.SetLocKey(selectionConfirmButtonLabel, GetConfirmButtonKey());
    }

    /// <summary>
    /// PurgeToExhaust shares the upgrade label. PreselectedPurge and all viewing modes fall through
    /// to the generic select label.
    /// </summary>
    string GetConfirmButtonKey()
    {
        switch (mode)
        {
            case Mode.Purge:
                return purgeActionKey;

            case Mode.ApplyUpgrade:
            case Mode.PurgeToExhaust:
                return upgradeActionKey;

            case Mode.PurifyCard:
                return purifyActionKey;


            case Mode.CardDuplication:
                return duplicateActionKey;

            default:
                return selectActionKey;
        }
    }

    public void AddDeckScreenCardChosenDelegate(CardChosenDelegate setCardChosenDelegate)
    {
        cardChosenDelegates.Add(setCardChosenDelegate);
    }

    public void AddDeckScreenCardStateChosenDelegate(CardStateChosenDelegate setCardStateChosenDelegate)
    {
        cardStateChosenDelegates.Add(setCardStateChosenDelegate);
    }

    public void AddDeckScreenCancelCallback(Action deckScreenCancelledCallback)
    {
        this.deckScreenCancelledCallback = deckScreenCancelledCallback;
    }

    /// <summary>
    /// base.Close runs first, then per-opening state is cleared. ClearSelectedIndices also hides
    /// the confirm button and stops the hover loop through UpdateSelected.
    /// </summary>
    public override void Close()
    {
        base.Close();

        ClearSelectedIndices();
        ResetFocusedCard();

        cardUpgradesToApply = null;
        cardChosenDelegates.Clear();
        cardStateChosenDelegates.Clear();
        deckScreenCancelledCallback = null;
        considerUpgradeType = UpgradeType.Default;
        soundManager.StopSfx(cardHighlightLoop);
        cardHighlightLoop.Handle = AudioHandle.INVALID_HANDLE;
        cardAnimationDelayTween?.Kill(false);
    }

    // UIScreen overrides
    public override ScreenName GetScreenName()
    {
        return ScreenName.Deck;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.AboveHud;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.NONE;
    }

    /// <summary>
    /// Navigation starts on the first card unless that card is disabled; otherwise on the cancel
    /// button if it can be navigated to, and otherwise nothing.
    /// </summary>
    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        if (cardInfos.Count > 0 && !cardInfos[0].cardState.IsCurrentlyDisabled())
        {
            return cardInfos[0].cardUI.SelectableUI;
        }

        if (cancelButton.CanBeNavigated())
        {
            return cancelButton;
        }

        return null;
    }

    public GameUISelectableButton GetCloseButton()
    {
        return cancelButton;
    }

    /// <summary>
    /// The confirm sound plays before the mode's action. Modes without a case here, such as Deck or
    /// the pile views, get only the sound.
    /// </summary>
    void ConfirmSelectedCard()
    {
        PlayConfirmSFX();

        switch (mode)
        {
            case Mode.Purge:
            {
                DoCardRemoval();
                break;
            }

            case Mode.PreselectedPurge:
            {
                DoCardRemoval();
                break;
            }

            case Mode.ApplyUpgrade:
            {
                // Upgrade and purify run as coroutines because they wait for VFX or finish their
                // work inside a coroutine before closing.
                StartCoroutine(DoCardUpgrade());
                break;
            }

            case Mode.PurifyCard:
            {
                StartCoroutine(DoCardPurify());
                break;
            }

            case Mode.CardDuplication:
            {
                DoCardDuplication();
                break;
            }

            case Mode.PurgeToExhaust:
            {
                DoPurgeToExhaust();
                break;
            }

            case Mode.CardEffectSelection:
            case Mode.SpellMergeSelection:
            {
                DoCardSelection(mode);
                break;
            }


            case Mode.StartOfRunRandomShowcase:
            {
                Close();
                break;
            }
        }
    }

    /// <summary>
    /// Records only the first selected card, and expects at least one index in _selectedIndices. An
    /// index outside cardInfos gives an empty card id and CardInfo.DefaultSortingIndexCardNotFound.
    /// PreselectedPurge is recorded as a normal purge, and PurgeToExhaust writes no entry.
    /// </summary>
    void ReplayRecordSelectedCard()
    {
        if (suppressWritingToReplay)
        {
            return;
        }

        ReplayManager replayManager = allGameManagers.GetReplayManager();
        int selectedIndex = _selectedIndices[0];
        string cardId = cardInfos.HasIndex(selectedIndex) ? cardInfos[selectedIndex].cardUI.GetCardState()?.GetCardDataID() ?? "" : "";

        int replayId = cardInfos.HasIndex(selectedIndex) ? cardInfos[selectedIndex].replayId : CardInfo.DefaultSortingIndexCardNotFound;

        if (mode == Mode.Purge || mode == Mode.PreselectedPurge)
        {
            replayManager.RecordEntry(new ReplayEntryChooseCardPurge(replayId, cardId));
            return;
        }

        if (mode == Mode.ApplyUpgrade)
        {
            replayManager.RecordEntry(new ReplayEntryChooseCardApplyUpgrade(replayId, cardId));
            return;
        }

        if (mode == Mode.PurifyCard)
        {
            replayManager.RecordEntry(new ReplayEntryChooseCardPurify(replayId, cardId));
            return;
        }

        if (mode == Mode.SpellMergeSelection)
        {
            replayManager.RecordEntry(new ReplayEntryChooseCardMerge(replayId, cardId, numDeckScreensNeededAfterThis));
            return;
        }

        if (mode == Mode.CardDuplication)
        {
            replayManager.RecordEntry(new ReplayEntryChooseCardDuplicate(replayId, cardId));
            return;
        }

        if (mode == Mode.CardEffectSelection)
        {
            replayManager.RecordEntry(new ReplayEntryChooseCardSelection(replayId, cardId));
        }
    }

    /// <summary>
    /// Replay playback looks up a card by its replay id, then compares ReplayManager.HashString of
    /// the card data id with the recorded byte. On a mismatch, or when no card has that id, it
    /// returns null.
    /// </summary>
    public GameUISelectableButton FindCardUISelectable(int cardReplayId, byte cardIdHash)
    {
        CardInfo cardInfo = FindCardInfoWithReplayId(cardReplayId);
        if (cardInfo != null)
        {
            byte hashedCardId = ReplayManager.HashString(cardInfo.cardUI.GetCardState()?.GetCardDataID() ?? "");
            if (cardIdHash != hashedCardId)
            {
                return null;
            }

            return cardInfo.cardUI.SelectableUI as GameUISelectableButton;
        }

        return null;
    }

    private CardInfo FindCardInfoWithReplayId(int replayId)
    {
        foreach (CardInfo cardInfo in cardInfos)
        {
            if (cardInfo.replayId == replayId)
            {
                return cardInfo;
            }
        }

        return null;
    }

    /// <summary>
    /// True only when the first selected card carries the given replay id; with nothing selected,
    /// -1 fails HasIndex.
    /// </summary>
    public bool IsReplayCardSelected(int cardReplayId)
    {
        int selectedCardIndex = GetSelectedCardIndex();
        return cardInfos.HasIndex(selectedCardIndex) && cardInfos[selectedCardIndex].replayId == cardReplayId;
    }

    public GameUISelectableButton GetConfirmButton()
    {
        return confirmButton;
    }

    public int GetSelectedCardIndex()
    {
        if (_selectedIndices.Count <= 0)
        {
            return -1;
        }

        return _selectedIndices[0];
    }

    /// <summary>
    /// Heavy click for the changing modes; duplication plays nothing here; a purge from a map
    /// reward plays Collect_Purge instead.
    /// </summary>
    void PlayConfirmSFX()
    {
        string soundKey = "UI_Click";
        switch (mode)
        {
            case Mode.ApplyUpgrade:
            case Mode.PurgeToExhaust:
            case Mode.CardEffectSelection:
            case Mode.SpellMergeSelection:
            case Mode.PurifyCard:
                soundKey = "UI_ClickHeavy";
                break;

            case Mode.CardDuplication:
                return;

            case Mode.Purge:
            case Mode.PreselectedPurge:
                soundKey = "UI_ClickHeavy";
                if (rewardSource == GrantableRewardData.Source.Map)
                {
                    soundKey = "Collect_Purge";
                }

                break;
        }

        soundManager.PlaySfx(soundKey);
    }

    /// <summary>
    /// Pays out the skip gold and, when the cancel button is hidden, tells the state-chosen
    /// delegates that no card was picked by passing null. A map purge is logged to analytics as
    /// "None". Close runs last, because it clears the delegates and the cancel callback this method
    /// invokes.
    /// </summary>
    void Cancel()
    {
        // A positive return from AdjustGold spawns a floating gold reward that starts at the
        // cancel button.
        var totalGoldAwarded = saveManager.AdjustGold(goldForSkip, true);
        if (totalGoldAwarded > 0)
        {
            var data = new FloatingRewardUI.Data
            {
                type = RewardType.Gold,
                count = totalGoldAwarded,
                startPos = cancelButton.transform.position,
            };
            floatingRewardManager.CreateFloatingReward(data);
        }

        if (!showCancel)
        {
            foreach (CardStateChosenDelegate setCardStateChosenDelegate in cardStateChosenDelegates)
            {
                setCardStateChosenDelegate?.Invoke(null);
            }
        }

        if (mode == Mode.Purge && rewardSource == GrantableRewardData.Source.Map)
        {
            Analytics.Track(
                new LansaLix.Analytics.AnalyticsEvent.CardPurgeEvent(saveManager.GetCommonAnalyticsRunProperties())
                {
                    stringSelected1 = "None"
                }
            );
        }

        deckScreenCancelledCallback?.Invoke();

        soundManager.PlaySfx("UI_Cancel");

        Close();
    }

    int GetFocusedCard()
    {
        return _focusedCardIndex;
    }

    /// <summary>
    /// With navigation input, moving focus also scrolls and, in selection modes, selects the card,
    /// so a controller picks by moving and confirms with Submit.
    /// </summary>
    void HandleCardFocusInput(int focusedIndex)
    {
        SetFocusedCard(focusedIndex);

        if (inputManager.currentInputModeUsesNavigation)
        {
            ScrollToCard(focusedIndex);
        }

        if (ShouldSelectOnFocus())
        {
            AddSelectedIndex(focusedIndex);
        }
    }

    /// <summary>
    /// Out-of-range indexes are ignored. Changing to another card resets the old card first, then
    /// the new one is lifted in the layout and scaled to 1.2. Tooltips show immediately only for
    /// pointer input.
    /// </summary>
    void SetFocusedCard(int focusedIndex, bool isSelected = false)
    {
        if (!CoreUtil.INRANGE(focusedIndex, 0, cardInfos.Count - 1))
        {
            return;
        }

        if (focusedIndex != _focusedCardIndex)
        {
            ResetFocusedCard();
            _focusedCardIndex = focusedIndex;
        }

        // Moves the confirm button root to the end of its parent's children so Unity UI draws it
        // after, and so above, the card that was just moved.
        selectionConfirmRoot.SetAsLastSibling();

        CardUI cardUI = cardInfos[_focusedCardIndex].cardUI;
        UIScreen.FocusCardInLayoutGroup(cardUI,
                                        cardRootLayoutReplacer,
                                        GetLoreTooltipSetting(),
                                        skipTooltipDelay: false,
                                        showTooltips: !InputManager.Inst.currentInputModeUsesNavigation);
        cardUI.SetFocusedScale(1.2f);

        // If we mouse over a selected card, bump that confirm button to the top again
        if (_selectedIndices.Contains(focusedIndex) || isSelected)
        {
            selectionConfirmRoot.SetAsLastSibling();
        }

        // The examine cursor appears only in viewing modes; ResetFocusedCard removes it under the
        // same condition.
        if (!ModeAllowsSelect())
        {
            inputManager.ApplyCursorStyle(InputManager.CursorStyle.Examine);
        }

        zoomButton.SetActive(cardInfos.HasIndex(_focusedCardIndex));
    }

    /// <summary>
    /// Clears the focused card's lift and scale, then sets the index to -1. With navigation in a
    /// selection mode, losing focus also drops the selection, because there focus and selection
    /// move together.
    /// </summary>
    void ResetFocusedCard()
    {
        if (CoreUtil.INRANGE(_focusedCardIndex, 0, cardInfos.Count - 1))
        {
            cardInfos[_focusedCardIndex].cardUI.ResetFocus();
            cardInfos[_focusedCardIndex].cardUI.ResetFocusedScale();

            if (!ModeAllowsSelect())
            {
                inputManager.RemoveCursorStyle();
            }
        }

        _focusedCardIndex = -1;

        if (ShouldSelectOnFocus())
        {
            ClearSelectedIndices();
        }

        if (_selectedIndices.Count > 0)
        {
            selectionConfirmRoot.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Combat pile modes, including CardEffectSelection, need cardManager; the other modes need
    /// saveManager and relicManager. Params, card statistics and an active GameObject are always
    /// required.
    /// </summary>
    protected override bool CanInitialize()
    {
        bool dependencies = ModeIsCombatCardPile()
            ? cardManager != null
            : saveManager != null && relicManager != null;
        return base.CanInitialize() && dependencies &&
               gameObject.activeSelf &&
               setupParams != null &&
               cardStatistics != null &&
               saveManager != null;
    }

    /// <summary>
    /// Order matters. Params fields are copied first, then the upgrade data and relic effects that
    /// filtering reads, then the mode and instruction UI. After that the cards are collected,
    /// sorted and shown, and setupParams is dropped last.
    /// </summary>
    protected override void Initialize()
    {
        base.Initialize();

        relicData = setupParams.relicData;
        targetMode = setupParams.targetMode;
        cardTypeFilter = setupParams.cardTypeFilter;
        cardUpgradeMaskData = setupParams.cardUpgradeMaskData;
        forceExcludeCard = setupParams.forceExcludeCard;
        filterFunc = setupParams.filterFunc;
        allowSelectChampion = setupParams.allowSelectChampion;
        ignoreDefaultFilters = setupParams.ignoreDefaultFilters;
        numCardsSelectable = setupParams.numCardsSelectable;
        totalUses = setupParams.totalUses;
        remainingUses = setupParams.remainingUses;
        waitingForAnimation = false;
        showCancel = setupParams.showCancel;
        numDeckScreensNeededAfterThis = setupParams.numDeckScreensNeededAfterThis;
        excludeFilteredOutCards = setupParams.excludeFilteredOutCards;
        // A direct cardUpgradeData sets the upgrade for selection and purify. For ApplyUpgrade it
        // is used only when no relic is given; with a relic, SetupRelicDataModes takes the upgrade
        // from the relic's effect instead.
        if (mode == Mode.CardEffectSelection || mode == Mode.PurifyCard)
        {
            if (setupParams.cardUpgradeData != null)
            {
                SetCardUpgradeDatas(new[] { setupParams.cardUpgradeData }, null);
            }
        }

        if (mode == Mode.ApplyUpgrade)
        {
            if (setupParams.cardUpgradeData != null && setupParams.relicData == null)
            {
                SetCardUpgradeDatas(new[] { setupParams.cardUpgradeData }, null);
            }
        }

        RefreshMode();
        if (ModeRequiresRelicData())
        {
            SetupRelicDataModes();
        }

        // Setup instructions if there even are instructions
        if (ModeHasInstructions())
        {
            if (setupParams.sourceRewardState?.FromRewardNode != null)
            {
                RewardNodeData nodeData = setupParams.sourceRewardState.FromRewardNode;
                baseTitle = nodeData.GetTooltipTitle();
                baseInstructions = nodeData.GetTooltipBody();
                instructionsIcon.sprite = nodeData.GetUIIcon();
            }
            else if (relicData != null && relicData is SoulData soulData)
            {
                SoulState soulState = new SoulState(soulData);
                baseTitle = soulState.GetName();
                baseInstructions = soulState.GetDescription(relicManager);
                instructionsIcon.sprite = relicData.GetIconSmall();
            }
            else if (relicData != null)
            {
                RelicState relicState = new RelicState(relicData);
                baseTitle = relicState.GetName();
                baseInstructions = relicState.GetDescription(relicManager);
                instructionsIcon.sprite = relicData.GetIconSmall();
            }
            else if (setupParams.sourceRewardState?.RewardData != null)
            {
                RewardData rewardData = setupParams.sourceRewardState.RewardData;
                baseTitle = rewardData.RewardTitle;
                baseInstructions = rewardData.RewardDescription;
                instructionsIcon.sprite = rewardData.RewardSprite;
            }
            else
            {
                baseTitle = setupParams.titleKey.Localize();
                baseInstructions = (setupParams.instructionsKey ?? selectInstructionsKey).Localize();
                instructionsIcon.sprite = null;
            }

            // A non-empty override replaces the body text whatever source supplied it, but keeps
            // that source's title and icon.
            if (!string.IsNullOrEmpty(setupParams.overrideInstructionContent))
            {
                baseInstructions = setupParams.overrideInstructionContent;
            }

            currentInstructions = baseInstructions;

            TextMeshProHelper.SetTextSafe(instructionsTitleLabel, baseTitle);
            RefreshUsesRemainingInstructions();
            instructionsIcon.gameObject.SetActive(instructionsIcon.sprite != null);
        }

        if (!string.IsNullOrEmpty(setupParams.overrideActionKey))
        {
            TextMeshProHelper.SetLocKey(selectionConfirmButtonLabel, setupParams.overrideActionKey);
        }

        rewardSource = setupParams.rewardSource;
        // A merchant source never pays gold for skipping, whatever the Params say.
        goldForSkip = rewardSource == GrantableRewardData.Source.Merchant ? 0 : setupParams.goldForSkip;
        SetUpCancelButton(setupParams.showCancel, setupParams.mode, goldForSkip);

        InitCardPool();
        // Read after RefreshMode so it matches this mode's grid constraint.
        columnCount = cardGrid.constraintCount;
        InitSortDropdown();
        // Hidden here; TryEnableSortDropdown shows it once every card has finished animating in.
        sortDropdownRoot.gameObject.SetActive(false);
        cardRootLayoutReplacer.EnableLayoutGroup();
        InitCardInfos(setupParams.cardDatas);

        AnimateCardsIn();
       
        // all displayed cards should be in the discovered card list
        foreach (DeckScreen.CardInfo cardInfo in cardInfos)
        {
            // Every card shown, disabled ones included, is marked as discovered in the metagame
            // save.
            saveManager.GetMetagameSave().MarkCardDiscovered(cardInfo.cardState.GetCardDataID());
        }

        ClearSelectedIndices();

        // With preselected cards the coroutine takes over and Initialize returns early. That skips
        // the scroll, the no-cards message, the default selection and the clearing of setupParams,
        // because the coroutine still reads setupParams.preselectedCards.
        if (setupParams is { preselectedCards: not null and { Count: > 0 } })
        {
            noCardsMessage.gameObject.SetActive(false);

            StartCoroutine(SelectPreselectedCards());
            return;
        }

        // Instant scroll: row 0 when instructions are shown, otherwise a quarter row down.
        ScrollToRow(ModeHasInstructions() ? 0.0f : 0.25f, 0.0f);

        noCardsMessage.gameObject.SetActive(cardInfos.Count == 0);
        TextMeshProHelper.SetLocKey(noCardsMessage, mode == Mode.ApplyUpgrade ? noCardsToUpgradeKey : generalNoCardsKey);
        // An empty screen always shows cancel, since TryCloseScreen only works while the cancel
        // button is active.
        if (cardInfos.Count == 0)
        {
            cancelButton.gameObject.SetActive(true);
        }

        // Applies the current device mode, so the confirm button's hover state matches controller
        // or pointer input.
        OnInputModeChanged(InputManager.Inst.currentInputDeviceMode, InputDeviceType.None);

        SetDefaultSelection();

        // Cleared so CanInitialize fails until the next Setup.
        setupParams = null;
    }

    /// <summary>
    /// Builds the CardInfo list in place and reuses CardUIs by position. For example, 12 existing
    /// infos and 8 new states despawn the last 4 and reuse 8 UIs; 5 existing and 8 new reuse 5 and
    /// spawn 3. Replay ids come from card contents before sorting, so they do not depend on the
    /// sort order.
    /// </summary>
    void InitCardInfos(List<CardData> specificCards)
    {
        List<CardState> cardStates = new();
        if (specificCards != null)
        {
            // Iterates setupParams.cardDatas, which is the list Initialize passes in, and makes a
            // fresh CardState for each entry.
            foreach (CardData cardData in setupParams.cardDatas)
            {
                cardStates.Add(new CardState(cardData, saveManager));
            }
        }
        else
        {
            cardStates = CollectCardsForMode();
        }

        // Need to trim any excess pool'd uis beforehand *lest we destroy ourselves*
        int numExcessCards = cardInfos.Count - cardStates.Count;
        for (int i = 0; i < numExcessCards; i++)
        {
            int lastIndex = cardInfos.Count - 1;
            DespawnCardUI(cardInfos[lastIndex].cardUI);
            cardInfos.RemoveAt(lastIndex);
        }

        List<CardInfo> existingCardInfos = new(cardInfos);

        cardInfos.Clear();
        for (int i = 0; i < cardStates.Count; i++)
        {
            CardUI cardUI = i < existingCardInfos.Count ? existingCardInfos[i].cardUI : SpawnCardUI();
            cardUI.SetCardVisible(true);
            cardInfos.Add(new CardInfo(cardStates[i], cardUI));
        }

        InitCardReplayIds();
        SortCards();
        ApplyStateToCachedCards();
    }

    /// <summary>
    /// Auto-plays a purge of the preselected cards. Cancel, input and scrolling are locked for the
    /// whole run. Each index is added straight to _selectedIndices, skipping AddSelectedIndex and
    /// its focus step, and then confirmed; waits before and after each confirm space the steps out.
    /// </summary>
    IEnumerator SelectPreselectedCards()
    {
        cancelButton.gameObject.SetActive(false);
        waitingForAnimation = true;
        scrollRect.vertical = false;
        yield return new WaitForSeconds(preSelectedPurgeDelay);

        foreach (CardState preselectedCard in setupParams.preselectedCards)
        {
            int index = FindCardInfoIndex(preselectedCard);
            ScrollToCard(index);

            _selectedIndices.Add(index);
            yield return new WaitForSeconds(preSelectedPurgeDelay);

            ConfirmSelectedCard();

            yield return new WaitForSeconds(preSelectedPurgeDelay);
        }

        setupParams = null;
        waitingForAnimation = false;
        scrollRect.vertical = true;
    }

    /// <summary>
    /// Matches by reference, not by card content; returns -1 for null or when no entry holds that
    /// exact state.
    /// </summary>
    int FindCardInfoIndex(CardState cardState)
    {
        if (cardState != null)
        {
            for (int i = 0; i < cardInfos.Count; i++)
            {
                if (cardInfos[i].cardState == cardState)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    int FindCardInfoIndex(CardUI cardUI)
    {
        if (cardUI != null)
        {
            for (int i = 0; i < cardInfos.Count; i++)
            {
                if (cardInfos[i].cardUI == cardUI)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Only navigation input gets an automatic focus; the first card is focused unless it is
    /// disabled, and the screen manager then picks its default object.
    /// </summary>
    private void SetDefaultSelection(bool reselect = false)
    {
        if (inputManager.currentInputModeUsesNavigation)
        {
            if (cardInfos.Count > 0 && !cardInfos[0].cardState.IsCurrentlyDisabled())
            {
                HandleCardFocusInput(0);
            }
            screenManager.SelectDefaultGameObject(reselect: reselect);
        }
    }

    void DeactivateAllCardUIs()
    {
        foreach (CardInfo c in cardInfos)
        {
            c.cardUI?.SetCardActiveInDeckScreen(false);
        }
    }

    public override SelectablesCollection GetSelectablesCollection()
    {
        return selectablesCollection;
    }

    /// <summary>
    /// Hides each visible card and schedules SetupCard to show it after a delay. By default the
    /// delay is base delay + column × interval, so with 4 columns index 5 is in column 1 and every
    /// row waves in the same way. When CoreUtil.IsSwitchBuild is true the delay instead grows by
    /// one interval for each visible card.
    /// </summary>
    void AnimateCardsIn()
    {
        if (cardInfos.IsNullOrEmpty() || columnCount == 0)
        {
            return;
        }

        cardAppearAnimationSequence?.Kill(false);

        cardAppearAnimationSequence = DOTween.Sequence();
        BalanceData.AnimationTimingData animationTimingData = saveManager.GetBalanceData().GetAnimationTimingData();
        float cardAnimationDuration = animationTimingData.deckScreenCardAnimateInDuration;
        float cardAnimationInDelay = animationTimingData.deckScreenCardAnimateInDelay;

        for (int i = 0; i < cardInfos.Count; i++)
        {
            CardUI cardUI = cardInfos[i].cardUI;
            if (cardUI != null && cardUI.IsCardVisible())
            {
                if (CoreUtil.IsSwitchBuild())
                {
                    cardAnimationInDelay += animationTimingData.deckScreenCardAnimateInInterval;
                }
                else
                {
                    int column = (i) % columnCount;
                    cardAnimationInDelay = animationTimingData.deckScreenCardAnimateInDelay + (column * animationTimingData.deckScreenCardAnimateInInterval);
                }

                cardUI.SetCardVisible(false);
                int cardIndex = i;
                cardAppearAnimationSequence.InsertCallback(cardAnimationInDelay, () =>
                {
                    SetupCard(cardIndex);
                });
                // Each card snaps to 0.8 scale and grows back to 1 with an OutBack ease over the
                // animate-in duration.
                cardAppearAnimationSequence.Join(cardUI.transform.DOScale(0.8f, 0.0f));
                cardAppearAnimationSequence.Join(cardUI.transform.DOScale(1.0f, cardAnimationDuration).SetEase(Ease.OutBack));
            }
        }
    }

    /// <summary>
    /// In Deck mode the entry's state is replaced with the result of CardManager.CopyCardState with
    /// temporary modifier traits reset, and redrawn before it appears. The card is then made active
    /// and visible, and the dropdown check runs.
    /// </summary>
    void SetupCard(int cardIndex)
    {
        if (mode == Mode.Deck)
        {
            CardState cardState = CardManager.CopyCardState(cardInfos[cardIndex].cardState, saveManager, allGameData, cardStatistics);
            cardState.ResetTemporaryCardModifierTraits(saveManager);
            cardInfos[cardIndex].cardState = cardState;
            cardInfos[cardIndex].cardStateApplied = cardState;
            ApplyStateToCardUI(cardIndex);
        }

        cardInfos[cardIndex].cardUI.SetCardActiveInDeckScreen(true);
        cardInfos[cardIndex].cardUI.SetCardVisible(true);
        cardInfos[cardIndex].isDoneAnimatingIn = true;

        TryEnableSortDropdown();
        // SetupCard for the first card runs the default selection again, because it could not take
        // focus while hidden.
        if (cardIndex == 0)
        {
            SetDefaultSelection(true);
        }
    }

    /// <summary>
    /// All visible cards shrink to 0.8 together from time 0 and are hidden when the out duration
    /// ends.
    /// </summary>
    void AnimateCardsOut()
    {
        if (cardInfos.IsNullOrEmpty())
        {
            return;
        }

        cardAppearAnimationSequence?.Kill(false);

        cardAppearAnimationSequence = DOTween.Sequence();
        float cardAnimationDuration = saveManager.GetBalanceData().GetAnimationTimingData().deckScreenCardAnimateOutDuration;

        foreach (CardInfo info in cardInfos)
        {
            CardUI card = info.cardUI;
            if (card != null && card.IsCardVisible())
            {
                cardAppearAnimationSequence.Insert(0.0f, card.transform.DOScale(0.8f, cardAnimationDuration).SetEase(Ease.InBack));
                cardAppearAnimationSequence.InsertCallback(cardAnimationDuration, () =>
                {
                    card.SetCardVisible(false);
                });
            }
        }
    }

    /// <summary>
    /// selectablesCollection is made before InitCardPool, because the pool registers its cards with
    /// it.
    /// </summary>
    public override IEnumerator PreloadAssets()
    {
        yield return base.PreloadAssets();

        selectablesCollection = new SelectablesCollection(transform);
        selectablesCollection.SetDebugRootTransform(transform);
        InitCardPool();

        // Make sure we've spawned at least our max in the pool
        const int poolSpawnRequiredSize = 20;
        // Spawning and despawning 20 times fills the pool in advance; 20 also matches poolMinCount
        // in InitCardPool.
        for (int i = 0; i < poolSpawnRequiredSize; i++)
        {
            _cardPool.DespawnCardUI(_cardPool.SpawnCardUI());
        }
    }

    void InitCardPool()
    {
        // Every pooled card gets the current mode's UI state and starts inactive; SpawnCardUI in
        // this class activates it again.
        _cardPool.InitCardPool(cardPrefab, (cardUI) =>
                                           {
                                               cardUI.SetUIState(cardUIState);
                                               cardUI.gameObject.SetActive(false);
                                           },
                               cardGrid.transform,
                               poolMinCount: 20,
                               poolGrowSize: 5,
                               selectablesCollection: selectablesCollection);
    }

    /// <summary>
    /// Only the battle scene provides graphicsSettingsMainSceneManager, so its presence stands for
    /// being in battle.
    /// </summary>
    bool IsInBattle()
    {
        return graphicsSettingsMainSceneManager != null;
    }

    /// <summary>
    /// Only acts when CoreUtil.IsSwitchBuild is true: an opaque overlay also turns off the scene
    /// camera and post-processing behind it, and clearing it turns them back on.
    /// </summary>
    void SetOverlayOpaque(bool opaque)
    {
        if (CoreUtil.IsSwitchBuild())
        {
            overlay.color = overlay.color.SetAlpha(opaque ? 1.0f : overlayAlpha);
            GameObjectUtil.OrNull(graphicsSettingsMainSceneManager)?.EnableCamera(!opaque);
            GameObjectUtil.OrNull(graphicsSettingsMainSceneManager)?.EnablePostProcessing(!opaque);
        }
    }

    public override void NewProviderAvailable(IProvider provider)
    {
        DepInjector.MapProvider(provider, ref saveManager);
        DepInjector.MapProvider(provider, ref cardManager);
        DepInjector.MapProvider(provider, ref relicManager);
        DepInjector.MapProvider(provider, ref monsterManager);
        DepInjector.MapProvider(provider, ref heroManager);
        DepInjector.MapProvider(provider, ref cardStatistics);
        DepInjector.MapProvider(provider, ref floatingRewardManager);
        DepInjector.MapProvider(provider, ref graphicsSettingsMainSceneManager);
        DepInjector.MapProvider(provider, ref preferencesManager);
        DepInjector.MapProvider(provider, ref graphicsSettingsManager);

        base.NewProviderAvailable(provider);

        // Tooltip sides depend on both the graphics and preference managers, so they are
        // recomputed once both are present, whichever arrives last.
        if (provider is GraphicsSettingsManager or PreferencesManager)
        {
            if (preferencesManager != null && graphicsSettingsManager != null)
            {
                UpdateCardTooltipSides();
            }
        }

        if (provider is PreferencesManager)
        {
            preferencesManager.screenSettingsPreferenceChanged.AddListener(HandleScreenSettingsChangedSignal);
            preferencesManager.uiScaleModeChanged.AddListener(HandleUIScaleModeSettingsChangedSignal);
        }
    }

    public override void ProviderRemoved(IProvider provider)
    {
        DepInjector.UnmapProvider(provider, ref saveManager);
        DepInjector.UnmapProvider(provider, ref cardManager);
        DepInjector.UnmapProvider(provider, ref relicManager);
        DepInjector.UnmapProvider(provider, ref monsterManager);
        DepInjector.UnmapProvider(provider, ref heroManager);
        DepInjector.UnmapProvider(provider, ref cardStatistics);
        DepInjector.UnmapProvider(provider, ref floatingRewardManager);
        DepInjector.UnmapProvider(provider, ref graphicsSettingsMainSceneManager);
        base.ProviderRemoved(provider);
    }

    /// <summary>
    /// Rebuilt from currentInstructions on each call. For example, totalUses 3 and remainingUses 2
    /// add the plural suffix for 2; a single-use screen, or one with 0 left, shows the plain text.
    /// </summary>
    private void RefreshUsesRemainingInstructions()
    {
        string instructions = currentInstructions;
        if (totalUses > 1 && remainingUses > 0)
        {
            instructions += LocalizationUtil.LocalizeWithNumberPlural(usesRemainingKey, remainingUses);
        }

        TextMeshProHelper.SetTextSafe(instructionsDescriptionLabel, instructions);
    }

    /// <summary>
    /// Redraws every card from its cardStateApplied. clearUpgrades first resets each applied state
    /// to the base card, which removes upgrade previews. Moving each UI to the end of its siblings
    /// in list order makes the grid order match cardInfos.
    /// </summary>
    private void ApplyStateToCachedCards(bool clearUpgrades = false, List<CardUpgradeState> cardUpgradeStates = null)
    {
        if (clearUpgrades)
        {
            foreach (CardInfo info in cardInfos)
            {
                info.cardStateApplied = info.cardState;
            }
        }

        for (int i = 0; i < cardInfos.Count; i++)
        {
            CardUI cardUI = cardInfos[i].cardUI;
            cardUI.transform.SetAsLastSibling();
            cardUI.SetUIState(cardUIState);
            cardUI.ResetEnhanceFX();
            cardUI.ResetFocusedScale();
            cardUI.ShowRegionRunUpgradeSlots = considerUpgradeType == UpgradeType.RegionRun;
            ApplyStateToCardUI(i, cardUpgradeStates);
            if (cardUI.UISelectionIndicator)
            {
                // The built-in selection indicator is on only in viewing modes; selection modes
                // use edge highlights instead.
                cardUI.UISelectionIndicator.enabled = !ModeAllowsSelect();
            }

            // Scale and visibility are forced only when no appear sequence is running, so this
            // redraw does not cut a card's entrance short.
            if (cardAppearAnimationSequence == null || !cardAppearAnimationSequence.IsActive())
            {
                cardUI.transform.localScale = Vector3.one;
                cardUI.SetCardVisible(true);
            }
        }

        if (cardInfos.HasIndex(_focusedCardIndex))
        {
            SetFocusedCard(_focusedCardIndex);
        }

        UpdateCardTooltipSides();
    }

    /// <summary>
    /// Draws the applied state, which may be an upgrade preview. Upgrade states are passed only for
    /// selected cards, and relic preview effects are applied before drawing. Disabled cards lose
    /// interactivity.
    /// </summary>
    private void ApplyStateToCardUI(int cardIndex, List<CardUpgradeState> cardUpgradeStates = null)
    {
        CardState cardState = cardInfos[cardIndex].cardStateApplied;
        CardUI cardUI = cardInfos[cardIndex].cardUI;
        var appliedCardUpgradeStates = IsCardSelected(cardIndex) ? cardUpgradeStates : null;
        relicManager.PreviewPermanentUpgradeChangeRelicEffects(cardState, appliedCardUpgradeStates);
        cardUI.ApplyStateToUI(cardState: cardState,
                              cardStats: cardStatistics,
                              monsterManager: monsterManager,
                              heroManager: heroManager,
                              relicManager: relicManager,
                              saveManager: saveManager,
                              masteryType: saveManager.GetMastery(cardState),
                              cleanupTweens: true,
                              resetJuice: false,
                              cardUpgradeStates: appliedCardUpgradeStates);
        cardUI.EnableInteractivity(!cardState.IsCurrentlyDisabled());
    }

    private CardUI SpawnCardUI()
    {
        CardUI cardUI = _cardPool.SpawnCardUI();
        if (cardUI != null)
        {
            cardUI.gameObject.SetActive(true);
        }

        return cardUI;
    }

    private void DespawnCardUI(CardUI cardUI)
    {
        cardUI.gameObject.SetActive(false);
        _cardPool.DespawnCardUI(cardUI);
    }

    /// <summary>
    /// Labels are localized in sortOptions order, and the dropdown shows the label of the current
    /// sortOrder, or null if no option matches it.
    /// </summary>
    void InitSortDropdown()
    {
        sortDropdown.SetOptions(sortOptions.Select(option => option.labelKey.Localize()).ToList());
        sortDropdown.SetValue(FindSortOption(sortOrder)?.labelKey.Localize());
        sortDropdown.optionChosenSignal.AddListener(HandleSortOptionChosen);

        selectablesCollection?.AddSelectables(sortDropdown.transform);
    }

    /// <summary>
    /// Runs as each card finishes; the dropdown appears only once every entry has isDoneAnimatingIn
    /// set, and never reruns the check after it is shown.
    /// </summary>
    void TryEnableSortDropdown()
    {
        if (sortDropdownRoot.gameObject.activeSelf)
        {
            return;
        }

        foreach (CardInfo info in cardInfos)
        {
            if (!info.isDoneAnimatingIn)
            {
                return;
            }
        }

        sortDropdownRoot.gameObject.SetActive(true);
    }

    private SortOption FindSortOption(SortOrder sortOrderFind)
    {
        return sortOptions.Find(o => o.sortOrder == sortOrderFind);
    }

    void HandleSortOptionChosen(int index, string value)
    {
        if (sortOptions.HasIndex(index))
        {
            ChangeSort(sortOptions[index].sortOrder);
        }
    }

    /// <summary>
    /// A repeat of the current order does nothing. Otherwise the selection is cleared before
    /// reordering, because it holds positions that the sort would make point at other cards.
    /// </summary>
    private void ChangeSort(SortOrder sortOrderNew)
    {
        if (sortOrderNew != sortOrder)
        {
            sortOrder = sortOrderNew;
            Log.Info(LogGroups.UI, $"Sorting deck screen: {sortOrder}");
            ClearSelectedIndices();
            SortCards();
            ReorderCardUIs();
            ResetFocusedCard();
        }
    }

    private void ReorderCardUIs()
    {
        foreach (CardInfo info in cardInfos)
        {
            info.cardUI.transform.SetAsLastSibling();
        }

        // The Grid doesn't redraw itself after changing cell sibling order without another change event (like resize)
        cardGrid.enabled = true;
    }

    /// <summary>
    /// Purged cards always go last, then disabled cards (false sorts before true), then the keys of
    /// the chosen order. Every order ends with name, upgrade count and attack damage descending as
    /// tie-breakers, and Default puts champion cards first. Relic effects may reorder the result
    /// last.
    /// </summary>
    void SortCards()
    {
        IOrderedEnumerable<CardInfo> orderedCards = cardInfos.OrderBy(c => c.purged ? 1 : 0);
        orderedCards = orderedCards.ThenBy(c => c.cardState.IsCurrentlyDisabled());

        switch (sortOrder)
        {
            case SortOrder.Name:
                orderedCards = orderedCards.ThenBy(c => GetCardSortName(c.cardState))
                                           .ThenByDescending(c => GetCardNumUpgrades(c.cardState))
                                           .ThenByDescending(c => c.cardState.GetTotalAttackDamage());
                break;

            case SortOrder.CardType:
                orderedCards = orderedCards.ThenBy(c => GetCardTypeSortOrder(c.cardState))
                                           .ThenBy(c => GetCardSortName(c.cardState))
                                           .ThenByDescending(c => GetCardNumUpgrades(c.cardState))
                                           .ThenByDescending(c => c.cardState.GetTotalAttackDamage());
                break;

            case SortOrder.EmberCost:
                orderedCards = orderedCards.ThenByDescending(c => c.cardState.GetCost(cardStatistics, monsterManager, relicManager))
                                           .ThenBy(c => GetCardSortName(c.cardState))
                                           .ThenByDescending(c => GetCardNumUpgrades(c.cardState))
                                           .ThenByDescending(c => c.cardState.GetTotalAttackDamage());
                break;

            case SortOrder.Upgrades:
                orderedCards = orderedCards.ThenByDescending(c => GetCardNumUpgrades(c.cardState))
                                           .ThenBy(c => GetCardSortName(c.cardState))
                                           .ThenByDescending(c => c.cardState.GetTotalAttackDamage());
                break;

            case SortOrder.Rarity:
                orderedCards = orderedCards.ThenByDescending(c => GetCardRaritySortOrder(c.cardState))
                                           .ThenBy(c => GetCardSortName(c.cardState))
                                           .ThenByDescending(c => GetCardNumUpgrades(c.cardState))
                                           .ThenByDescending(c => c.cardState.GetTotalAttackDamage());
                break;

            default:
                orderedCards = orderedCards.ThenByDescending(c => c.cardState.IsChampionCard())
                                           .ThenBy(c => GetCardSortName(c.cardState))
                                           .ThenByDescending(c => GetCardNumUpgrades(c.cardState))
                                           .ThenByDescending(c => c.cardState.GetTotalAttackDamage());
                break;
        }

        cardInfos = orderedCards.ToList();
        if (relicManager != null)
        {
            cardInfos = relicManager.ApplyDeckSortingRelicEffects(cardInfos, mode);
        }
    }

    private static string GetCardSortName(CardState cardState)
    {
        return cardState.GetTitle();
    }

    private static int GetCardTypeSortOrder(CardState cardState)
    {
        return cardState.GetCardType().GetDeckScreenSortOrder();
    }

    private static int GetCardRaritySortOrder(CardState cardState)
    {
        return (int)cardState.GetRarity();
    }

    /// <summary>
    /// Counts only upgrades whose icon is shown; a card without modifiers or an upgrade list counts
    /// 0.
    /// </summary>
    private static int GetCardNumUpgrades(CardState cardState)
    {
        List<CardUpgradeState> upgrades = cardState.GetCardStateModifiers()?.GetCardUpgrades();
        if (upgrades == null)
        {
            return 0;
        }

        int numUpgrades = 0;
        foreach (CardUpgradeState upgrade in upgrades)
        {
            if (upgrade.ShouldShowIcon())
            {
                numUpgrades++;
            }
        }

        return numUpgrades;
    }

    /// <summary>
    /// Replay ids are ranks of content hashes, not grid positions. For example, hashes 907, -12 and
    /// 45 become ids 2, 0 and 1. OrderBy is stable, so cards with equal hashes keep their list
    /// order.
    /// </summary>
    private void InitCardReplayIds()
    {
        foreach (CardInfo info in cardInfos)
        {
            info.replayId = CalcReplayIdHash(info.cardState);
        }

        List<CardInfo> sortedInfos = cardInfos.OrderBy(x => x.replayId).ToList();
        for (int i = 0; i < sortedInfos.Count; i++)
        {
            sortedInfos[i].replayId = i;
        }
    }

    /// <summary>
    /// Folds the card id and each upgrade's fields into one int with AddHash, so two cards share a
    /// hash only if their id and upgrade values match in the same order.
    /// </summary>
    private static int CalcReplayIdHash(CardState cardState)
    {
        int hash = 19;
        AddHash(ref hash, cardState.GetID());

        List<CardUpgradeState> upgrades = cardState.GetCardStateModifiers()?.GetCardUpgrades();
        if (upgrades != null)
        {
            foreach (CardUpgradeState upgrade in upgrades)
            {
                AddHash(ref hash, upgrade.GetCardUpgradeDataId());
                AddHash(ref hash, upgrade.GetAttackDamage());
                AddHash(ref hash, upgrade.GetAttackDamageBuff());
                AddHash(ref hash, upgrade.GetAdditionalHP());
                AddHash(ref hash, upgrade.GetCostReduction());
                AddHash(ref hash, upgrade.GetXCostReduction());
                AddHash(ref hash, upgrade.GetAdditionalHeal());
                AddHash(ref hash, upgrade.GetAdditionalSize());
                AddHash(ref hash, upgrade.GetAdditionalEquipmentLimit());
                AddHash(ref hash, upgrade.GetAdditionalUpgradeSlotCount());
            }
        }

        return hash;
    }

    /// <summary>
    /// For example, a hash of 19 folded with value 5 gives 19 × 31 + 5 = 594.
    /// </summary>
    private static void AddHash(ref int hash, int value)
    {
        hash = hash * 31 + value;
    }

    /// <summary>
    /// Strings take part through their CRC, cast to int.
    /// </summary>
    private static void AddHash(ref int hash, string value)
    {
        AddHash(ref hash, (int)CoreCRC.GenerateCRC(value));
    }

    /// <summary>
    /// Gathers the source cards for the mode, then the masks from upgrade data, Params and
    /// defaultFilters, and runs FilterCards. ApplyUpgrade keeps ineligible cards but marks them
    /// disabled unless excludeFilteredOutCards is set. An enhancer may cap the count, and champions
    /// are dropped from the modifying modes unless allowed. None yields an empty list.
    /// </summary>
    List<CardState> CollectCardsForMode()
    {
        if (mode == Mode.None)
        {
            return new List<CardState>();
        }

        List<CardState> cardStates = new();
        List<CardUpgradeMaskData> cardUpgradeMaskDatas = new();

        switch (mode)
        {
            case Mode.DrawPile:
            {
                cardStates = cardManager.GetDrawPile();
                break;
            }

            case Mode.DiscardPile:
            {
                cardStates = cardManager.GetDiscardPile();
                break;
            }

            case Mode.ExhaustedPile:
            {
                cardStates = cardManager.GetExhaustedPile();
                break;
            }

            case Mode.EatenPile:
            {
                cardStates = cardManager.GetEatenPile();
                break;
            }

            case Mode.CardEffectSelection:
            case Mode.SpellMergeSelection:
            {
                cardStates = CollectCardsForSelection();
                break;
            }

            default:
            {
                // While the run-opening screen is active, cards from the start-of-run showcase are
                // left out of the deck view.
                if (screenManager.GetScreenActive(ScreenName.RunOpening))
                {
                    cardStates = saveManager.GetDeckState()
                                            .Where(cs => !saveManager.StartOfRunShowcaseCards.Contains(allGameData.FindCardData(cs.GetID()))).ToList();
                }
                else
                {
                    cardStates = new List<CardState>(saveManager.GetDeckState());
                }

                if (relicData != null && relicEffectData != null)
                {
                    FilterCardStatesByRelicEffect(cardStates, cardUpgradeMaskDatas);
                }

                break;
            }
        }

        if (cardUpgradesToApply?.UpgradeDatas is { } upgradeDatas)
        {
            foreach (var cardUpgradeData in upgradeDatas)
            {
                cardUpgradeMaskDatas.AddRange(cardUpgradeData.GetFilters());
            }
        }

        if (cardUpgradeMaskData != null)
        {
            cardUpgradeMaskDatas.Add(cardUpgradeMaskData);
        }

        if (!ignoreDefaultFilters)
        {
            foreach (ModeToMask modeToMask in defaultFilters)
            {
                if (modeToMask.mode == mode)
                {
                    cardUpgradeMaskDatas.AddRange(modeToMask.masks);
                }
            }
        }

        FilterCards(cardStates, cardUpgradeMaskDatas, mode == Mode.ApplyUpgrade && !excludeFilteredOutCards, forceExcludeCard, allowSelectChampion: allowSelectChampion);

        // An enhancer that limits the upgrade screen shuffles on the Rewards RNG stream and keeps
        // the first N. For example, N = 3 with 7 eligible cards shows a random 3; with 2 eligible
        // cards both are kept.
        if (relicData != null && relicEffectData != null && relicData is EnhancerData enhancerData)
        {
            if (enhancerData.LimitCardsShownInUpgradeScreen)
            {
                cardStates.Shuffle(RngId.Rewards);
                int upgradeCount = enhancerData.NumCardsToShowInUpgradeScreen;
                upgradeCount = Mathf.Min(upgradeCount, cardStates.Count);
                cardStates = cardStates.Take(upgradeCount).ToList();
            }
        }

        if (!allowSelectChampion)
        {
            if (mode == Mode.Purge || mode == Mode.PreselectedPurge || mode == Mode.PurgeToExhaust || mode == Mode.ApplyUpgrade || mode == Mode.PurifyCard || mode == Mode.CardDuplication)
            {
                cardStates = cardStates.Where(x => !x.IsChampionCard()).ToList();
            }
        }

        return cardStates;
    }

    /// <summary>
    /// Chooses the pile from targetMode. The default case either merges hand, discard and draw
    /// without duplicates, when temporary battle cards are included, or copies the saved deck. The
    /// filter function and card type filter are then applied.
    /// </summary>
    private List<CardState> CollectCardsForSelection()
    {
        List<CardState> cardStates = null;

        if (mode == Mode.SpellMergeSelection)
        {
            targetMode = TargetMode.Self; // manually set for safety; since spell merge doesn't have visual select the target mode also doesn't get set
        }

        switch (targetMode)
        {
            case TargetMode.DrawPile:
            {
                cardStates = cardManager.GetDrawPile();
                break;
            }

            case TargetMode.Discard:
            {
                cardStates = cardManager.GetDiscardPile();
                break;
            }

            case TargetMode.Exhaust:
            {
                cardStates = cardManager.GetExhaustedPile();
                break;
            }

            case TargetMode.Hand:
            {
                cardStates = cardManager.GetHand();
                break;
            }

            case TargetMode.Eaten:
            {
                cardStates = cardManager.GetEatenPile();
                break;
            }

            default:
            {
                if (includeTemporaryCardsInBattle)
                {
                    cardStates = new List<CardState>();
                    cardStates.AddRange(cardManager.GetHand(false));
                    cardStates.AddRange(cardManager.GetDiscardPile(false));
                    cardStates.AddRange(cardManager.GetDrawPile(false));
                    cardStates.RemoveDuplicates();
                }
                else
                {
                    cardStates = new List<CardState>(saveManager.GetDeckState());
                }

                break;
            }
        }

        // Walks backwards so RemoveAt does not shift the entries still to be checked.
        for (int i = cardStates.Count - 1; i >= 0; i--)
        {
            bool isCardFilteredOut = false;
            if (filterFunc != null)
            {
                isCardFilteredOut = filterFunc(cardStates[i]);
            }

            if (cardTypeFilter != CardType.Invalid)
            {
                isCardFilteredOut = isCardFilteredOut || cardStates[i].GetCardType() != cardTypeFilter;
            }

            if (isCardFilteredOut)
            {
                cardStates.RemoveAt(i);
            }
        }

        return cardStates;
    }

    /// <summary>
    /// Each chosen-card delegate gets a GrantResult built from the card's data id, asset name and
    /// the given category; each state delegate gets the CardState itself.
    /// </summary>
    void FireCardChosenDelegates(int cardStateIndex, string analyticsCategory)
    {
        foreach (CardChosenDelegate setCardChoosenDelegate in cardChosenDelegates)
        {
            setCardChoosenDelegate?.Invoke(new GrantResult(cardInfos[cardStateIndex].cardState.GetCardDataID(), cardInfos[cardStateIndex].cardState.GetAssetName(), analyticsCategory));
        }

        foreach (CardStateChosenDelegate setCardStateChosenDelegate in cardStateChosenDelegates)
        {
            setCardStateChosenDelegate?.Invoke(cardInfos[cardStateIndex].cardState);
        }
    }

    /// <summary>
    /// Marks every unselected card with the AnimationActive disabled reason and redraws it, so only
    /// the chosen card looks active during the upgrade effect.
    /// </summary>
    void HideUnselectedCards()
    {
        for (int i = 0; i < cardInfos.Count; i++)
        {
            if (!_selectedIndices.Contains(i))
            {
                cardInfos[i].cardState.CurrentDisabledReason = CardState.UpgradeDisabledReason.AnimationActive;
                cardInfos[i].cardUI.ApplyStateToUI(cardInfos[i].cardState, cardStatistics, monsterManager, heroManager, relicManager, saveManager, saveManager.GetMastery(cardInfos[i].cardState), true, false);
            }
        }
    }

    /// <summary>
    /// Does nothing unless the current mode equals deckMode. Each selected card costs one use
    /// before its action runs.
    /// </summary>
    void ForEachSelectedCard(Mode deckMode, CardActionCallback action)
    {
        if (mode == deckMode && _selectedIndices.Count > 0)
        {
            for (int i = 0; i < _selectedIndices.Count; i++)
            {
                remainingUses -= 1;
                int index = _selectedIndices[i];
                action?.Invoke(index);
            }
        }
    }

    /// <summary>
    /// Acts on the first selected card only. The purge animation is dispatched and the card marked
    /// purged right away, but deck removal, analytics and delegates wait 1.2 seconds, with input
    /// blocked. Deck removal happens only in the two purge modes.
    /// </summary>
    void DoCardRemoval()
    {
        ReplayRecordSelectedCard();
        if (_selectedIndices.Count > 0)
        {
            int index = _selectedIndices[0];
            if (!cardInfos.HasIndex(index))
            {
                Log.Error(LogGroups.Gameplay, $"Puring card failed: card index {index} not found");
                ClearSelectedIndices();

                return;
            }

            Log.Info(LogGroups.Gameplay, $"Purging card {cardInfos[index].cardState.GetAssetName()}");

            CardAnimator.DoCardMovementAnimation.Dispatch(CardAnimator.CardAnimationParameters.FromExistingCardUI(cardInfos[index].cardUI, null, false, HandUI.DiscardEffect.Purged, 0f, Vector3.zero));
            const float animationDuration = 1.2f;
            remainingUses -= 1;
            RefreshUsesRemainingInstructions();
            ClearSelectedIndices();
            cardInfos[index].purged = true;
            waitingForAnimation = true;

            cardAnimationDelayTween = DOVirtual.DelayedCall(animationDuration, () =>
            {
                if (mode == Mode.Purge || mode == Mode.PreselectedPurge)
                {
                    saveManager.RemoveCardFromDeck(cardInfos[index].cardState);
                    AnalyticsTrackPurge(cardInfos[index].cardState);
                }

                FireCardChosenDelegates(index, mode.ToString());
                waitingForAnimation = false;
                // With uses left the screen stays open, and navigation input moves to a
                // neighbouring card, because the purged one is leaving.
                if (remainingUses <= 0)
                {
                    Close();
                }
                else
                {
                    if (inputManager.currentInputModeUsesNavigation)
                    {
                        SelectNextCard(index);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Prefers the card after the index and falls back to the one before it; with neither, the
    /// selection is left alone.
    /// </summary>
    private void SelectNextCard(int index)
    {
        if (cardInfos.HasIndex(index + 1))
        {
            inputManager.SelectGameUIComponent(cardInfos[index + 1].cardUI.SelectableUI, allowClearingSelection: true);
        }
        else if (cardInfos.HasIndex(index - 1))
        {
            inputManager.SelectGameUIComponent(cardInfos[index - 1].cardUI.SelectableUI, allowClearingSelection: true);
        }
    }

    /// <summary>
    /// The confirm root doubles as a guard: it is turned off before anything changes, so a second
    /// confirm during the VFX wait exits at once.
    /// </summary>
    IEnumerator DoCardUpgrade()
    {
        if (!selectionConfirmRoot.gameObject.activeSelf)
        {
            yield break;
        }

        ReplayRecordSelectedCard();
        selectionConfirmRoot.gameObject.SetActive(false);

        HideUnselectedCards();
        ForEachSelectedCard(Mode.ApplyUpgrade, (index) =>
        {
            CardState originalCard = cardInfos[index].cardState;
            CardUI cardUI = cardInfos[index].cardUI;
            if (cardUpgradesToApply != null)
            {
                Log.Info(LogGroups.Gameplay, $"Upgrading card {originalCard.GetAssetName()}");
                cardUI.ResetFocus();
                cardUI.ShowEnhanceFX();
                // The upgrade goes straight onto the card's own state, which serves as both the
                // filter source and the target.
                ApplyUpgrades(originalCard, originalCard, trackAnalytics: true, triggerNotifications: true);
                relicManager.OnCardPermanentUpgradeApplied(originalCard, cardManager);
            }

            FireCardChosenDelegates(index, "CardUpgrade");
        });

        // Deck-wide relic modifiers are applied again after upgrading, then the screen waits for
        // the upgrade VFX duration before closing.
        relicManager.ApplyCardStateModifiers(saveManager.GetDeckState());
        yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetBalanceData().GetAnimationTimingData().deckScreenUpgradeVFXDuration);

        Close();
    }

    /// <summary>
    /// Applies every main upgrade. An additional upgrade is applied only when all of its filters
    /// accept originalCard, and its relic may show a trigger notice. Soul relics keep existing
    /// traits and do not count toward unlock tracking.
    /// </summary>
    private void ApplyUpgrades(CardState originalCard, CardState newCard, bool trackAnalytics, bool triggerNotifications)
    {
        bool isSoulRelic = relicData is SoulData;
        foreach (CardUpgradeData cardUpgradeData in cardUpgradesToApply.UpgradeDatas)
        {
            CardUpgradeState cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup(cardUpgradeData, false);
            if (isSoulRelic)
            {
                cardUpgradeState.SetAvoidClobberingExistingTraits(true);
            }

            newCard.ApplyPermanentUpgrade(cardUpgradeState, saveManager, true);

            if (trackAnalytics)
            {
                AnalyticsTrackCardUpgrade(newCard, cardUpgradeData);
            }
        }

        foreach (AdditionalUpgrade cardUpgradeData in cardUpgradesToApply.AdditionalUpgradeDatas)
        {
            if (!cardUpgradeData.cardUpgradeData.GetFilters().Any(f => !f.FilterCard(originalCard, relicManager)))
            {
                CardUpgradeState cardUpgradeState = new CardUpgradeState();
                cardUpgradeState.Setup(cardUpgradeData.cardUpgradeData, false);
                if (isSoulRelic)
                {
                    cardUpgradeState.SetAvoidClobberingExistingTraits(true);
                }

                newCard.ApplyPermanentUpgrade(cardUpgradeState, saveManager, true);
                if (trackAnalytics)
                {
                    AnalyticsTrackCardUpgrade(newCard, cardUpgradeData.cardUpgradeData);
                }

                if (triggerNotifications)
                {
                    cardUpgradeData.relicEffect?.NotifyRelicTriggeredScreenCenter(relicManager);
                }
            }
        }

        if (mode == Mode.ApplyUpgrade && !isSoulRelic) // don't increment tracked values if the upgrade came from a soul
        {
            switch (newCard.GetCardType())
            {
                case CardType.Spell:
                    saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulSpellsUpgraded);
                    break;
                case CardType.Monster:
                    saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitsUpgraded);
                    break;
            }
            
            saveManager.CheckForNewUnlocks();
        }
    }

    /// <summary>
    /// Replaces the card with a fresh copy from its CardData: the upgraded stats become base stats,
    /// upgrades go onto the new card, and the original is removed from the deck.
    /// </summary>
    IEnumerator DoCardPurify()
    {
        if (!selectionConfirmRoot.gameObject.activeSelf)
        {
            yield break;
        }

        ReplayRecordSelectedCard();
        ForEachSelectedCard(Mode.PurifyCard, (index) =>
        {
            CardState targetCard = cardInfos[index].cardState;
            CardUI cardUI = cardInfos[index].cardUI;
            Log.Info(LogGroups.Gameplay, $"Purifying card {targetCard.GetAssetName()}");
            CardData cardData = allGameData.FindCardData(targetCard.GetCardDataID());
            CardState newCard = saveManager.AddCardToDeck(cardData, null, false, 0);

            // We need to copy the upgraded stats to the base stats so they aren't lost when we purge CardModifiers
            CardManager.CopyUpgradedCardStatsToCardStateBaseStats(newCard, targetCard, cardStatistics, monsterManager, relicManager);

            if (cardUpgradesToApply != null)
            {
                Log.Info(LogGroups.Gameplay, $"Upgrading card {targetCard.GetAssetName()}");
                cardUI.ResetFocus();
                cardUI.ShowEnhanceFX();
                ApplyUpgrades(targetCard, newCard, trackAnalytics: false, triggerNotifications: false);
                relicManager.OnCardPermanentUpgradeApplied(targetCard, cardManager);
            }

            saveManager.RemoveCardFromDeck(targetCard); // finally, remove the original card from the deck
            FireCardChosenDelegates(index, "CardPurify");
        });

        Close();
    }

    /// <summary>
    /// Waits until no screen that delays tutorials is open, holds the tutorial-active state while
    /// the dialog shows, and marks the one-time message done after it closes.
    /// </summary>
    private IEnumerator ShowSoulCardDuplicationWarningCoroutine()
    {
        yield return new WaitUntil(ShouldDelayFtue);

        using GameStateManager.FtueSequenceActive ftueSequenceActive = new GameStateManager.FtueSequenceActive().SetActive();
        
        yield return screenManager.WaitForDialog(new Dialog.Data
                                                 {
                                                     content = LocalizationExtensions.Localize("FTUE_SoulCardDuplicationWarning"),
                                                     anchor = Dialog.Anchor.Center,
                                                     sfxCueToPlayOnOpen = "FTUE_DialogOpen",
                                                 });
        
        saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulCardDuplicationWarningDeckScreen);
        yield break;

        bool ShouldDelayFtue()
        {
            return !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue();
        }
    }

    /// <summary>
    /// In a region run, before the warning has been seen, selecting a card with a region-run
    /// upgrade shows the warning and clears the selection instead of duplicating. The player must
    /// confirm again afterwards; by then the message is marked seen, so duplication goes ahead.
    /// </summary>
    void DoCardDuplication()
    {
        if (saveManager.GetRunType() == RunType.RegionRun && !saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulCardDuplicationWarningDeckScreen)) // only show this message once
        {
            bool hasRegionRunUpgradeSelected = false;
            for (int i = 0; i < _selectedIndices.Count; i++)
            {
                List<CardUpgradeState> upgrades = cardInfos[_selectedIndices[i]].cardState.GetCardStateModifiers().GetCardUpgrades();
                foreach (CardUpgradeState upgrade in upgrades)
                {
                    if (upgrade.GetIsRegionRunUpgrade())
                    {
                        if (showFtueCoroutine != null)
                        {
                            showFtueCoroutine.Stop();
                        }

                        showFtueCoroutine = this.StartCoroutineController(ShowSoulCardDuplicationWarningCoroutine());
                        hasRegionRunUpgradeSelected = true;
                        break;
                    }
                }
            }

            if (hasRegionRunUpgradeSelected)
            {
                for (int i = _selectedIndices.Count - 1; i >= 0; i--)
                {
                    RemoveSelectedIndex(_selectedIndices[i]);
                }

                return; // if we are going to show ftue return early, so cards aren't duplicated before choosing to do so
            }
        }

        ReplayRecordSelectedCard();
        ForEachSelectedCard(Mode.CardDuplication, (index) =>
        {
            CardState targetCard = cardInfos[index].cardState;
            // Zero copies skips duplication, but removeOriginal can still remove the card.
            if (numberOfCopies > 0)
            {
                Log.Info(LogGroups.Gameplay, $"Duplicating card {targetCard.GetAssetName()} {numberOfCopies} times");
                for (int i = 0; i < numberOfCopies; ++i)
                {
                    // Each copy is created by RelicEffectCardDuplicator, and the pending upgrades
                    // go onto each copy, filtered against the original card.
                    RelicEffectCardDuplicator.CopyExistingCardPermanently(saveManager, allGameData, targetCard, (newCard) =>
                    {
                        if (cardUpgradesToApply != null)
                        {
                            ApplyUpgrades(targetCard, newCard, trackAnalytics: true, triggerNotifications: true);
                        }
                    });
                }

                AnalyticsTrackCardDuplication(targetCard);
            }

            if (removeOriginal)
            {
                saveManager.RemoveCardFromDeck(targetCard);
            }

            FireCardChosenDelegates(index, "CardDuplication");
        });

        Close();
    }

    /// <summary>
    /// Swaps the self-purge trait type for the exhaust trait type on each selected card and
    /// refreshes its body text; the deck itself is not changed here.
    /// </summary>
    void DoPurgeToExhaust()
    {
        ReplayRecordSelectedCard();
        ForEachSelectedCard(Mode.PurgeToExhaust, (index) =>
        {
            CardState cardState = cardInfos[index].cardState;
            cardState.ConvertTraits(typeof(CardTraitSelfPurge), typeof(CardTraitExhaustState));
            cardState.UpdateCardBodyText();
            FireCardChosenDelegates(index, "CardPurgeToExhaust");
        });

        Close();
    }

    /// <summary>
    /// Only hands the selected cards to the delegates; the caller decides what choosing means.
    /// </summary>
    void DoCardSelection(Mode mode)
    {
        ReplayRecordSelectedCard();
        ForEachSelectedCard(mode, (index) =>
        {
            FireCardChosenDelegates(index, "CardSelected");
        });

        Close();
    }

    /// <summary>
    /// Viewing modes get no edge highlight; purge and duplicate have their own styles, and every
    /// other selection mode uses the generic one.
    /// </summary>
    private CardUI.EdgeHighlight GetHighlightStyle()
    {
        if (ModeAllowsSelect())
        {
            switch (mode)
            {
                case Mode.Purge:
                {
                    return CardUI.EdgeHighlight.Purge;
                }

                case Mode.CardDuplication:
                {
                    return CardUI.EdgeHighlight.Duplicate;
                }

                default:
                {
                    return CardUI.EdgeHighlight.Selected;
                }
            }
        }

        return CardUI.EdgeHighlight.Off;
    }

    /// <summary>
    /// Central refresh after any selection change. It sets edge highlights, hides tooltips of
    /// unselected cards, starts or stops the hover loop, shows and places the confirm button, and
    /// redraws upgrade or merge previews.
    /// </summary>
    void UpdateSelected()
    {
        CardUI.EdgeHighlight selectedIndicator = GetHighlightStyle();

        for (int i = 0; i < cardInfos.Count; i++)
        {
            CardUI.EdgeHighlight edgeFx = IsCardSelected(i) ? selectedIndicator : 0;
            cardInfos[i].cardUI.SetEdgeFxActive(edgeFx);
            if (!IsCardSelected(i))
            {
                cardInfos[i].cardUI.SetTooltipActive(false);
            }
            else if (mode == Mode.CardDuplication)
            {
                TextMeshProHelper.SetLocKey(selectionConfirmButtonLabel, duplicateActionKey);
            }
        }

        if (!IsAnyCardSelected())
        {
            soundManager.StopSfx(cardHighlightLoop);
            cardHighlightLoop.Handle = AudioHandle.INVALID_HANDLE;
        }
        else if (cardHighlightLoop.Handle == AudioHandle.INVALID_HANDLE)
        {
            cardHighlightLoop = soundManager.PlaySfx("UI_CardHoverLoop");
        }

        selectionConfirmRoot.gameObject.SetActive(IsAnyCardSelected());
        if (IsAnyCardSelected())
        {
            // Placed over the focused card, which AddSelectedIndex focuses before adding a card.
            selectionConfirmRoot.position = cardInfos[_focusedCardIndex].cardUI.transform.position;
        }

        // Upgrade previews show in upgrade and purify modes, and in effect selection when an
        // upgrade is attached.
        if (mode == Mode.ApplyUpgrade || mode == Mode.PurifyCard || (mode == Mode.CardEffectSelection && cardUpgradesToApply != null))
        {
            DisplayCardStatesWithUpgrade(mode == Mode.PurifyCard);
        }

        if (mode == Mode.SpellMergeSelection)
        {
            ApplyStateToCachedCards(clearUpgrades: true);
        }
    }

    void SetUpCancelButton(bool showCancel, Mode mode, int goldForSkip)
    {
        cancelButton.gameObject.SetActive(showCancel);
    }

    bool IsAnyCardSelected()
    {
        return _selectedIndices.Count > 0;
    }

    bool IsCardSelected(int index)
    {
        return _selectedIndices.Contains(index);
    }

    /// <summary>
    /// With nothing selected, all previews are cleared. Otherwise each selected card's applied
    /// state becomes an upgraded version: the first upgrade state builds it, the rest are applied
    /// on top, and additional upgrades are added only if all their filters accept the card.
    /// UpgradeStates is never empty here, since SetCardUpgradeDatas builds the holder only for a
    /// non-empty list.
    /// </summary>
    void DisplayCardStatesWithUpgrade(bool purify)
    {
        if (!IsAnyCardSelected())
        {
            ApplyStateToCachedCards(true);
            return;
        }

        List<CardUpgradeState> appliedUpgradeStates = null;

        for (int i = 0; i < cardInfos.Count; i++)
        {
            CardState targetCard = cardInfos[i].cardState;
            if (IsCardSelected(i) && cardUpgradesToApply != null)
            {
                CardData cardData = allGameData.FindCardData(targetCard.GetCardDataID());
                appliedUpgradeStates = new List<CardUpgradeState>(cardUpgradesToApply.UpgradeStates);
                CardState upgradedTargetCard = CardManager.GetUpgradedCardState(cardData, targetCard, cardUpgradesToApply.UpgradeStates[0], saveManager, allGameData, purify);
                for (int j = 1; j < cardUpgradesToApply.UpgradeStates.Count; ++j)
                {
                    upgradedTargetCard.ApplyPermanentUpgrade(cardUpgradesToApply.UpgradeStates[j], saveManager, true);
                }

                foreach (CardUpgradeState upgradeState in cardUpgradesToApply.AdditionalUpgradeStates)
                {
                    if (!upgradeState.GetFilters().Any(f => !f.FilterCard(targetCard, relicManager)))
                    {
                        appliedUpgradeStates.Add(upgradeState);
                        upgradedTargetCard.ApplyPermanentUpgrade(upgradeState, saveManager, true);
                    }
                }

                upgradedTargetCard.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(null);
                cardInfos[i].cardStateApplied = upgradedTargetCard;
            }
            else
            {
                cardInfos[i].cardStateApplied = targetCard;
            }
        }

        // appliedUpgradeStates reflects the last selected card processed; ApplyStateToCardUI
        // passes it only to selected cards.
        ApplyStateToCachedCards(false, appliedUpgradeStates);
    }

    /// <summary>
    /// Three passes run over the list, each walking backwards so RemoveAt is index-stable. The
    /// forced exclusion and the type filter remove cards, and survivors have their disabled reason
    /// reset. Full upgrade slots come next, then the masks. With leaveFilteredCards, a failing card
    /// is kept but disabled, not removed.
    /// </summary>
    void FilterCards(List<CardState> sourceCards, List<CardUpgradeMaskData> filters = null, bool leaveFilteredCards = false, CardState forceExcludeCard = null, bool allowSelectChampion = false)
    {
        for (int i = sourceCards.Count - 1; i >= 0; i--)
        {
            if (forceExcludeCard == sourceCards[i])
            {
                sourceCards.RemoveAt(i);
                cardAnimationDelayTween?.Kill(false);
            }
            else if (cardTypeFilter != CardType.Invalid && sourceCards[i].GetCardType() != cardTypeFilter)
            {
                sourceCards.RemoveAt(i);
            }
            else
            {
                sourceCards[i].CurrentDisabledReason = CardState.UpgradeDisabledReason.NONE;
            }
        }

        // Remove cards which have too many upgrades
        if (mode == Mode.ApplyUpgrade && !ignoreUpgradeLimit && rewardSource != GrantableRewardData.Source.Event)
        {
            for (int i = sourceCards.Count - 1; i >= 0; i--)
            {
                CardState card = sourceCards[i];
                // The pooled list goes back to the pool at the end of each iteration through the
                // using declaration.
                using var _ = GenericPools.GetList<IModifyCardUpgradeSlotCountRelicEffect>(out var upgradeSlotModificationEffects);
                int numExistingUpgrades = card.GetVisibleUpgradeCount(includeMainUpgrades: considerUpgradeType == UpgradeType.Default, includeRegionRunUpgrades: considerUpgradeType == UpgradeType.RegionRun);
                int upgradeSlots = considerUpgradeType == UpgradeType.Default ? allGameData.GetBalanceData().GetUpgradeSlots(card, relicManager?.GetRelicEffects(upgradeSlotModificationEffects), relicManager) : 1;

                if (numExistingUpgrades >= upgradeSlots)
                {
                    if (leaveFilteredCards)
                    {
                        card.CurrentDisabledReason = CardState.UpgradeDisabledReason.NoSlots;
                        continue;
                    }

                    sourceCards.RemoveAt(i);
                }
            }
        }

        if (filters == null)
        {
            return;
        }

        // Remove cards with filtering in mind
        for (int i = sourceCards.Count - 1; i >= 0; i--)
        {
            foreach (CardUpgradeMaskData filter in filters)
            {
                CardState card = sourceCards[i];
                if (!filter.FilterCard(card, relicManager))
                {
                    if (leaveFilteredCards)
                    {
                        if (allowSelectChampion || !card.IsChampionCard())
                        {
                            if (card.IsCurrentlyDisabled())
                            {
                                break;
                            }

                            if (filter.GetUpgradeDisabledReason() != CardState.UpgradeDisabledReason.NONE)
                            {
                                card.CurrentDisabledReason = filter.GetUpgradeDisabledReason();
                                break;
                            }

                            card.CurrentDisabledReason = CardState.UpgradeDisabledReason.NotEligible;
                            break;
                        }
                    }

                    sourceCards.RemoveAt(i);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Narrows the deck to the relic's card type, to cards whose spawn effects all spawn the given
    /// subtype, and to a base cost inside the inclusive range. For example, a range of 1 to 2 drops
    /// cards costing 0 or 3.
    /// </summary>
    private void FilterCardStatesByRelicEffect(List<CardState> cardStatesToFilter, List<CardUpgradeMaskData> filters)
    {
        if (relicEffectData.GetParamCardType() != CardType.Invalid)
        {
            cardStatesToFilter.RemoveAll(c => c.GetCardType() != relicEffectData.GetParamCardType());
        }

        if (!relicEffectData.GetParamCharacterSubtype().IsNone)
        {
            for (int i = cardStatesToFilter.Count - 1; i >= 0; --i)
            {
                foreach (CardEffectState cardEffectState in cardStatesToFilter[i].GetEffectStates())
                {
                    // A card is removed at the first failing spawn effect and its remaining
                    // effects are not checked.
                    if (cardEffectState.GetCardEffect() is CardEffectSpawnMonster && !cardEffectState.GetParamCharacterData().GetSubtypes().Contains(relicEffectData.GetParamCharacterSubtype()))
                    {
                        cardStatesToFilter.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        if (relicEffectData.GetUseIntRange())
        {
            cardStatesToFilter.RemoveAll(c => c.GetCostWithoutAnyModifications() < relicEffectData.GetParamMinInt() || c.GetCostWithoutAnyModifications() > relicEffectData.GetParamMaxInt());
        }
    }

    /// <summary>
    /// Scrolls only when there is more than one row. The row is index divided by columnCount in
    /// integer math, and row 0 becomes 0.25 when there are no instructions. For example, 10 cards
    /// in 4 columns have a last row of 2, so index 9 is row 2 and scrolls to the bottom.
    /// </summary>
    void ScrollToCard(int index)
    {
        if (Mathf.Ceil((float)cardInfos.Count / columnCount) - 1 > 0)
        {
            float targetRow = Mathf.Floor(index / columnCount);
            if (targetRow == 0 && !ModeHasInstructions())
            {
                targetRow = 0.25f;
            }

            ScrollToRow(targetRow, 0.25f);
        }
    }

    /// <summary>
    /// Maps the row onto 0..1 of the scroll range. ScrollRect's vertical normalized position is 1
    /// at the top, hence 1 minus the fraction. A zero duration jumps there; anything else tweens.
    /// </summary>
    void ScrollToRow(float targetRow, float duration)
    {
        float maxRow = Mathf.Ceil((float)cardInfos.Count / columnCount) - 1;
        if (maxRow > 0)
        {
            float normalizedRow = Mathf.Clamp01(targetRow / maxRow);
            if (Mathf.Approximately(duration, 0))
            {
                scrollRect.verticalNormalizedPosition = 1 - normalizedRow;
            }
            else
            {
                scrollRect.DOVerticalNormalizedPos(1 - normalizedRow, duration);
            }
        }
    }

    /// <summary>
    /// Modes whose upgrade, duplication or purify settings can come from a relic effect.
    /// </summary>
    bool ModeRequiresRelicData()
    {
        return mode is Mode.ApplyUpgrade or Mode.PurifyCard or Mode.CardDuplication or Mode.PurgeToExhaust;
    }

    /// <summary>
    /// PreselectedPurge is not listed, so Submit and Click do nothing there; its cards are chosen
    /// only by SelectPreselectedCards.
    /// </summary>
    bool ModeAllowsSelect()
    {
        return mode switch
        {
            Mode.Purge => true,
            Mode.ApplyUpgrade => true,
            Mode.PurifyCard => true,
            Mode.CardDuplication => true,
            Mode.PurgeToExhaust => true,
            Mode.CardEffectSelection => true,
            Mode.SpellMergeSelection => true,
            _ => false,
        };
    }

    /// <summary>
    /// Decides which managers CanInitialize waits for. CardEffectSelection is included because it
    /// reads battle piles through cardManager.
    /// </summary>
    bool ModeIsCombatCardPile()
    {
        return mode == Mode.DrawPile || mode == Mode.DiscardPile || mode == Mode.ExhaustedPile || mode == Mode.CardEffectSelection || mode == Mode.EatenPile;
    }

    bool ModeHasInstructions()
    {
        return ModeAllowsSelect() || mode == Mode.StartOfRunRandomShowcase;
    }

    /// <summary>
    /// Only for navigation input in selection modes; pointer input selects by clicking.
    /// </summary>
    bool ShouldSelectOnFocus()
    {
        return ModeAllowsSelect() && inputManager.currentInputModeUsesNavigation;
    }

    CardTooltipContainer.LoreTooltipSetting GetLoreTooltipSetting()
    {
        if (mode == Mode.ApplyUpgrade)
        {
            return CardTooltipContainer.LoreTooltipSetting.Never;
        }

        return CardTooltipContainer.LoreTooltipSetting.Preferences;
    }

    /// <summary>
    /// Reads the relic's first matching effect for the mode and takes from it the upgrades, copy
    /// settings and card filter. A missing relic is warned about except for ApplyUpgrade, which may
    /// get its upgrade straight from Params.
    /// </summary>
    private void SetupRelicDataModes()
    {
        if (relicData == null)
        {
            if (mode != Mode.ApplyUpgrade)
            {
                Log.Warning(LogGroups.Gameplay, $"DeckScreen SetMode called with mode {mode} but relicData is null");
            }

            return;
        }

        if (mode == Mode.ApplyUpgrade)
        {
            relicEffectData = relicData.GetFirstRelicEffectData<RelicEffectCardUpgrade>();
            if (relicEffectData != null)
            {
                CardUpgradeData upgradeData = relicEffectData.GetParamCardUpgradeData();
                if (upgradeData != null)
                {
                    // The pooled list is returned at the end of this scope; SetCardUpgradeDatas
                    // copies its items with AddRange before that.
                    using var _ = GenericPools.GetList<AdditionalUpgrade>(out List<AdditionalUpgrade> additionalUpgrades);
                    relicManager.GetAdditionalCardUpgrades(allGameManagers, additionalUpgrades);
                    SetCardUpgradeDatas(new[] { upgradeData }, additionalUpgrades);
                }
            }
            else
            {
                Log.Warning(LogGroups.Gameplay, $"DeckScreen SetMode called with mode {mode} but no 'RelicEffectCardUpgrade' was found!");
            }
        }

        if (mode == Mode.CardDuplication)
        {
            relicEffectData = relicData.GetFirstRelicEffectData<RelicEffectCardDuplicator>();
            if (relicEffectData != null)
            {
                numberOfCopies = relicEffectData.GetParamInt();
                removeOriginal = relicEffectData.GetParamBool();
                cardUpgradeMaskData = relicEffectData.GetParamCardFilter();
                SetCardUpgradeDatas(GetSingleItemListOrNull(relicEffectData.GetParamCardUpgradeData()), null);
            }
            else
            {
                Log.Warning(LogGroups.Gameplay, $"DeckScreen SetMode called with mode {mode} but no 'RelicEffectCardDuplicator' was found!");
            }
        }

        if (mode == Mode.PurifyCard)
        {
            relicEffectData = relicData.GetFirstRelicEffectData<RelicEffectPurify>();
            if (relicEffectData != null)
            {
                cardUpgradeMaskData = relicEffectData.GetParamCardFilter();
                SetCardUpgradeDatas(GetSingleItemListOrNull(relicEffectData.GetParamCardUpgradeData()), null);
            }
            else
            {
                Log.Warning(LogGroups.Gameplay, $"DeckScreen SetMode called with mode {mode} but no {nameof(RelicEffectPurify)} was found!");
            }
        }
    }

    /// <summary>
    /// A null item gives null, which makes SetCardUpgradeDatas leave cardUpgradesToApply null.
    /// </summary>
    private IReadOnlyList<T> GetSingleItemListOrNull<T>(T item)
    {
        IReadOnlyList<T> list = null;
        if (item != null)
        {
            list = new[] { item };
        }

        return list;
    }

    /// <summary>
    /// Always starts by clearing cardUpgradesToApply; a null or empty list leaves it null. Data
    /// lists and state lists are filled in the same order, and soul relics mark each state to keep
    /// existing traits. Additional upgrades are stored only when there is at least one main
    /// upgrade.
    /// </summary>
    void SetCardUpgradeDatas(IReadOnlyList<CardUpgradeData> setCardUpgradeDatas, IReadOnlyList<AdditionalUpgrade> setAdditionalCardUpgradeDatas)
    {
        cardUpgradesToApply = null;
        if (setCardUpgradeDatas is { Count: > 0 })
        {
            cardUpgradesToApply = new CardUpgradesToApply();
            cardUpgradesToApply.UpgradeDatas.AddRange(setCardUpgradeDatas);
            bool isSoulRelic = relicData is SoulData;
            foreach (CardUpgradeData cardUpgradeData in setCardUpgradeDatas)
            {
                CardUpgradeState cardUpgradeState = new CardUpgradeState();
                cardUpgradeState.Setup(cardUpgradeData, false);
                if (isSoulRelic)
                {
                    cardUpgradeState.SetAvoidClobberingExistingTraits(true);
                }

                cardUpgradesToApply.UpgradeStates.Add(cardUpgradeState);
            }

            if (setAdditionalCardUpgradeDatas != null)
            {
                cardUpgradesToApply.AdditionalUpgradeDatas.AddRange(setAdditionalCardUpgradeDatas);
                foreach (var setAdditionalCardUpgradeData in setAdditionalCardUpgradeDatas)
                {
                    CardUpgradeState cardUpgradeState = new CardUpgradeState();
                    cardUpgradeState.Setup(setAdditionalCardUpgradeData.cardUpgradeData, false);
                    if (isSoulRelic)
                    {
                        cardUpgradeState.SetAvoidClobberingExistingTraits(true);
                    }

                    cardUpgradesToApply.AdditionalUpgradeStates.Add(cardUpgradeState);
                }
            }
        }
    }

    public override void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
    {
        base.OnInputModeChanged(newDeviceID, previousDeviceID);

        // Under navigation input the confirm button is held in its hover look, since no pointer
        // hovers it.
        GameObjectUtil.OrNull(confirmButton)?.SetState(CoreInput.DeviceUsesNavigation(newDeviceID) ? GameUISelectableButton.State.Hover : GameUISelectableButton.State.Normal);

        zoomButton.SetActive(cardInfos.HasIndex(_focusedCardIndex));
    }

    private void AnalyticsTrackPurge(CardState cardState)
    {
        Analytics.Track(
            new LansaLix.Analytics.AnalyticsEvent.CardPurgeEvent(saveManager.GetCommonAnalyticsRunProperties())
            {
                stringSelected1 = cardState.GetID()
            }
        );
    }

    private void AnalyticsTrackCardUpgrade(CardState cardState, CardUpgradeData cardUpgradeData)
    {
        Analytics.Track(
            new LansaLix.Analytics.AnalyticsEvent.CardUpgradeEvent(saveManager.GetCommonAnalyticsRunProperties())
            {
                string1 = cardUpgradeData.GetID(),
                stringSelected1 = cardState.GetID()
            }
        );
    }

    private void AnalyticsTrackCardDuplication(CardState cardState)
    {
        Analytics.Track(
            new LansaLix.Analytics.AnalyticsEvent.CardDuplicationEvent(saveManager.GetCommonAnalyticsRunProperties())
            {
                stringSelected1 = cardState.GetID()
            }
        );
    }

    /// <summary>
    /// Nothing closes the screen while the cancel button is hidden. Otherwise the cancel button,
    /// any close input, or the discard-pile, HUD or deck control runs Cancel.
    /// </summary>
    bool TryCloseScreen(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (!cancelButton.gameObject.activeSelf)
        {
            return false;
        }

        bool stateChange = false;

        if (cancelButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) ||
            InputHelper.IsCloseInput(triggeredMappingID))
        {
            stateChange = true;
        }

        // Check keymaps that allow closing the deck screen
        else
        {
            switch (triggeredMappingID)
            {
                case InputManager.Controls.DiscardPile: // L trigger
                case InputManager.Controls.AccessHud: // Y 
                case InputManager.Controls.Deck: // R Trigger
                    stateChange = true;
                    break;
            }
        }

        if (stateChange)
        {
            Cancel();
        }

        return stateChange;
    }

    /// <summary>
    /// Always reports input as handled. Checks run in order: the animation lock, closing the sort
    /// dropdown, closing the screen, and input to the dropdown. Scroll, deselect and preview
    /// controls follow, keyed by triggeredMappingID, and then submit, click and pointer events
    /// keyed by the mapping's own id.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (waitingForAnimation)
        {
            return true;
        }

        if (sortDropdown.TryClose(mapping, triggeredUI))
        {
            return true;
        }

        if (TryCloseScreen(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (sortDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.ScrollUp:
            {
                var pos = cardGrid.transform.localPosition;
                pos.y -= 400;
                cardGrid.transform.localPosition = pos;
                break;
            }
            case InputManager.Controls.ScrollDown:
            {
                var pos = cardGrid.transform.localPosition;
                pos.y += 400;
                cardGrid.transform.localPosition = pos;
                break;
            }
            case InputManager.Controls.Deselect:
            {
                ClearSelectedIndices();
                break;
            }
            case InputManager.Controls.ShowCardPreview:
            {
                if (cardInfos.HasIndex(_focusedCardIndex))
                {
                    // Opens the details screen for the focused card and drops focus, so the card
                    // is not left lifted behind it.
                    screenManager.ShowScreen(ScreenName.CardDetails, screen =>
                    {
                        if (screen is CardDetailsScreen detailScreen)
                        {
                            detailScreen.ShowCard(cardInfos[_focusedCardIndex].cardUI.GetCardState());
                        }

                        ResetFocusedCard();
                    });
                }

                break;
            }
        }

        switch ((InputManager.Controls)mapping.GetID())
        {
            case InputManager.Controls.Submit:
            {
                // The first Submit selects the focused card and the next one confirms it; held
                // input is ignored.
                if (ModeAllowsSelect() && triggeredUI != null && mapping.IsNotHeld())
                {
                    if (IsAnyCardSelected())
                    {
                        ConfirmSelectedCard();
                    }
                    else if (cardInfos.HasIndex(_focusedCardIndex))
                    {
                        AddSelectedIndex(_focusedCardIndex);
                    }
                }

                break;
            }
            // Clicking the confirm button confirms; clicking a selected card deselects it. For
            // example, with numCardsSelectable 3, two cards selected and remainingUses 1, clicking
            // a third card adds it; with remainingUses 0 it is not added.
            case InputManager.Controls.Clicked:
            {
                if (ModeAllowsSelect() && triggeredUI != null && mapping.IsNotHeld())
                {
                    if (triggeredUI.IsGameUIComponent(confirmButton) && IsAnyCardSelected())
                    {
                        ConfirmSelectedCard();
                    }
                    else if (triggeredUI.GetUISubComponent<CardUI>() is var cardUI && cardUI != null)
                    {
                        int i = FindCardInfoIndex(cardUI);
                        if (i >= 0)
                        {
                            if (_selectedIndices.Contains(i))
                            {
                                RemoveSelectedIndex(i);
                            }
                            else
                            {
                                if (numCardsSelectable == 1)
                                {
                                    ClearSelectedIndices();
                                }

                                if (numCardsSelectable > _selectedIndices.Count && remainingUses > 0)
                                {
                                    AddSelectedIndex(i);
                                }
                            }
                        }
                    }
                }

                break;
            }
            // Hover focuses a card only when it differs from the current focus, so the highlight
            // sound plays once per new card.
            case InputManager.Controls.PointerEnter:
            {
                CardUI cardUI = triggeredUI.GetUISubComponent<CardUI>();
                int i = FindCardInfoIndex(cardUI);
                if (i >= 0 && i != GetFocusedCard())
                {
                    HandleCardFocusInput(i);
                    SoundManager.PlaySfxSignal.Dispatch("UI_HighlightVeryLight");
                }

                break;
            }
            case InputManager.Controls.PointerExit:
            {
                if (triggeredUI.GetUISubComponent<CardUI>() != null)
                {
                    // Pointer exit drops focus when the mapping has an input type or the mode
                    // allows selection.
                    if (mapping.inputTypeID != InputType.None || ModeAllowsSelect())
                    {
                        ResetFocusedCard();
                    }
                }

                break;
            }
        }

        return true;
    }

    private void HandleUIScaleModeSettingsChangedSignal(PreferencesManager.UIScaleMode obj)
    {
        UpdateCardTooltipSides();
    }

    private void HandleScreenSettingsChangedSignal(GraphicsSettingsManager.ScreenSettings obj)
    {
        UpdateCardTooltipSides();
    }

    private delegate void CardActionCallback(int index);

    public delegate void CardChosenDelegate(GrantResult grantResult);

    public delegate bool FilterCardStateDelegate(CardState cardState);

    public delegate void CardStateChosenDelegate(CardState chosenCardState);

    /// <summary>
    /// defaultFilters stores Mode values through Unity serialization, which keeps enums as
    /// integers, so reordering these members changes which mode existing entries refer to.
    /// </summary>
    public enum Mode
    {
        None,
        Deck,
        Purge,
        DrawPile,
        DiscardPile,
        ExhaustedPile,
        ApplyUpgrade,
        CardDuplication,
        PurgeToExhaust,
        CardEffectSelection,
        StartOfRunRandomShowcase,
        EatenPile,
        SpellMergeSelection,
        PreselectedPurge,
        PurifyCard,
    };

    public enum UpgradeType
    {
        Default,
        RegionRun,
    }

    /// <summary>
    /// cardState is the card itself; cardStateApplied is what gets drawn, either the same card or
    /// an upgrade preview. purged pushes the entry to the end on the next sort. replayId stays
    /// DefaultSortingIndexUninitialized until InitCardReplayIds runs.
    /// </summary>
    public sealed class CardInfo
    {
        public CardState cardState;
        public CardState cardStateApplied;
        public CardUI cardUI;
        public bool purged;
        public int replayId;
        public bool isDoneAnimatingIn;

        public const int DefaultSortingIndexUninitialized = 255;
        public const int DefaultSortingIndexCardNotFound = 254;

        public CardInfo(CardState setCardState, CardUI setCardUI)
        {
            cardState = setCardState;
            cardStateApplied = setCardState;
            cardUI = setCardUI;
            purged = false;
            replayId = DefaultSortingIndexUninitialized;
            isDoneAnimatingIn = false;
        }
    }

    /// <summary>
    /// Settings for one opening. Fields with initializers give the defaults: draw-pile targeting,
    /// no type filter, cancel shown, one use and one selectable card. preselectedCards starts as an
    /// empty list, so Initialize checks its count and not just null.
    /// </summary>
    public class Params
    {
        public Mode mode;
        public TargetMode targetMode = TargetMode.DrawPile;
        public RelicData relicData;
        public RewardState sourceRewardState;
        public CardUpgradeMaskData cardUpgradeMaskData;
        public CardType cardTypeFilter = CardType.Invalid;
        public CardState forceExcludeCard;
        public FilterCardStateDelegate filterFunc;
        public bool allowSelectChampion;
        public bool ignoreDefaultFilters;
        public bool showCancel = true;
        public CardUpgradeData cardUpgradeData;
        public List<CardData> cardDatas;
        public GrantableRewardData.Source rewardSource;
        public int confirmCost;
        public int goldForSkip;
        public int numCardsSelectable = 1;
        public int totalUses = 1;
        public int remainingUses = 1;
        public int numDeckScreensNeededAfterThis;
        public List<CardState> preselectedCards = new();
        public string titleKey;
        public string instructionsKey;
        public string overrideActionKey;
        public string overrideInstructionContent;
        public bool ignoreUpgradeLimit;
        public bool excludeFilteredOutCards;
        public bool includeTemporaryCardsInBattle;
        public UpgradeType considerUpgradeType;
        public bool suppressWritingToReplay;
    }
    
    /// <summary>
    /// An extra upgrade applied only to cards its filters accept, with the relic effect that
    /// announces it when it triggers.
    /// </summary>
    public struct AdditionalUpgrade
    {
        public CardUpgradeData cardUpgradeData;
        public IRelicEffect relicEffect;
        
        public AdditionalUpgrade(CardUpgradeData setCardUpgradeData, IRelicEffect setRelicEffect = null)
        {
            cardUpgradeData = setCardUpgradeData;
            relicEffect = setRelicEffect;
        }
    }

    [Serializable]
    class ModeToMaskList : ReorderableArray<ModeToMask>
    {
    }

    [Serializable]
    struct ModeToMask
    {
        public Mode mode;
        public List<CardUpgradeMaskData> masks;
    }

    [Serializable]
    sealed class SortOption
    {
        public SortOrder sortOrder;
        [LocalizedTextKey] public string labelKey = string.Empty;
    }

    /// <summary>
    /// SortOption entries store these values through Unity serialization as integers, so their
    /// order must stay aligned with those entries.
    /// </summary>
    public enum SortOrder
    {
        Default,
        Name,
        CardType,
        EmberCost,
        Upgrades,
        Rarity,
    };

    /// <summary>
    /// Parallel lists: each state in UpgradeStates and AdditionalUpgradeStates was set up from the
    /// entry at the same position in the matching data list.
    /// </summary>
    class CardUpgradesToApply
    {
        public readonly List<CardUpgradeData> UpgradeDatas = new List<CardUpgradeData>();
        public readonly List<CardUpgradeState> UpgradeStates = new List<CardUpgradeState>();
        public readonly List<AdditionalUpgrade> AdditionalUpgradeDatas = new List<AdditionalUpgrade>();
        public readonly List<CardUpgradeState> AdditionalUpgradeStates = new List<CardUpgradeState>();
    }
}
