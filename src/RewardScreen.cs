/*
 * Shows rewards in batches and lets the player collect or skip them, granting each one with
 * animations before moving on to the next batch. Show or ShowDisplayableRewards stores the
 * settings and a queue of pending rewards, and Initialize then calls ShowNextReward.
 * ShowNextReward moves a compatible batch into currentRewards and either grants it straight away
 * or builds the display with collect and skip buttons. Player input goes through
 * StartGrantSequence to DoGrant or DoSkip, and each path ends in HandleRewardCollected, which
 * waits and then calls ShowNextReward again until an empty batch closes the screen. Replay choices
 * and analytics events are recorded along the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Audio;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// UI screen driven by the screen manager through the UIScreen overrides, with its managers
/// supplied through NewProviderAvailable.
/// </summary>
public sealed class RewardScreen : UIScreen
{
    [SerializeField]
    private CanvasGroup headerRoot;
    [SerializeField]
    private TMP_Text headerLabel;
    [SerializeField]
    private TransformResizer contentRoot;
    [SerializeField]
    private FaderUI overlay;
    [SerializeField]
    private TooltipHoverComponent cardTooltipHelper;

    [Header("Reward Details")]
    [SerializeField]
    private LayoutGroup rewardDetailsRoot;
    [SerializeField]
    private List<RewardDetailsUI> rewardDetailsUIs;

    [Header("Buttons")]
    [SerializeField]
    private GameUISelectableButton collectButton;
    [SerializeField]
    private TMP_Text collectButtonLabel;
    [SerializeField]
    private GameUISelectableButton skipButton;
    [SerializeField]
    private TMP_Text skipButtonLabel;
    [SerializeField]
    private GameObject zoomButton;
    [Header("Localization")]
    [SerializeField, LocalizedTextKey]
    private string skipButtonKey;
    [SerializeField, LocalizedTextKey]
    private string goldForSkipFormatKey;

    private SaveManager saveManager;
    private PlayerManager playerManager;
    private FloatingRewardManager floatingRewardManager;

    /// <summary>
    /// Batch currently on screen; its indices match rewardDetailsUIs and the choice indices
    /// recorded for replay.
    /// </summary>
    private List<IRewardDisplayable> currentRewards = new List<IRewardDisplayable>();
    /// <summary>
    /// Decides whether Event rewards may be skipped and whether a reward can bypass the display,
    /// and is passed on to every grant.
    /// </summary>
    private GrantableRewardData.Source source;
    private Action<GrantResult> rewardGrantedCallback;
    private bool showMultipleRewardsAtOnce;
    private bool collectOnEscape;

    /// <summary>
    /// Queue of rewards not yet shown, consumed from the front by ShowNextReward.
    /// </summary>
    private List<IRewardDisplayable> pendingRewards;

    private Sequence grantSequenceTween;
    private CoroutineController rewardCollectedCoroutine;
    /// <summary>
    /// Wait before the next batch: chosen per batch, replaced by SKIP_REWARD_DELAY when the player
    /// skips.
    /// </summary>
    private float nextRewardDelay;
    /// <summary>
    /// Stays false until the display is fully set up and is cleared as soon as a grant starts.
    /// While it is false, ApplyScreenInput swallows all input, which blocks double collects.
    /// </summary>
    private volatile bool inputAllowed;

    private SelectablesCollection selectablesCollection;

    private CardUI currentlySelectedCardUI;

    /// <summary>
    /// Also used as the gap between staggered reward animations and as the length of the button
    /// tween-out.
    /// </summary>
    private const float REWARD_DELAY = 0.2f;
    private const float REWARD_REQUIRES_INPUT_DELAY = 0.4f;
    private const float SKIP_REWARD_DELAY = 0.4f;
    public const string CONTENT_DIMENSIONS_BOTTOM_BUTTON = "bottomButton";

    public override ScreenName GetScreenName() => ScreenName.Reward;

    /// <summary>
    /// The collect button receives the default selection, so controller focus starts there.
    /// </summary>
    public override IGameUIComponent GetDefaultGameUISelectable() => collectButton;

    public GameUISelectableButton GetCollectButton() => collectButton;
    public GameUISelectableButton GetSkipButton() => skipButton;

    #region UIScreen Overrides
    protected override void Start()
    {
        base.Start();
        // The listener is removed in OnDestroy.
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        CleanUpTweens();
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
    }

    /// <summary>
    /// Stops every pending tween and the wait coroutine, so that no callback runs ShowNextReward or
    /// base.Close on a screen that is gone.
    /// </summary>
    private void CleanUpTweens()
    {
        grantSequenceTween?.Kill();
        rewardCollectedCoroutine?.Stop();
        overlay.DOKill();
        transform.DOKill();
    }

    public void Show(List<RewardState> rewards,
                     GrantableRewardData.Source source,
                     Action<GrantResult> rewardGrantedCallback = null,
                     bool grantImmediately = false,
                     RewardState.Location rewardLocation = null)
    {
        // Immediate grants happen only when the flag is set and the source is Map; any other
        // source shows the normal screen even if grantImmediately is true.
        if (grantImmediately && source == GrantableRewardData.Source.Map)
        {
            this.source = source;
            this.rewardGrantedCallback = rewardGrantedCallback;
            foreach (RewardState reward in rewards)
            {
                // The location's viewport point is where the floating reward animation starts.
                DoImmediateGrant(reward, rewardLocation.CurrentViewportPoint);
            }
        }
        else
        {
            // No header is shown, and one reward is displayed at a time because
            // showMultipleRewardsAtOnce is false.
            ShowDisplayableRewards(rewards.Cast<IRewardDisplayable>(), source, null, false, rewardGrantedCallback);
        }
    }

    public void ShowDisplayableRewards(IEnumerable<IRewardDisplayable> rewards,
                                       GrantableRewardData.Source source,
                                       string headerKey = null,
                                       bool showMultipleRewardsAtOnce = true,
                                       Action<GrantResult> rewardGrantedCallback = null,
                                       string contentDimensionsOverride = null,
                                       bool collectOnEscape = false)
    {
        this.source = source;
        this.rewardGrantedCallback = rewardGrantedCallback;
        this.showMultipleRewardsAtOnce = showMultipleRewardsAtOnce;
        this.collectOnEscape = collectOnEscape;

        // Only null hides the header, so an empty key still shows it.
        bool headerActive = headerKey != null;
        headerRoot.gameObject.SetActive(headerActive);

        if (!string.IsNullOrEmpty(contentDimensionsOverride))
        {
            contentRoot.ApplyDimensions(contentDimensionsOverride);
        }
        else
        {
            contentRoot.ApplyAlternativeDimensions(headerActive);
        }

        if (headerActive)
        {
            TextMeshProHelper.SetLocKey(headerLabel, headerKey);
            headerRoot.alpha = 0;
            headerRoot.DOFade(1, 0.3f);
        }

        // ToList takes a copy, so dequeuing never changes the caller's collection.
        pendingRewards = rewards.ToList();

        collectButton.gameObject.SetActive(false);
        skipButton.gameObject.SetActive(false);

        foreach (RewardDetailsUI rewardDetailsUI in rewardDetailsUIs)
        {
            // Slots start at zero scale so that their tween-in grows them from nothing.
            rewardDetailsUI.RewardContainer.transform.SetScale(0);
        }

        // CanInitialize below also needs both managers and a non-empty queue.
        TryInitialize();
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (!inputAllowed)
        {
            // Returns true while input is blocked, so the blocked input is still treated as
            // handled.
            return true;
        }

        // A close input skips when the skip button is visible, otherwise collects when
        // collectOnEscape is set, otherwise goes to settings. If both are true it skips, because
        // isSkippable is passed as the skip flag.
        if (InputHelper.IsCloseInput(triggeredMappingID) && mapping.IsNotHeld())
        {
            // The skip button's visibility was set by StartRewardDisplaySequence, so it serves as
            // the current skippability.
            var isSkippable = skipButton.gameObject.activeSelf;
            if (collectOnEscape || isSkippable) 
            {
                StartGrantSequence(isSkippable);
            }
            else
            {
                screenManager.TryHandleSettingsInput(triggeredMappingID);
            }
            return true;
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
                // The hovered card is kept for ShowCardPreview; the zoom button appears only for
                // non-mouse input.
                var incomingCardState = triggeredUI?.GetUISubComponent<CardUI>();
                if (incomingCardState != null)
                {
                    currentlySelectedCardUI = incomingCardState;
                    zoomButton.SetActive(InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
                    InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
                }
                break;

            case InputManager.Controls.PointerExit:
                var exitingCardState = triggeredUI?.GetUISubComponent<CardUI>();

                // Pointer devices (their exits come as Axis mappings) keep the last hovered card on
                // exit; only other input types clear it.
                if (exitingCardState != null && mapping.inputTypeID != InputType.Axis)
                {
                    // Clearing the card also hides the zoom button, so it never offers a preview
                    // of nothing.
                    currentlySelectedCardUI = null;
                    zoomButton.SetActive(false);

                    InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
                }
                break;

            case InputManager.Controls.ShowCardPreview:
                if (currentlySelectedCardUI != null)
                {
                    // The remembered card is read inside the callback and then cleared, so a
                    // second preview needs a fresh hover.
                    screenManager.ShowScreen(ScreenName.CardDetails, screen =>
                    {
                        CardDetailsScreen cardDetailsScreen = (screen as CardDetailsScreen);
                        cardDetailsScreen?.ShowCard(currentlySelectedCardUI.GetCardState());
                        currentlySelectedCardUI = null;
                        cardTooltipHelper.OrNull()?.ResetFocusedUI();
                    });
                }
                break;
        }

        // Checked after the switch, so pointer events can also reach this click test. A released
        // click on the collect button grants the whole batch.
        if (InputHelper.IsClickInput(triggeredMappingID, mapping) && mapping.IsNotHeld() && triggeredUI != null
            && triggeredUI.IsGameUIComponent(collectButton))
        {
            StartGrantSequence(false);
            return true;
        }

        // Any other input goes to the tooltip helper when it exists.
        cardTooltipHelper.OrNull()?.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);

        return true;
    }

    protected override bool CanInitialize()
    {
        return base.CanInitialize()
            && saveManager != null
            && playerManager != null
            && !pendingRewards.IsNullOrEmpty();
    }

    protected override void Initialize()
    {
        // ShowNextReward runs before selectables are collected; CollectSelectables builds the
        // collection only once whichever path runs first.
        base.Initialize();

        ShowNextReward();

        CollectSelectables();
    }

    public override IEnumerator PreloadAssets()
    {
        yield return base.PreloadAssets();

        CollectSelectables();
    }

    private void CollectSelectables()
    {
        // ??= builds the collection once and reuses it afterwards.
        selectablesCollection ??= new SelectablesCollection(transform);
    }

    public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        base.OnInputModeChanged(deviceID, previousdeviceID);

        // Recomputed when the device changes: a hovered card with a non-mouse device shows zoom.
        zoomButton.SetActive(currentlySelectedCardUI != null && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
    }

    public override void Close()
    {
        // Reset runs before the fade, so slots and the collect button clear at once while the
        // overlay fades out.
        Reset();

        if (overlay)
        {
            // base.Close waits for the overlay fade; without an overlay the screen closes
            // immediately.
            overlay.FadeOff(false)
                   .OnComplete(() => base.Close());
            if (headerRoot.gameObject.activeSelf)
            {
                headerRoot.DOFade(0, 0.25f);
            }
        }
        else
        {
            base.Close();
        }
    }

    public override SelectablesCollection GetSelectablesCollection()
    {
        return selectablesCollection;
    }

    public override void SetScreenActive(bool active)
    {
        if (!active)
        {
            // Dropping the queue and the coroutine means no further batch appears after the screen
            // is hidden.
            pendingRewards?.Clear();
            CleanUpTweens();
        }

        base.SetScreenActive(active);
    }
    #endregion

    private void Reset()
    {
        foreach (RewardDetailsUI rewardDetailsUI in rewardDetailsUIs)
        {
            // OrNull guards against slots whose Unity objects are already destroyed.
            rewardDetailsUI.OrNull()?.Clear();
        }

        collectButton.OrNull()?.gameObject.SetActive(false);

        grantSequenceTween?.Kill();
        rewardCollectedCoroutine?.Stop();
    }

    private void ShowNextReward()
    {
        // Batch building: take from the queue until the slots are full or the next reward cannot
        // join. With pending [A,B,C], three slots, multiple display on, A and B compatible and C
        // not, the batch is [A,B] and C stays queued. With multiple display off, the batch holds
        // only A.
        currentRewards.Clear();

        while (!pendingRewards.IsNullOrEmpty() && currentRewards.Count < rewardDetailsUIs.Count)
        {
            // Each candidate is compared only with the batch's first reward.
            if (currentRewards.Count > 0 && (!showMultipleRewardsAtOnce || !CanDisplayTogether(currentRewards[0], pendingRewards[0], saveManager, source)))
            {
                break;
            }

            currentRewards.Add(pendingRewards[0]);
            pendingRewards.RemoveAt(0);
        }

        // Nothing left to show ends the screen.
        if (currentRewards.Count == 0)
        {
            Close();
            return;
        }

        allGameManagers.GetRelicManager()?.ShowRelicActivatedInScreenCenter(currentRewards[0].RelicIdToNotify);

        // Input-requiring rewards get 0.4 seconds before the next batch, all others 0.2.
        nextRewardDelay = currentRewards[0].RewardRequiresPlayerInput ? REWARD_REQUIRES_INPUT_DELAY : REWARD_DELAY;

        // A lone reward that needs no display is granted at once. It is not recorded for replay
        // because no choice was made, and HandleRewardCollected still chains on to the next batch.
        if (currentRewards.Count == 1 && currentRewards[0].CanGrantWithoutRewardSequence(saveManager, source))
        {
            DoGrant(currentRewards[0], null, HandleRewardCollected, recordToReplay: false);
            return;
        }

        StartRewardDisplaySequence();
    }

    private void StartRewardDisplaySequence()
    {
        // Clears the previous batch's slots and kills any grant sequence before the new one is
        // laid out.
        Reset();

        overlay.FadeOn(false);

        // The layout group is re-enabled here after StartGrantSequence disabled it.
        rewardDetailsRoot.enabled = true;

        bool hasUnlockedRewards = false;
        int totalGoldForSkipping = 0;

        Sequence sequence = DOTween.Sequence();

        for (int i = 0; i < currentRewards.Count; i++)
        {
            IRewardDisplayable reward = currentRewards[i];

            reward.RefreshStateWhenDisplayed(saveManager);

            // One unlocked reward is enough to make collect interactable.
            hasUnlockedRewards |= reward.Unlocked;

            // Skip gold is summed from display-adjusted amounts: adjusted values of 15 and 20 make
            // the label show 35.
            totalGoldForSkipping += saveManager.GetAdjustedGoldAmount(
                reward.GetGoldForSkipping(saveManager.GetBalanceData()), true, false);

            // The loop is bounded by currentRewards, which ShowNextReward never fills beyond the
            // slot count.
            RewardDetailsUI rewardUI = rewardDetailsUIs[i];

            rewardUI.MarkUnlocked(reward.Unlocked);
            reward.SetUpDisplay(rewardUI, saveManager);
            rewardUI.JoinTweenInToSequence(sequence, 0.3f);
        }

        collectButton.gameObject.SetActive(true);
        // A literal label override takes precedence over the localization key.
        if (!string.IsNullOrEmpty(currentRewards[0].CollectButtonLabelOverride))
        {
            collectButtonLabel.SetText(currentRewards[0].CollectButtonLabelOverride);
        }
        else
        {
            TextMeshProHelper.SetLocKey(collectButtonLabel, currentRewards[0].CollectButtonLabelKey);
        }
        collectButton.interactable = hasUnlockedRewards;

        // Selection is refreshed once the button has finished growing.
        TweenInTransform(collectButton.transform, inputManager.ReselectSelectedUI);

        // Rewards that can be skipped lose that option when the source is Event, but
        // CanBeSkippedOverride forces skipping on for any source.
        var skippable = (currentRewards[0].CanBeSkipped && source != GrantableRewardData.Source.Event) ||
                         currentRewards[0].CanBeSkippedOverride;
        skipButton.gameObject.SetActive(skippable);

        if (skippable)
        {
            string skipButtonKeyWithOverride;
            var skipButtonKeyOverride = currentRewards[0].SkipButtonLabelKeyOverride;
            // A null or empty override falls back to the inspector key.
            skipButtonKeyWithOverride = skipButtonKeyOverride != null && !string.IsNullOrEmpty(skipButtonKeyOverride)
                ? skipButtonKeyOverride
                : skipButtonKey;

            string skipMessage = skipButtonKeyWithOverride.Localize();

            // The gold suffix is appended only when skipping pays something.
            if (totalGoldForSkipping > 0)
            {
                skipMessage += string.Format(goldForSkipFormatKey.Localize(), totalGoldForSkipping);
            }

            skipButtonLabel.SetTextSafe(skipMessage);
            skipButton.interactable = true;

            TweenInTransform(skipButton.transform);
        }

        // Input opens only after buttons and labels are in place.
        inputAllowed = true;
    }

    private void TweenInTransform(Transform transform, TweenCallback callback = null)
    {
        // Killing existing tweens first lets repeated calls restart cleanly from scale zero.
        transform.DOKill();
        transform.SetScale(0);

        var tween = transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
        if (null != callback)
        {
            tween.OnComplete(callback);
        }
    }

    private void TweenOutTransform(Transform transform)
    {
        transform.DOScale(0, REWARD_DELAY).SetEase(Ease.InQuad);
    }

    private void StartGrantSequence(bool skipReward)
    {
        soundManager.PlaySfx(skipReward ? "UI_Skip" : "UI_Click");

        // Input is closed first, so a second click or close cannot start another grant.
        inputAllowed = false;

        // Disabling the layout keeps it from repositioning slots while they animate out.
        rewardDetailsRoot.enabled = false;

        // Sanity check; if for some reason there's nothing to grant, just go straight to the end
        if (currentRewards.IsNullOrEmpty())
        {
            HandleRewardCollected();
            return;
        }

        TweenOutTransform(collectButton.transform);
        TweenOutTransform(skipButton.transform);

        if (skipReward)
        {
            // Skipping uses a flat 0.4 second wait regardless of reward type.
            nextRewardDelay = SKIP_REWARD_DELAY;

            // All the rewards come in the same row, so only the first one animating out
            // triggers the skip and its gold animation.
            Action finalCallback = DoSkip;
            // Every slot animates out, including unused ones, but only the first carries DoSkip.
            foreach (RewardDetailsUI rewardUI in rewardDetailsUIs)
            {
                rewardUI.AnimateOut(0, finalCallback);
                finalCallback = null;
            }
        }
        else
        {
            grantSequenceTween?.Kill();

            grantSequenceTween = DOTween.Sequence();
            float currentRewardTime = 0;
            // Slots animate out staggered by REWARD_DELAY, at 0, 0.2 and 0.4 seconds for three
            // rewards. The locals are declared inside the loop, so each lambda grants its own
            // reward.
            for (int currentRewardIdx = 0; currentRewardIdx < currentRewards.Count; ++currentRewardIdx)
            {
                IRewardDisplayable currentReward = currentRewards[currentRewardIdx];
                RewardDetailsUI rewardDetailsUI = rewardDetailsUIs[currentRewardIdx];
                bool isLastReward = currentRewardIdx == currentRewards.Count - 1;

                Action collectRewardAction = () =>
                {
                    DoGrant(currentReward,
                            rewardDetailsUI,
                            isLastReward ? HandleRewardCollected : null,
                            recordToReplay: true);
                };
                rewardDetailsUI.AnimateOut(currentRewardTime, collectRewardAction);
                currentRewardTime += REWARD_DELAY;
            }
        }
    }

    private void DoGrant(IRewardDisplayable reward, RewardDetailsUI rewardUI = null, Action rewardCollectedCallback = null, bool recordToReplay = true)
    {
        soundManager.PlaySfx(reward.CollectSFXCueName);
        // The completion lambda runs after the grant logic and passes rewardCollectedCallback to
        // the floating reward, so the next step waits for that animation.
        reward.GrantReward(saveManager, playerManager, screenManager, allGameManagers, rewardGrantedCallback, () =>
        {
            FloatingRewardUI.Data floatingRewardData = reward.GetFloatingReward();
            if (floatingRewardData != null)
            {
                // The animation starts from the slot's root when one was given, otherwise from the
                // manager's default position.
                if (rewardUI?.FloatingRewardRoot != null)
                {
                    floatingRewardManager.CreateFloatingRewardFromObject(floatingRewardData, rewardUI.FloatingRewardRoot.gameObject, rewardCollectedCallback);
                }
                else
                {
                    floatingRewardManager.CreateFloatingReward(floatingRewardData, rewardCollectedCallback);
                }
            }
            else
            {
                // With no floating reward, the flow continues at once.
                rewardCollectedCallback?.Invoke();
            }
        }, source);

        if (recordToReplay)
        {
            ReplayRecordChoice(reward);
        }
        AnalyticsTryTrackReward(reward, wasPicked: true);
    }

    /// <summary>
    /// This method grants rewards immediately, with no UI
    /// </summary>
    private void DoImmediateGrant(IRewardDisplayable reward, Vector3 viewportPoint)
    {
        // Each immediate grant spawns its floating reward at the map node and closes the screen,
        // with no collected callback chained.
        collectButton.gameObject.SetActive(false);
        skipButton.gameObject.SetActive(false);
        soundManager.PlaySfx(reward.CollectSFXCueName);
        reward.GrantReward(saveManager, playerManager, screenManager, allGameManagers, rewardGrantedCallback, () =>
        {
            FloatingRewardUI.Data floatingRewardData = reward.GetFloatingReward();
            if (floatingRewardData != null)
            {
                floatingRewardManager.CreateFloatingRewardFromMapNode(floatingRewardData, viewportPoint);
            }
        }, source);

        AnalyticsTryTrackReward(reward, wasPicked: true);
        Close();
    }

    private void DoSkip()
    {
        // Every reward in the batch is claimed and tracked as not picked, and their raw skip gold
        // is summed.
        int goldFromSkipping = 0;

        foreach (IRewardDisplayable reward in currentRewards)
        {
            reward.ClaimReward();
            goldFromSkipping += reward.GetGoldForSkipping(saveManager.GetBalanceData());
            AnalyticsTryTrackReward(reward, wasPicked: false);
        }

        // AdjustGold returns the amount actually applied; the floating label converts it again to
        // the display amount.
        int actualGoldFromSkipping = saveManager.AdjustGold(goldFromSkipping, true);
        if (actualGoldFromSkipping > 0)
        {
            floatingRewardManager.CreateFloatingReward(new FloatingRewardUI.Data
            {
                type = RewardType.Gold,
                count = saveManager.GetAdjustedGoldAmount(actualGoldFromSkipping, true, false),
                startPos = skipButton.transform.position
            }, HandleRewardCollected);
        }
        else
        {
            // With no gold there is nothing to animate, so the flow continues immediately.
            HandleRewardCollected();
        }

        // A null reward is recorded as choice index -1, meaning skip.
        ReplayRecordChoice(null);
    }

    private void HandleRewardCollected()
    {
        // Only one wait runs at a time; a newer call replaces the older one.
        rewardCollectedCoroutine?.Stop();
        rewardCollectedCoroutine = this.StartCoroutineController(ShowNextRewardAfterDelay());
    }

    private IEnumerator ShowNextRewardAfterDelay()
    {
        // Polled every frame. With a 0.4 delay started at time 10, the next batch shows at 10.4 or
        // later while the Draft screen is open.
        var timeToShow = Time.time + nextRewardDelay;
        while (true)
        {
            // The wait is abandoned if the reward screen is no longer active or this object is
            // gone.
            if (!screenManager.GetScreenActive(ScreenName.Reward) || this.IsDestroyedOrInactive())
            {
                yield break;
            }

            if (!screenManager.GetScreenActive(ScreenName.Draft) && Time.time >= timeToShow)
            {
                break;
            }

            yield return null;
        }

        ShowNextReward();
    }

    #region IDependencyInjectionUser Overrides
    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        // Each mapping fills its field when the provider matches its type; CanInitialize waits on
        // the save and player managers.
        newProvider.MapProvider(ref saveManager);
        newProvider.MapProvider(ref playerManager);
        newProvider.MapProvider(ref floatingRewardManager);

        if(newProvider is StatusEffectManager statusEffectMan)
        {
            // A status effect manager is handed to every slot.
            foreach (RewardDetailsUI rewardDetailsUI in rewardDetailsUIs)
            {
                rewardDetailsUI.SetStatusEffectManager(statusEffectMan);
            }
        }
    }
    #endregion

    #region Analytics
    /// <summary>
    /// Relic asset keys excluded from blessing pick tracking.
    /// </summary>
    private string[] skipSingleBlessingAnalyticsTrackingList = { "GenericDuplicator" };
    
    private void AnalyticsTryTrackReward(IRewardDisplayable reward, bool wasPicked)
    {
        // Only RewardState rewards are tracked. Relics send a blessing pick with "None" when
        // skipped; health rewards send a health pick whether or not they were picked.
        if (reward is RewardState rewardState)
        {
            // Log presented blessings. If the player skips, we'll still capture that info in the analytics pick event.
            if (rewardState.RewardData is RelicRewardData relicRewardData && relicRewardData != null)
            {
                var relicAssetKey = relicRewardData.GetRelicData().GetAssetKey();
                var isInSkipTrackingList = skipSingleBlessingAnalyticsTrackingList.Contains(relicAssetKey);
                if (!isInSkipTrackingList)
                {
                    Analytics.Track(new AnalyticsEvent.BlessingPickEvent(saveManager.GetCommonAnalyticsRunProperties())
                    {
                        string1 = relicRewardData.GetRelicData().GetID(),
                        stringSelected1 = wasPicked ? relicAssetKey : "None"
                    });
                }
            }
            else if (rewardState.RewardData is HealthRewardData healthRewardData && healthRewardData != null)
            {
                Analytics.Track(new AnalyticsEvent.HealthPickEvent(saveManager.GetCommonAnalyticsRunProperties())
                {
                    // A health pick event can imply a decision of picking a reward and/or climbing a new bio/floor
                    string1 = healthRewardData.RewardDetail
                });
            }
        }
    }
    #endregion

    #region Selection and Replay
    private void ReplayRecordChoice(IRewardDisplayable reward)
    {
        // Choices are recorded only when the skip button can be activated.
        if (skipButton.CanBeActivated())
        {
            // -1 marks a skip; the assert checks that any picked reward belongs to the current
            // batch.
            int rewardIndex = reward != null ? currentRewards.IndexOf(reward) : -1;
            Log.Assert(reward == null || rewardIndex >= 0,
                   LogGroups.Engine,
                   "");

            string rewardId = reward?.ReplayDataId ?? string.Empty;

            allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryRewardScreenChoice(rewardIndex, rewardId));
        }
    }

    /// <summary>
    /// Maps a recorded choice back to a button. A negative index means skip, and an index outside
    /// the batch or a hash mismatch fails. Otherwise it returns the collect button, because
    /// collecting grants the whole batch.
    /// </summary>
    public bool TryGetChoiceUI(int choiceIndex, byte rewardIdHash, out MonoBehaviour choiceUI)
    {
        if (choiceIndex < 0)
        {
            choiceUI = skipButton;
            return true;
        }

        if (!currentRewards.HasIndex(choiceIndex))
        {
            choiceUI = null;
            return false;
        }

        var rewardId = currentRewards[choiceIndex]?.ReplayDataId ?? string.Empty;
        // The recorded hash must match this reward's id hash, so the same index pointing at a
        // different reward is rejected.
        byte selectedRewardIdHash = ReplayManager.HashString(rewardId);

        // This is preventative in case rewards are programmatically created using data,
        // and the order of spawning changes between sessions
        if (rewardIdHash != selectedRewardIdHash)
        {
            choiceUI = null;
            return false;
        }

        choiceUI = collectButton;
        return choiceUI != null;
    }
    #endregion


    /// <summary>
    /// Two rewards share a batch only if neither needs input or bypasses the display, and both
    /// agree on skippability and on the collect label key, since one skip and one collect button
    /// serve the whole batch.
    /// </summary>
    private bool CanDisplayTogether(IRewardDisplayable rewardA, IRewardDisplayable rewardB, SaveManager saveManager, GrantableRewardData.Source source)
    {
        if (rewardA.RewardRequiresPlayerInput
         || rewardA.CanGrantWithoutRewardSequence(saveManager, source)
         || rewardB.RewardRequiresPlayerInput
         || rewardB.CanGrantWithoutRewardSequence(saveManager, source)
         || rewardA.CanBeSkipped != rewardB.CanBeSkipped
         || rewardA.CollectButtonLabelKey != rewardB.CollectButtonLabelKey)
        {
            return false;
        }

        return true;
    }
}
