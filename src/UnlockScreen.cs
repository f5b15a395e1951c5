/*
 * Runs a full-screen sequence that shows the player's unlocks one item at a time: cards, relics,
 * features, card masteries, frames and cosmetics. The caller passes a list to SetUnlockedItems,
 * which first loads any card assets needed. The screen then initializes, fades in its overlay and
 * steps through the list with currentIndex. Each step fills the widgets from one UnlockDisplayData
 * and plays a tween sequence. Pressing the collect button plays the out-tween, which advances to
 * the next item and closes the screen after the last one. The static builders turn clan level-ups
 * and saved feature unlocks into the display items this screen consumes.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class UnlockScreen : UIScreen
{
    /// <summary>
    /// Chooses which localized header key SetUnlockContent uses, and is part of the header
    /// comparison that decides whether the header animates between items.
    /// </summary>
    public enum UnlockSource
    {
        /// <summary>
        /// Matches no case in SetUnlockContent, so the header text stays null for such items.
        /// </summary>
        NONE,
        ClanLevelUp,
        CovenantUnlocked,
        ChallengeLevelUp,
        NewClan,
        CardMastery,
        FeatureUnlocked,
        MasteryCardFrameUnlocked,
        PyreHeartUnlocked,
        TrainCosmeticUnlocked,
        RoomCosmeticUnlocked,
    }

    /// <summary>
    /// One screen's worth of unlock content; any combination of the optional fields may be set, and
    /// the widgets for unset fields are cleared or hidden by SetUnlockContent.
    /// </summary>
    [Serializable]
    public class UnlockDisplayData
    {
        public UnlockSource source;
        public string headerTextContent;
        public Sprite headerIcon;
        /// <summary>
        /// Values of zero or below hide the class level meter; the default of -1 keeps it hidden
        /// unless a builder sets a level.
        /// </summary>
        public int headerLevel = -1;
        public string instructions;
        public CardData unlockedCardData;
        public RelicData unlockedRelicData;
        /// <summary>
        /// Drives UnlockDetailsUI for non-card features such as new clans, covenants, pyre hearts
        /// and cosmetics.
        /// </summary>
        public UnlockDetailsUI.Data unlockedFeatureData;
        /// <summary>
        /// Filled only by GetFeatureUnlockItems, which merges every card mastery unlock into this
        /// one list.
        /// </summary>
        public List<CardData> masteredCardDatas;
        /// <summary>
        /// NONE means no tutorial dialog follows this item's in-sequence.
        /// </summary>
        public OneTimeMessage tryShowMessage = OneTimeMessage.NONE;
        public MasteryFrameType masteryFrameType = MasteryFrameType.None;

        /// <summary>
        /// Compares source, header text and icon reference, but not the level; a null other (no
        /// neighbour) counts as different, so the first item always animates its header in.
        /// </summary>
        public bool HasDifferentHeader(UnlockDisplayData other)
        {
            if (other == null)
            {
                return true;
            }

            return source != other.source ||
                   headerTextContent != other.headerTextContent ||
                   headerIcon != other.headerIcon;
        }

        /// <summary>
        /// Kept separate from the header check so that items under the same clan header can still
        /// replay the meter tween when the level changes.
        /// </summary>
        public bool HasDifferentLevel(UnlockDisplayData other)
        {
            if (other == null)
            {
                return true;
            }

            return headerLevel != other.headerLevel;
        }
    }

    /// <summary>
    /// Optional; Initialize and Close fall back to acting immediately when it is not assigned.
    /// </summary>
    [SerializeField]
    private FaderUI overlay = null;

    [SerializeField]
    private CanvasGroup headerCanvasGroup = null;

    [SerializeField]
    private TMP_Text headerLabel = null;

    [SerializeField]
    private GameObject clanIconRoot = null;

    [SerializeField]
    private Image clanIcon = null;

    [SerializeField]
    private ClassLevelMeterUI classLevelMeter = null;

    [SerializeField]
    private TMP_Text unlockedLabel = null;

    [SerializeField]
    private TMP_Text instructionsLabel = null;

    [Space]
    [SerializeField]
    private CanvasGroup contentCanvasGroup = null;

    /// <summary>
    /// Made non-interactable while items tween in or out so that cards cannot be hovered or zoomed
    /// mid-animation, while the collect button stays outside this group.
    /// </summary>
    [SerializeField]
    private CanvasGroup contentExceptButtonCanvasGroup = null;
    
    [SerializeField]
    private RewardDetailsUI rewardDetailsUI = null;

    [SerializeField]
    private UnlockDetailsUI unlockDetailsUI = null;

    [SerializeField]
    private CardMasteryUI cardMasteryUI = null;

    [SerializeField]
    private CardFramePreviewUI cardFrameUI = null;

    [SerializeField]
    private GameUISelectableButton collectButton = null;

    /// <summary>
    /// Shows the position of the current item within the list, refreshed on each step.
    /// </summary>
    [SerializeField]
    private ProgressDisplay progressDisplay = null;

    [SerializeField]
    private TooltipHoverComponent cardTooltipHelper = null;

    /// <summary>
    /// Shown only for non-mouse input while a card is hovered, as a prompt for the card-preview
    /// control.
    /// </summary>
    [SerializeField]
    private GameObject zoomButton = null;

    [Space]
    [SerializeField]
    private float tweenDuration;

    [SerializeField]
    [LocalizedTextKey]
    private string featureUnlockedKey;

    [SerializeField]
    [LocalizedTextKey]
    private string clanLevelUpFormatKey;

    [SerializeField]
    [LocalizedTextKey]
    private string newClanUnlockedKey;

    [SerializeField]
    [LocalizedTextKey]
    private string challengeLevelUpKey;
    
    [SerializeField]
    [LocalizedTextKey]
    private string covenantUnlockedKey;

    [SerializeField]
    [LocalizedTextKey]
    private string cardMasteryKey;

    [SerializeField]
    [LocalizedTextKey]
    private string masteryCardFrameUnlockedKey;

    [SerializeField]
    [LocalizedTextKey]
    private string pyreHeartUnlockedKey;

    [SerializeField]
    [LocalizedTextKey]
    private string trainUnlockedKey;

    [SerializeField]
    [LocalizedTextKey]
    private string roomUnlockedKey;

    /// <summary>
    /// Searched by sprite name in SetUnlockContent to swap a header icon for a larger variant.
    /// </summary>
    [SerializeField]
    private List<Sprite> largeHeaderIcons = null;

    private SaveManager saveManager;
    private MetagameSaveData metagameSave;
    /// <summary>
    /// Holds the caller's list reference itself, so ResetData's Clear in Close empties that same
    /// list.
    /// </summary>
    private List<UnlockDisplayData> unlockedItems = new List<UnlockDisplayData>();
    /// <summary>
    /// -1 means nothing has been shown; ShowNextUnlock increments before use, so the first item is
    /// index 0.
    /// </summary>
    private int currentIndex = -1;
    /// <summary>
    /// Set by LoadAssets and required by CanInitialize; reset on Close so a reused screen waits for
    /// its next load.
    /// </summary>
    private bool areAssetsLoaded;
    /// <summary>
    /// The in-flight in or out sequence; KillTweens stops it before a new one is built.
    /// </summary>
    private Sequence sequence;
    /// <summary>
    /// The card last hovered, used by the card-preview input; cleared on pointer exit, after the
    /// preview opens and whenever the zoom state resets.
    /// </summary>
    private CardUI currentlySelectedCardUI;

    /// <summary>
    /// Index lookups around the current item; at either end of the list they may yield null, which
    /// HasDifferentHeader, HasDifferentLevel and the log in DoAnimateOut allow for.
    /// </summary>
    private UnlockDisplayData currentItem => unlockedItems.GetValueOrDefault(currentIndex);
    private UnlockDisplayData previousItem => unlockedItems.GetValueOrDefault(currentIndex - 1);
    private UnlockDisplayData nextItem => unlockedItems.GetValueOrDefault(currentIndex + 1);
    
    public override ScreenName GetScreenName() => ScreenName.Unlock;
    public override Hud.State GetHudState() => Hud.State.NONE;
    public override IGameUIComponent GetDefaultGameUISelectable() => collectButton;

    protected override void Start()
    {
        base.Start();

        // Subscribed here and removed in OnDestroy so the screen stops reacting to input mode
        // changes once it is destroyed.
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Stops any running sequence so its callbacks, such as ShowNextUnlock, cannot fire on a
        // destroyed screen.
        KillTweens();

        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);

        // The metagame save is cached as soon as the save manager is provided, since CanInitialize
        // depends on that provider.
        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            metagameSave = saveManager.GetMetagameSave();
        }

        if (newProvider is StatusEffectManager statusEffectManager)
		{
            rewardDetailsUI.SetStatusEffectManager( statusEffectManager );
        }
    }

    /// <summary>
    /// Entry point for callers: stores the list, then initialization is attempted only after the
    /// card assets are ready.
    /// </summary>
    public void SetUnlockedItems(List<UnlockDisplayData> unlockedItems)
    {
        this.unlockedItems = unlockedItems;
        
        LoadAssets(() => TryInitialize());
    }

    /// <summary>
    /// All four conditions must hold; an empty list never initializes, which guarantees index 0 is
    /// valid on the first ShowNextUnlock.
    /// </summary>
    protected override bool CanInitialize()
    {
        return base.CanInitialize() &&
               saveManager != null && 
               unlockedItems.Count > 0 && 
               areAssetsLoaded;
    }

    protected override void Initialize()
    {
        base.Initialize();

        // Starts with the header, content and button invisible so nothing flashes before the first
        // item's tween sequence runs.
        HideContent();

        if (overlay)
        {
            // The first item is shown only once the overlay has finished fading in.
            overlay.FadeOn().OnComplete(ShowNextUnlock);
        }
        else
        {
            ShowNextUnlock();
        }
    }

    public override void Close()
    {
        // Data is cleared before the overlay fade, so ShowNextUnlock must not run again for this
        // list after Close.
        ResetData();

        collectButton.gameObject.SetActive(false);

        rewardDetailsUI.Clear();
        unlockDetailsUI.Clear();
        cardMasteryUI.Clear();
        ClearZoom();

        if (overlay)
        {
            // base.Close is deferred until the fade completes so the overlay stays visible while
            // it fades out.
            overlay.FadeOff().OnComplete(base.Close);
        }
        else
        {
            base.Close();
        }
    }
    
    private void HideContent()
    {
        headerCanvasGroup.alpha = 0f;
        contentCanvasGroup.alpha = 0f;
        collectButton.gameObject.SetActive(false);
    }

    private void ResetData()
    {
        unlockedItems.Clear();
        currentIndex = -1;
        areAssetsLoaded = false;
    }

    private void ClearZoom()
    {
        currentlySelectedCardUI = null;
        zoomButton.SetActive(false);
    }

    private void KillTweens()
    {
        // Each widget that any sequence animates is killed individually as well, so stray tweens
        // from an interrupted sequence cannot keep changing scale or alpha.
        sequence?.Kill();
        headerCanvasGroup.transform.DOKill();
        classLevelMeter.transform.DOKill();
        unlockedLabel.DOKill();
        rewardDetailsUI.RewardContainer.DOKill();
        unlockDetailsUI.ImageRoot.DOKill();
        collectButton.transform.DOKill();
        headerCanvasGroup.DOKill();
        contentCanvasGroup.DOKill();
    }

    public override void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
    {
        base.OnInputModeChanged(newDeviceID, previousDeviceID);

        // Only hides the zoom prompt; for other devices it reappears on the next PointerEnter over
        // a card.
        if (InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse)
        {
            zoomButton.SetActive(false);
        }
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Settings input takes priority over everything on this screen.
        if (screenManager.TryHandleSettingsInput(triggeredMappingID))
        {
            return true;
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
            {
                // Any hovered component that contains a CardUI becomes the selection, with the
                // examine cursor as feedback.
                var cardUI = triggeredUI.GetUISubComponent<CardUI>();
                var isCard = cardUI != null;
                if (isCard)
                {
                    currentlySelectedCardUI = cardUI;
                    InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
                }

                zoomButton.SetActive(isCard && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
                
                return true;
            }
            case InputManager.Controls.PointerExit:
            {
                // Exits caused by motion-type input are ignored, so the selected card survives
                // those events and stays available to ShowCardPreview.
                if (mapping.inputTypeID != InputType.Motion)
                {
                    currentlySelectedCardUI = null;
                    InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
                }

                return true;
            }
            case InputManager.Controls.ShowCardPreview:
            {
                if (currentlySelectedCardUI != null)
                {
                    // The card state is read inside the callback once CardDetails is shown, and
                    // the selection and tooltip focus are cleared afterwards.
                    screenManager.ShowScreen(ScreenName.CardDetails,
                        screen =>
                        {
                            (screen as CardDetailsScreen)?.ShowCard(currentlySelectedCardUI.GetCardState());
                            currentlySelectedCardUI = null;
                            cardTooltipHelper.ResetFocusedUI();
                        });

                    return true;
                }

                // Without a selected card the preview input falls through to the click and tooltip
                // handling below.
                break;
            }
        }

        // Only a click on the collect button advances the sequence; DoAnimateOut hides that button
        // at once, so repeated clicks cannot queue further steps.
        if (InputHelper.IsClickInput(triggeredMappingID, mapping) &&
            triggeredUI != null &&
            triggeredUI.IsGameUIComponent(collectButton))
        {
            SoundManager.PlayButtonActivatedSfxSignal.Dispatch(collectButton);
            DoAnimateOut();
            return true;
        }

        cardTooltipHelper.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);

        // Every path returns true, so this screen consumes all input while it is open.
        return true;
    }

    private void ShowNextUnlock()
    {
        // The index advances before the end check, so after the last item it equals the count and
        // the screen closes.
        currentIndex++;

        if (currentIndex == 0)
        {
            // The stinger plays once per list, on the first item only.
            soundManager.PlaySfx("Unlock_Stinger", LansaLix.Audio.AudioSfxPriority.Normal);
        }

        if (currentIndex >= unlockedItems.Count)
        {
            Close();
            return;
        }

        RefreshProgressDisplay();

        SetUnlockContent(currentItem);

        DoUnlockSequence();
    }

    private void SetUnlockContent(UnlockDisplayData data)
    {
        string header = null;

        // Every source except NONE maps to one serialized localization key; the string is
        // localized at display time.
        switch (data.source)
        {
            case UnlockSource.ClanLevelUp:
                header = clanLevelUpFormatKey.Localize();
                break;
            case UnlockSource.NewClan:
                header = newClanUnlockedKey.Localize();
                break;
            case UnlockSource.CovenantUnlocked:
                header = covenantUnlockedKey.Localize();
                break;
            case UnlockSource.ChallengeLevelUp:
                header = challengeLevelUpKey.Localize();
                break;
            case UnlockSource.CardMastery:
                header = cardMasteryKey.Localize();
                break;
            case UnlockSource.FeatureUnlocked:
                header = featureUnlockedKey.Localize();
                break;
            case UnlockSource.MasteryCardFrameUnlocked:
                header = masteryCardFrameUnlockedKey.Localize();
                break;
            case UnlockSource.PyreHeartUnlocked:
                header = pyreHeartUnlockedKey.Localize();
                break;
            case UnlockSource.TrainCosmeticUnlocked:
                header = trainUnlockedKey.Localize();
                break;
            case UnlockSource.RoomCosmeticUnlocked:
                header = roomUnlockedKey.Localize();
                break;
        }

        if (!string.IsNullOrEmpty(data.headerTextContent))
        {
            // The localized header is used as a format string with the item text as its argument.
            // For ClanLevelUp that argument is the clan title. Items with empty text show the
            // localized string unformatted.
            header = string.Format(header, data.headerTextContent);
        }

        headerLabel.SetTextSafe(header);

        instructionsLabel.SetTextSafe(data.instructions);

        // The icon root's active state drives the check below, so a null headerIcon skips the
        // lookup and leaves the previous sprite unused.
        clanIconRoot.SetActive(data.headerIcon != null);
        if (clanIconRoot.activeSelf)
        {
            clanIcon.sprite = data.headerIcon;

            // If we have a large icon available that is named the same, use that instead
            foreach (Sprite icon in largeHeaderIcons)
            {
                if (icon.name == data.headerIcon.name)
                {
                    clanIcon.sprite = icon;
                    break;
                }
            }
        }

        // With the default headerLevel of -1, or 0, the meter stays hidden and ShowXp is skipped.
        classLevelMeter.gameObject.SetActive(data.headerLevel > 0);
        if (classLevelMeter.gameObject.activeSelf)
        {
            // The level and the balance data are passed, with 0 and true as the remaining
            // arguments.
            classLevelMeter.ShowXp(data.headerLevel, 0, true, saveManager.GetBalanceData());
        }

        // Every detail widget is set on every step, even when its data is null, so content from
        // the previous item does not stay behind.
        rewardDetailsUI.SetCardOrRelic(data.unlockedCardData, data.unlockedRelicData, saveManager);
        unlockDetailsUI.Set(data.unlockedFeatureData);
        cardMasteryUI.Set(data.masteredCardDatas, saveManager);
        cardFrameUI.Set(data.masteryFrameType, true);

        // The "unlocked" label appears only for card or relic rewards.
        unlockedLabel.gameObject.SetActive(data.unlockedCardData != null || data.unlockedRelicData != null);
    }

    private void DoUnlockSequence()
    {
        // Resets the zoom state and stops the previous sequence before a new one is built, since
        // an earlier out-sequence ends by calling into this method.
        ClearZoom();

        KillTweens();

        sequence = DOTween.Sequence();

        // Compares with the previous item, so consecutive items under one header keep the header
        // on screen without replaying its tween.
        var hasDifferentHeader = currentItem.HasDifferentHeader(previousItem);
        // A header change forces the level tween too. For example, a new clan shows its meter
        // growing even if its level equals the previous item's.
        var hasDifferentLevel = hasDifferentHeader || currentItem.HasDifferentLevel(previousItem);

        // Both groups go fully opaque at once; visibility during the in-tween comes from the scale
        // tweens, and DoAnimateOut left the content group at alpha 0.
        headerCanvasGroup.alpha = 1f;
        contentCanvasGroup.alpha = 1f;
        
        // With a tweenDuration of 0.4, the header grows for 0.6 seconds and the unlocked label
        // fade is inserted at the 0.6 second mark, lasting 0.4.
        float headerDelay = tweenDuration * 1.5f;

        // Content stays non-interactable until the callback near the end of this sequence runs.
        contentExceptButtonCanvasGroup.interactable = false;

        if (hasDifferentHeader)
        {
            // The header scale is reset before it grows back to 1, so only a changed header is
            // visibly rebuilt.
            headerCanvasGroup.transform.SetScale(0f, 0.9f);
            sequence.Append(headerCanvasGroup.transform.DOScale(1f, headerDelay).SetEase(Ease.OutBack));
        }

        // Appended after the header tween, so the meter starts growing once the header has
        // finished.
        if (hasDifferentLevel && classLevelMeter.gameObject.activeSelf)
        {
            classLevelMeter.transform.SetScale(0f, 0f);
            sequence.Append(classLevelMeter.transform.DOScale(1f, tweenDuration * 1.5f).SetEase(Ease.OutBack));
        }

        if (hasDifferentHeader)
        {
            unlockedLabel.alpha = 0f;
            // Insert places the fade at an absolute time rather than after the last appended
            // tween, so it starts when the header scale ends even if the meter tween comes before
            // it in the sequence.
            sequence.Insert(headerDelay, unlockedLabel.DOFade(1f, tweenDuration));
        }

        // Don't do a default buttons content sequence, because it breaks the ordering of the button on the stack.
        // The back button is hijacked to trigger the "press" _before_ the button is in a good state to be pressed.
        collectButton.gameObject.SetActive(true);
        sequence.Append(TweenInTransform(collectButton.transform));

        // Each active detail widget adds its own in-tween to the sequence after the button tween
        // has been appended; its timing is defined by that widget.
        if (rewardDetailsUI.gameObject.activeSelf)
        {
            rewardDetailsUI.JoinTweenInToSequence(sequence, tweenDuration);
        }

        if (unlockDetailsUI.gameObject.activeSelf)
        {
            unlockDetailsUI.ResetImageRootPosition();
            unlockDetailsUI.JoinTweenInToSequence(sequence, tweenDuration);
        }

        if (cardMasteryUI.gameObject.activeSelf)
        {
            cardMasteryUI.JoinTweenInToSequence(sequence, tweenDuration);
        }

        if (cardFrameUI.gameObject.activeSelf)
        {
            cardFrameUI.JoinTweenInToSequence(sequence, tweenDuration);
        }

        // Interaction returns only after all tweens above have played.
        sequence.AppendCallback(() => contentExceptButtonCanvasGroup.interactable = true);

        // The unseen check runs when the sequence is built, and the dialog opens only after the
        // content is fully in.
        if (currentItem.tryShowMessage != OneTimeMessage.NONE && !saveManager.HasSeenOneTimeMessage(currentItem.tryShowMessage))
        {
            sequence.AppendCallback(() => ShowTutorialMessage(currentItem.tryShowMessage));
        }
    }

    private void DoAnimateOut()
    {
        // Clears the zoom and kills the in-sequence, so a click during the in-tween cuts it short
        // and starts the out-tween immediately.
        ClearZoom();

        KillTweens();

        sequence = DOTween.Sequence();
        
        collectButton.gameObject.SetActive(false);
        // Content is locked while it fades out, then unlocked by the callback before the next item
        // loads.
        contentExceptButtonCanvasGroup.interactable = false;
        sequence.Append(contentCanvasGroup.DOFade(0f, tweenDuration));

        if (rewardDetailsUI.gameObject.activeSelf)
        {
            // Rewards and the frame shrink while the content fades, and all run for the same
            // duration.
            sequence.Join(rewardDetailsUI.RewardContainer.DOScale(0f, tweenDuration));
        }

        if (cardMasteryUI.gameObject.activeSelf)
        {
            cardMasteryUI.JoinTweenOutToSequence(sequence, tweenDuration);
        }

        if (cardFrameUI.gameObject.activeSelf)
        {
            sequence.Join(cardFrameUI.transform.DOScale(new Vector2(0f, 1f), tweenDuration));
        }

        Log.Info(LogGroups.UI, $"Currently showing unlock item " +
                      $"source: {(currentItem != null ? currentItem.source.ToString() : "item is null")}, " +
                      $"currentIndex: {currentIndex}, item count: {unlockedItems.Count}");

        // The header fades only when the next item's header differs; at the last item nextItem is
        // null, which counts as different, so the header fades before Close.
        if (currentItem.HasDifferentHeader(nextItem))
        {
            Log.Info(LogGroups.UI, "Next item source: " + (nextItem != null ? nextItem.source.ToString() : "item is null"));
            sequence.Join(headerCanvasGroup.DOFade(0f, tweenDuration));
        }
        
        sequence.AppendCallback(() => contentExceptButtonCanvasGroup.interactable = true);
        // Runs last, so the next item is filled in only after the out-tween ends, or the screen
        // closes when no items remain.
        sequence.AppendCallback(ShowNextUnlock);
    }

    private void RefreshProgressDisplay()
    {
        // Passes the zero-based index and the total count.
        progressDisplay.Set(currentIndex, unlockedItems.Count);
    }

    private Tween TweenInTransform(Transform transform)
    {
        // Kills tweens on the transform and resets its scale to zero, so repeated calls restart
        // from the same state.
        transform.DOKill();
        transform.SetScale(0f, 0f);
        return transform.DOScale(1f, tweenDuration).SetEase(Ease.OutBack);
    }

    /// <summary>
    /// Locks the collect button while the dialog is open and unlocks it from the dialog's close
    /// callback.
    /// </summary>
    private void ShowTutorialMessage(OneTimeMessage message)
    {
        if (collectButton)
        {
            collectButton.interactable = false;
        }

        screenManager.ShowDialog(new Dialog.Data()
        {
            content = OneTimeMessageUtil.GetLocalizedText(message),
            anchor = Dialog.Anchor.Top,
            showOverlay = false,
            callbackClose = (_) =>
            {
                if (collectButton)
                {
                    collectButton.interactable = true;
                }
            }
        });

        // Marked complete as soon as the dialog is shown, so the message is not offered again even
        // if it is closed at once.
        saveManager.MarkOneTimeMessageComplete(message);
    }

    /// <summary>
    /// Fills exactly one of the card or relic fields; all items from one level-up share the same
    /// header, so the header animates only for the first of them.
    /// </summary>
    private static UnlockDisplayData GetUnlockedCardOrRelicForClan(ClassData classData, int level, CardData card, RelicData relic)
    {
        return new UnlockDisplayData()
        {
            source = UnlockSource.ClanLevelUp,
            headerTextContent = classData.GetTitle(),
            headerIcon = classData.GetIconLarge(),
            headerLevel = level,
            unlockedCardData = card,
            unlockedRelicData = relic,
        };
    }

    /// <summary>
    /// Builds level-up items in a fixed order: cards first, then relics, then the alternate
    /// champion when this level is the configured unlock level.
    /// </summary>
    public static List<UnlockDisplayData> GetClanLevelUpUnlockItems(SaveManager saveManager, ClassData classData, int newLevel)
    {
        var unlockItems = new List<UnlockDisplayData>();

        var allGameData = saveManager.GetAllGameData();

        var cardParameters = new CardPoolHelper.CardUnlockParameters()
        {
            saveManager = saveManager,
			allCards = allGameData.GetAllCardData(),
            classData = classData,
            prevLevel = newLevel - 1,
            nextLevel = newLevel,
            bypassDlcCheck = classData.GetRequiredDlc() != DLC.None
        };

        foreach (CardData cardDatum in CardPoolHelper.GetCardsUnlockedByClassLevelUp(cardParameters))
        {
            unlockItems.Add(GetUnlockedCardOrRelicForClan(classData, newLevel, cardDatum, null));
        }

        var relicParameters = new RelicPoolHelper.RelicUnlockParameters()
        {
            saveManager = saveManager,
            allRelics = allGameData.GetAllCollectableRelicData(),
            classData = classData,
            prevLevel = newLevel - 1,
            nextLevel = newLevel,
            bypassDlcCheck = classData.GetRequiredDlc() != DLC.None
        };

        foreach (CollectableRelicData relicDatum in RelicPoolHelper.GetRelicsUnlockedByClassLevelUp(relicParameters))
        {
            unlockItems.Add(GetUnlockedCardOrRelicForClan(classData, newLevel, null, relicDatum));
        }

        if (newLevel == allGameData.GetBalanceData().GetAlternateChampionUnlockLevel())
        {
            // Index 1 is used for the alternate champion; GetFeatureUnlockItems shows index 0 for
            // a newly unlocked clan.
            var championData = classData.GetChampionData(1);

            unlockItems.Add(new UnlockDisplayData()
            {
                source = UnlockSource.ClanLevelUp,
                headerTextContent = classData.GetTitle(),
                headerIcon = classData.GetIconLarge(),
                headerLevel = newLevel,
                unlockedFeatureData = new UnlockDetailsUI.Data()
                {
                    sprite = championData.championIcon,
                    title = championData.championCardData.GetName(),
                    description = "ScreenUnlock_AlternateChampion_Description".Localize(),
                    useCroppedImage = true,
                },
            });
        }
        return unlockItems;
    }

    /// <summary>
    /// Converts saved feature unlocks into display items in input order. Entries whose data cannot
    /// be found are skipped. All card mastery entries are merged into one item placed last.
    /// </summary>
    public static List<UnlockDisplayData> GetFeatureUnlockItems(AllGameData allGameData, List<MetagameSaveData.UnlockedFeatureData> unlockedFeatures)
    {
        var unlockItems = new List<UnlockDisplayData>();
        var cardMasteryCardDataIds = new List<string>();

        foreach (var unlockedFeature in unlockedFeatures)
        {
            if (unlockedFeature.feature == MetagameSaveData.UnlockedFeature.Class)
            {
                var classData = allGameData.FindClassData(unlockedFeature.dataId);

                if (classData == null)
                {
                    continue;
                }

                unlockItems.Add(new UnlockDisplayData()
                {
                    source = UnlockSource.NewClan,
                    headerIcon = classData.GetIconLarge(),
                    unlockedFeatureData = new UnlockDetailsUI.Data()
                    {
                        sprite = classData.GetChampionIcon(0),
                        title = classData.GetTitle(),
                        description = classData.GetDescription(),
                        useCroppedImage = true,
                    },
                });
            }
            else if (unlockedFeature.feature == MetagameSaveData.UnlockedFeature.Covenant)
            {
                var covenantData = allGameData.FindCovenantData(unlockedFeature.dataId);
                
                if (covenantData == null)
                {
                    continue;
                }

                var covenantState = new CovenantState(covenantData);
                var challengeCovenantDisplayData = allGameData.GetChallengeCovenantDisplayData();
                // Ascension level 1 counts as a first unlock and gets the generic unlock
                // description; higher levels show as challenge level-ups with that level's own
                // description.
                var firstTimeUnlock = covenantState.AscensionLevel == 1; 
                
                unlockItems.Add(new UnlockDisplayData()
                {
                    source = firstTimeUnlock ? UnlockSource.CovenantUnlocked : UnlockSource.ChallengeLevelUp,
                    unlockedFeatureData = new UnlockDetailsUI.Data()
                    {
                        sprite = challengeCovenantDisplayData.GetIcon(ChallengeCovenantDisplayData.IconSize.Large),
                        title = challengeCovenantDisplayData.GetChallengeLevelString(covenantState),
						description = firstTimeUnlock
							? challengeCovenantDisplayData.GetUnlockDescription()
							: covenantState.GetDescription(null, false),
                    }
                });
            }
            else if (unlockedFeature.feature == MetagameSaveData.UnlockedFeature.CardMastery)
            {
                // These need to be combined into one unlockDisplayData card list
                if (!cardMasteryCardDataIds.Contains(unlockedFeature.dataId))
                {
                    cardMasteryCardDataIds.Add(unlockedFeature.dataId);
                }
            }
            else if (unlockedFeature.feature == MetagameSaveData.UnlockedFeature.MasteryCardFrame)
            {
                unlockItems.Add(new UnlockDisplayData()
                {
                    source = UnlockSource.MasteryCardFrameUnlocked,
                    masteryFrameType = (MasteryFrameType)unlockedFeature.index,
                    instructions = "ScreenUnlock_MasteryCardFrame_Instructions".Localize(),
                });
            }
            else if (unlockedFeature.feature == MetagameSaveData.UnlockedFeature.PyreHeart)
            {
                var characterData = allGameData.FindCharacterData(unlockedFeature.dataId);
                
                if (characterData == null)
                {
                    continue;
                }

                // Skipped with a warning when the character is not a pyre heart or has no HUD
                // sprite, since the item needs that sprite.
                if (!characterData.IsPyreHeart() || characterData.GetPyreHeartData().GetHudSprite() == null)
                {
                    Log.Warning(LogGroups.Gameplay, "PyreHeart unlock not displayed for " + characterData.name);
                    continue;
                }

                unlockItems.Add(new UnlockDisplayData()
                {
                    source = UnlockSource.PyreHeartUnlocked,
                    unlockedFeatureData = new UnlockDetailsUI.Data()
                    {
                        sprite = characterData.GetPyreHeartData().GetHudSprite(),
                        title = characterData.GetName(),
                        description = characterData.GetPyreHeartData().GetPyreArtifact().GetDescription(),
                    }
                });
            }
            else if (unlockedFeature.feature == MetagameSaveData.UnlockedFeature.Train)
            {
                var trainData = allGameData.FindTrainData(unlockedFeature.dataId);

                if (trainData == null)
                {
                    continue;
                }

                unlockItems.Add(new UnlockDisplayData()
                {
                    source = UnlockSource.TrainCosmeticUnlocked,
                    unlockedFeatureData = new UnlockDetailsUI.Data()
                    {
                        sprite = trainData.GetTrainSprite(),
                        title = trainData.GetName(),
                        description = trainData.GetDescription(),
                    }
                });
            }
            else if (unlockedFeature.feature == MetagameSaveData.UnlockedFeature.Room)
            {
                var roomData = allGameData.FindRoomData(unlockedFeature.dataId);

                if (roomData == null)
                {
                    continue;
                }

                unlockItems.Add(new UnlockDisplayData()
                {
                    source = UnlockSource.RoomCosmeticUnlocked,
                    unlockedFeatureData = new UnlockDetailsUI.Data()
                    {
                        sprite = roomData.GetRoomSprite(),
                        title = roomData.GetName(),
                        description = roomData.GetDescription(),
                    }
                });
            }
        }

        if (cardMasteryCardDataIds.Count > 0)
        {
            var cardMasteryUnlockItem = new UnlockDisplayData()
            {
                source = UnlockSource.CardMastery,
                masteredCardDatas = cardMasteryCardDataIds.Select(id => allGameData.FindCardData(id)).ToList(),
            };

            if (cardMasteryUnlockItem.masteredCardDatas.Count > 0)
            {
                unlockItems.Add(cardMasteryUnlockItem);
            }
        }

        return unlockItems;
    }

    /// <summary>
    /// Gathers every card shown by the current list, both unlocked and mastered cards, and loads
    /// their assets before initialization.
    /// </summary>
    private void LoadAssets(Action doneCallback)
    {
        // The pooled list is returned to the pool when the using block ends.
        using (GenericPools.GetList(out List<CardData> cardDatas))
        {
            foreach (UnlockDisplayData unlockItem in unlockedItems)
            {
                if (unlockItem.unlockedCardData != null)
                {
                    cardDatas.Add(unlockItem.unlockedCardData);
                }

                if (unlockItem.masteredCardDatas != null)
                {
                    cardDatas.AddRange(unlockItem.masteredCardDatas);
                }
            }

            // When cards are found, the flag and callback are set only when the loading task
            // finishes.
            if (cardDatas.Count > 0)
            {
                var addCardSpriteAddressablesTask = new LoadAdditionalCards(cardDatas, false, LoadingScreen.DisplayStyle.Spinner, () =>
                {
                    areAssetsLoaded = true;
                    doneCallback?.Invoke();
					
                });
                LoadingScreen.AddTask(addCardSpriteAddressablesTask, true);
            }
			else
			{
                // With no cards to load, the callback runs synchronously, so SetUnlockedItems can
                // initialize within the same call.
                areAssetsLoaded = true;
                doneCallback?.Invoke();
			}
		}
	}
}
