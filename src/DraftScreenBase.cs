using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Base class for draft screens.
/// </summary>
public abstract class DraftScreenBase : UIScreen
{
    /// <summary>
    /// Text label at the top of the screen.
    /// </summary>
    [SerializeField]
    protected TMP_Text headerLabel;

    /// <summary>
    /// Button to skip the draft.
    /// </summary>
    [SerializeField]
    protected GameUISelectableButton skipButton;

    /// <summary>
    /// Text component for skip button label.
    /// </summary>
    [SerializeField]
    private TMP_Text skipButtonLabel;

    /// <summary>
    /// Base localization key for the skip button text.
    /// </summary>
    [Space]
    [SerializeField]
    [LocalizedTextKey(true, true)]
    private string skipButtonKey;

    /// <summary>
    /// Localization key for the gold amount displayed with skip button.
    /// </summary>
    [SerializeField]
    [LocalizedTextKey(true, true)]
    private string goldForSkipFormatKey;

    /// <summary>
    /// Localization key for the pyre health cost displayed with skip button.
    /// </summary>
    [SerializeField]
    [LocalizedTextKey(true, true)]
    private string pyreHealthCostForSkipFormatKey;

    /// <summary>
    /// Layout containing the draft items.
    /// </summary>
    [Space]
    [SerializeField]
    protected LayoutGroupReplacementElement itemLayout;

    /// <summary>
    /// VFX played for item reveal animation.
    /// </summary>
    [SerializeField]
    private VFXData itemRevealFX;

    /// <summary>
    /// VFX played for item focus animation.
    /// </summary>
    [SerializeField]
    private VFXData itemFocusFX;

    /// <summary>
    /// Button to enlarge cards.
    /// </summary>
    [Space]
    [SerializeField]
    private GameObject zoomButton;

    /// <summary>
    /// Aspect ratio for which the item layout's Y position is valid.
    /// </summary>
    [SerializeField]
    private float normalLayoutAspectRatio = 1777f;

    /// <summary>
    /// Current draft animate in coroutine.
    /// </summary>
    protected Coroutine animateInCoroutine;

    /// <summary>
    /// True if currently animating in.
    /// </summary>
    protected bool animatingIn;

    /// <summary>
    /// Multiplier of the delays between each draft.
    /// </summary>
    protected virtual float animateInDurationMultiplier { get; } = 1f;

    /// <summary>
    /// List of items with which to select during the draft process.
    /// </summary>
    protected List<IDraftableUI> draftItems = new List<IDraftableUI>();

    /// <summary>
    /// Currently hovered item.
    /// </summary>
    protected IDraftableUI currentlyFocusedItem;

    /// <summary>
    /// The last item that was hovered.
    /// </summary>
    protected IDraftableUI previouslyFocusedItem;

    /// <summary>
    /// True if skipping the draft is allowed.
    /// </summary>
    protected bool canSkip = true;

    /// <summary>
    /// Original local Y position of the item layout.
    /// </summary>
    protected float originalLayoutY = float.NaN;

    /// <summary>
    /// Drafting UI elements that allow for interactions.
    /// </summary>
    protected SelectablesCollection selectablesCollection;

    protected FloatingRewardManager floatingRewardManager;
    protected SaveManager saveManager;
    protected GameVFXManager gameVfxManager;
    protected CardManager cardManager;
    protected PlayerManager playerManager;
    protected RelicManager relicManager;
    protected PreferencesManager preferencesManager;
    protected GraphicsSettingsManager graphicsSettingsManager;

    protected BalanceData.AnimationTimingData timing => saveManager?.GetBalanceData().GetAnimationTimingData();

    protected override void Start()
    {
        base.Start();
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    protected override void OnDestroy()
    {
        if (preferencesManager != null)
        {
            preferencesManager.screenSettingsPreferenceChanged.RemoveListener(HandleScreenSettingsChangedSignal);
            preferencesManager.uiScaleModeChanged.RemoveListener(HandleUIScaleModeSettingsChangedSignal);
        }

        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
        base.OnDestroy();
    }

    protected override bool CanInitialize()
    {
        return base.CanInitialize() && saveManager != null && floatingRewardManager != null && gameVfxManager != null;
    }

    protected override void Initialize()
    {
        base.Initialize();
        SetUpSkipButton();
        previouslyFocusedItem = null;

        if (zoomButton != null)
        {
            zoomButton.SetActive(true);
        }

        CollectSelectables();
    }

    public override IEnumerator PreloadAssets()
    {
        yield return base.PreloadAssets();
        CollectSelectables();
    }

    public override SelectablesCollection GetSelectablesCollection()
    {
        return selectablesCollection;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        // Falls back to the skip button when there are no draft items.
        return draftItems.GetValueOrDefault(0)?.SelectableUI ?? skipButton;
    }

    private void CollectSelectables()
    {
        if (selectablesCollection == null)
        {
            selectablesCollection = new SelectablesCollection(transform);
        }

        selectablesCollection.SetDebugRootTransform(transform);
    }

    protected void SetUpSkipButton()
    {
        bool doesSkipCost = DoesSkipCostPyreHealthFromRelicEffect();
        int pyreHealthCost = GetPyreHealthCostForSkippingFromRelicEffect();
        // canSkip is only ever narrowed here with &=. Once this method sets it to false, calling
        // it again on the same instance cannot turn it back on.
        canSkip &= !HideSkipFromRelicEffect();
        // Skipping is only offered if the tower would survive the cost. The HP must be strictly
        // greater, so with 5 HP and a cost of 5 the button is hidden.
        canSkip &= !doesSkipCost || playerManager.GetTowerHP() > pyreHealthCost;
        skipButton.gameObject.SetActive(canSkip);

        if (!canSkip)
        {
            return;
        }

        string text = skipButtonKey.Localize();
        if (doesSkipCost)
        {
            text += LocalizationUtil.LocalizeWithNumber(pyreHealthCostForSkipFormatKey, pyreHealthCost);
        }
        else
        {
            int goldAmount = saveManager.GetAdjustedGoldAmount(
                GetGoldForSkipping(saveManager.GetBalanceData().GetGoldForSkippingRewards()), isReward: true);
            // A label with no gold suffix is shown when the adjusted amount is zero or less.
            if (goldAmount > 0)
            {
                text += LocalizationUtil.LocalizeWithNumber(goldForSkipFormatKey, goldAmount);
            }
        }

        skipButtonLabel.SetTextSafe(text);
        skipButton.interactable = true;
    }

    public override void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
    {
        base.OnInputModeChanged(newDeviceID, previousDeviceID);
    }

    public override void Close()
    {
        base.Close();
        ResetFocusedItem();
        CancelAnimateIn();
    }

    protected virtual int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data)
    {
        return GetGoldForSkippingOverride();
    }

    protected int GetGoldForSkippingOverride(int fallbackGold = 0)
    {
        // Gold from relic effects replaces the fallback rather than adding to it. Any total of
        // zero or less means the fallback is used.
        int relicEffectGold = GetGoldForSkippingFromRelicEffect();
        if (relicEffectGold > 0)
        {
            return relicEffectGold;
        }

        return fallbackGold;
    }

    protected void FinishSetup(List<IDraftableUI> uis)
    {
        draftItems = uis;
        UpdateTooltipSides();
        AnimateIn();
    }

    protected void UpdateTooltipSides()
    {
        if (draftItems.Count < 3)
        {
            if (CardTooltipHelper.UseSmallestScreenTooltipSides(graphicsSettingsManager, preferencesManager))
            {
                for (int i = 0; i < draftItems.Count; i++)
                {
                    // With fewer than three items, the smallest-screen layout mirrors the usual
                    // sides: the first item's tooltip goes right and the other's goes left, so the
                    // tooltips point inward.
                    draftItems[i].SetTooltipSide(i == 0 ? TooltipSide.BottomRight : TooltipSide.BottomLeft);
                }
            }
            else
            {
                for (int i = 0; i < draftItems.Count; i++)
                {
                    draftItems[i].SetTooltipSide(i == 0 ? TooltipSide.BottomLeft : TooltipSide.BottomRight);
                }
            }
        }
        else
        {
            if (CardTooltipHelper.UseSmallScreenTooltipSides(graphicsSettingsManager, preferencesManager))
            {
                for (int i = 0; i < draftItems.Count; i++)
                {
                    // Only the last item's tooltip opens to the left, which keeps it on screen at
                    // the right edge.
                    draftItems[i].SetTooltipSide(i == draftItems.Count - 1 ? TooltipSide.BottomLeft : TooltipSide.BottomRight);
                }
            }
            else
            {
                for (int i = 0; i < draftItems.Count; i++)
                {
                    draftItems[i].SetTooltipSide(i == 0 ? TooltipSide.BottomLeft : TooltipSide.BottomRight);
                }
            }
        }
    }

    /// <summary>
    /// Animates reveal of all items.
    /// </summary>
    protected void AnimateIn()
    {
        animateInCoroutine = StartCoroutine(AnimateInCoroutine());
    }

    /// <summary>
    /// Animation sequence to reveal all items.
    /// </summary>
    private IEnumerator AnimateInCoroutine()
    {
        // With no items there is nothing to reveal; animatingIn stays false, so input is never
        // blocked and the skip button remains usable.
        if (draftItems.Count == 0)
        {
            yield break;
        }

        animatingIn = true;
        UpdateFocusedItem(null);

        //Disable layout group so we can manipulate item positions
        itemLayout.DisableLayoutGroup();

        //Stack all the cards together
        bool usingTimeline = false;
        float introTime = 0;
        // A timeline transition handles positioning itself, so only its intro length is waited on
        // and the manual stacking and slide are skipped.
        if (screenTransition is TimelineTransition timelineTransition)
        {
            usingTimeline = true;
            introTime = timelineTransition.IntroDuration;
        }

        // Positions must be captured before anything is moved, because the spread tweens return
        // each item to exactly these values.
        List<float> desiredXPositions = draftItems.Select(c => c.rootTransform.position.x).ToList();
        // Every item starts stacked at the mean X of its laid-out position and then spreads back
        // to it. For items at 100, 200 and 300 the stack sits at 200.
        float averageX = desiredXPositions.Sum() / draftItems.Count;

        foreach (IDraftableUI ui in draftItems)
        {
            GameObjectUtil.SetScale(ui.rootTransform, 1, 1, 1);
            ui.EnableInteractivity(false);

            //Set item transform to the average X position
            if (!usingTimeline)
            {
                GameObjectUtil.SetPosition(ui.rootTransform, x: averageX);
            }
        }

        //Wait until transition intro is done
        yield return CoreUtil.WaitForSecondsOrBreak(introTime);

        //Animate item layout to original position
        float tweenDuration = timing.draftCardSpreadDuration * animateInDurationMultiplier;
        // The layout Y is captured only once, while the field still holds its NaN default. Later
        // reveals reuse it instead of reading a position that is still mid-tween.
        if (float.IsNaN(originalLayoutY))
        {
            originalLayoutY = itemLayout.transform.localPosition.y;
        }

        //Set layout pos to be low
        if (!usingTimeline)
        {
            // Starts 150 units off from its rest position. The move back lasts through both the
            // spread delay and the spread itself.
            GameObjectUtil.SetLocalPosition(itemLayout.transform, y: originalLayoutY + 150);

            //Animate to original position
            itemLayout.transform.DOLocalMoveY(originalLayoutY, tweenDuration + timing.draftCardSpreadDelay * animateInDurationMultiplier).SetEase(Ease.OutQuad);
        }

        yield return CoreUtil.WaitForSecondsOrBreak(timing.draftCardSpreadDelay * animateInDurationMultiplier);

        //Spread the card out
        if (draftItems.Count > 1)
        {
            for (int i = 0; i < draftItems.Count; i++)
            {
                draftItems[i].rootTransform.DOMoveX(desiredXPositions[i], tweenDuration).SetEase(Ease.OutBack);

                const float rotateFadeDurationPct = 0.8f;
                float rotateFadeTime = tweenDuration * rotateFadeDurationPct;
                // Maps each index to a fraction from -0.5 to 0.5 across the row, so the outer
                // cards tilt in opposite directions. With three items the fractions are -0.5, 0
                // and 0.5, and the tilt is that times draftCardSpreadRotation. The divisor is
                // Count - 1, which is why this branch only runs when there are at least two items.
                float rotPct = (float)i / (draftItems.Count - 1) - 0.5f;

                draftItems[i].rootTransform.DORotate(new Vector3(0f, 0f, rotPct * timing.draftCardSpreadRotation), rotateFadeTime).SetEase(Ease.OutQuad);
                // Runs after the first rotation through SetDelay, so the tilt eases in for 80% of
                // the spread and settles back to zero over the remaining 20%.
                draftItems[i].rootTransform.DORotate(Vector3.zero, tweenDuration - rotateFadeTime).SetEase(Ease.OutQuad).SetDelay(rotateFadeTime);
            }

            yield return CoreUtil.WaitForSecondsOrBreak(tweenDuration * 0.8f);
        }

        //Make cards not overlap so we can hover them
        else
        {
            // A single item only eases to its own X. The rotations target zero, so it is not
            // tilted.
            draftItems[0].rootTransform.DOMoveX(averageX, tweenDuration).SetEase(Ease.OutBack);

            const float rotateFadeDurationPct = 0.8f;
            float rotateFadeTime = tweenDuration * rotateFadeDurationPct;

            draftItems[0].rootTransform.DORotate(new Vector3(0f, 0f, 0), rotateFadeTime).SetEase(Ease.OutQuad);
            draftItems[0].rootTransform.DORotate(Vector3.zero, tweenDuration - rotateFadeTime).SetEase(Ease.OutQuad).SetDelay(rotateFadeTime);

            yield return CoreUtil.WaitForSecondsOrBreak(tweenDuration * 0.8f);
        }

        Tween lastTween = null;
        //Flip the cards out
        for (int i = 0; i < draftItems.Count; i++)
        {
            IDraftableUI itemUI = draftItems[i];

            Tween flipTween = itemUI.AnimateReveal();
            // Only the first item's flip tween is tracked, and only the first reveal VFX plays its
            // sound.
            if (i == 0)
            {
                lastTween = flipTween;
            }

            GameObject vfx = gameVfxManager?.SpawnVfx(itemRevealFX.gameObject, itemUI.rootTransform.position, playSfx: i == 0);
            vfx?.transform.SetParentKeepLocalScale(transform);

            yield return CoreUtil.WaitForSecondsOrBreak(timing.draftCardFlipDelay * animateInDurationMultiplier);
        }

        // A short pause after the last flip, before interactivity is enabled again.
        yield return CoreUtil.WaitForSecondsOrBreak(0.2f);

        foreach (IDraftableUI ui in draftItems)
        {
            ui.EnableInteractivity(true);
        }

        animatingIn = false;

        if (inputManager.currentInputModeUsesNavigation && AllowUINavigation())
        {
            //Fix for the last card getting its EventTrigger OnPointerExit triggered when 
            // the invisible FadeInObject covers all UI after the last card reveals.
            // Do this to ensure that the last card still has input focus after animating in.
            lastTween?.Kill();
            inputManager.SelectGameUIComponent(GetDefaultGameUISelectable(), true);
            UpdateFocusedItem(draftItems.GetValueOrDefault(0));
        }
    }

    /// <summary>
    /// Chooses the specified item for rewarding.
    /// </summary>
    protected void ChooseItem(IDraftableUI item)
    {
        // Cancelling the animate-in here reveals every item at once, so a pick made during the
        // reveal still shows finished cards.
        DisableInteraction();

        //Game ui components no longer exist after this
        selectablesCollection?.SetDebugRootTransform(null);

        StartCoroutine(AnimateCardDraftCoroutine(item));
    }

    /// <summary>
    /// Animates the draft finishing sequence.
    /// </summary>
    /// <param name="draftedItem">If not null, the item being drafted.</param>
    private IEnumerator AnimateCardDraftCoroutine(IDraftableUI draftedItem)
    {
        //Prevent interaction and flip non-picked cards over
        foreach (IDraftableUI ui in draftItems)
        {
            ui.EnableInteractivity(false);

            if (ui != draftedItem)
            {
                // Scaling X to zero flattens each unpicked card edge-on. The zero Z from the
                // two-component vector does not matter for a flat UI element.
                ui.rootTransform.DOScale(new Vector3(0f, 1f), timing.draftCardFlipDelay).SetEase(Ease.InQuad);
            }
        }

        //Pick vs skip
        if (draftedItem != null)
        {
            //Wait for card flip
            yield return CoreUtil.WaitForSecondsOrBreak(itemFocusFX.GetDuration());
            ApplyDraft(draftedItem);
        }
        else
        {
            // A null item means skip. Skipping does not wait for the flip-out.
            SkipDraft();
        }
    }

    protected virtual bool ShouldCloseScreenAfterFloatingRewardDone()
    {
        return true;
    }

    /// <summary>
    /// Method called immediately after an item is clicked but before animations.
    /// </summary>
    /// <param name="draftedItem">Item that was picked.</param>
    protected virtual void ApplyDraft(IDraftableUI draftedItem)
    {
        //Spawn floating reward for the drafted item then close the screen
        CreateFloatingReward(draftedItem, ShouldCloseScreenAfterFloatingRewardDone() ? Close : null);
    }

    /// <summary>
    /// Method called to create a reward based on the selected draft item.
    /// </summary>
    /// <param name="draftedItem">Item that was picked.</param>
    /// <param name="callback">Action called after reward was applied.</param>
    protected virtual void CreateFloatingReward(IDraftableUI draftedItem, Action callback)
    {
        // The base class grants nothing and just invokes the callback, so subclasses override this
        // to hand out the actual reward.
        callback?.Invoke();
    }

    /// <summary>
    /// Spawns the vfx for selecting an item.
    /// </summary>
    protected void SpawnSelectVFX(Transform itemTransform, Transform parentTransform)
    {
        GameObject vfx = gameVfxManager?.SpawnVfx(itemFocusFX.gameObject, itemTransform.position);
        vfx?.transform.SetParentKeepLocalScale(parentTransform);
    }

    private bool HideSkipFromRelicEffect()
    {
        bool hideSkip = false;
        foreach (RelicState relicState in saveManager.GetAllRelics())
        {
            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                if (relicEffect is IModifyDraftSkipRelicEffect skipRelicEffect)
                {
                    hideSkip |= skipRelicEffect.HideSkipButton;
                }
            }
        }

        return hideSkip;
    }

    private int GetGoldForSkippingFromRelicEffect()
    {
        int goldForSkipping = 0;
        foreach (RelicState relicState in saveManager.GetAllRelics())
        {
            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                if (relicEffect is IModifyDraftSkipRelicEffect skipRelicEffect)
                {
                    // Gold and pyre health costs are summed across every matching effect on every
                    // relic. The hide and cost flags are combined with OR, so any single effect is
                    // enough to set them.
                    goldForSkipping += skipRelicEffect.GoldForSkipping;
                }
            }
        }

        return goldForSkipping;
    }

    private bool DoesSkipCostPyreHealthFromRelicEffect()
    {
        bool doesSkipCost = false;
        foreach (RelicState relicState in saveManager.GetAllRelics())
        {
            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                if (relicEffect is IModifyDraftSkipRelicEffect skipRelicEffect)
                {
                    doesSkipCost |= skipRelicEffect.CostsPyreHealthInsteadOfGold;
                }
            }
        }

        return doesSkipCost;
    }

    private int GetPyreHealthCostForSkippingFromRelicEffect()
    {
        int pyreHealthCost = 0;
        foreach (RelicState relicState in saveManager.GetAllRelics())
        {
            foreach (IRelicEffect relicEffect in relicState.GetEffects())
            {
                if (relicEffect is IModifyDraftSkipRelicEffect skipRelicEffect)
                {
                    pyreHealthCost += skipRelicEffect.PyreHealthCostForSkipping;
                }
            }
        }

        return pyreHealthCost;
    }

    /// <summary>
    /// Skips the current drafting.
    /// </summary>
    protected virtual void SkipDraft()
    {
        // When a relic makes skipping cost pyre health, no gold is given at all. The screen is not
        // closed here, and the HP loss also triggers the damage-taken relic effects.
        if (DoesSkipCostPyreHealthFromRelicEffect())
        {
            int pyreHealthCost = GetPyreHealthCostForSkippingFromRelicEffect();
            playerManager.AdjustTowerHP(-pyreHealthCost, triggerDamageTakenRelicEffects: true);
            return;
        }

        //Give player gold for including not drafting
        int goldForSkipping = GetGoldForSkipping(saveManager.GetBalanceData().GetGoldForSkippingRewards());

        //Also apply the multiplier for including having not drafted
        int adjustedAmount = saveManager.AdjustGold(goldForSkipping);

        if (adjustedAmount > 0)
        {
            // Hides the skip button and stops input so it cannot be triggered twice while the gold
            // reward floats. The screen closes when that reward finishes.
            DisableInteraction();

            FloatingRewardUI.Data floatingReward = new FloatingRewardUI.Data
            {
                type = RewardType.Gold,
                count = saveManager.GetAdjustedGoldAmount(adjustedAmount, isReward: true),
                startPos = skipButton.transform.position,
                useAlternateYTween = true
            };

            floatingRewardManager.CreateFloatingReward(floatingReward, Close);
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// Disable the screen's UI from user interaction. Called when skip or item is chosen.
    /// </summary>
    protected virtual void DisableInteraction()
    {
        skipButton.gameObject.SetActive(false);
        CancelAnimateIn();
        foreach (IDraftableUI item in draftItems)
        {
            item.EnableInteractivity(false);
        }
    }

    /// <summary>
    /// Stops the AnimateIn coroutine and fully reveals all draft items.
    /// </summary>
    protected virtual void CancelAnimateIn()
    {
        //Instantly animate in if it was animating
        if (animateInCoroutine != null)
        {
            // Stopping the coroutine partway leaves animatingIn as it was, because only the
            // coroutine itself clears it.
            StopCoroutine(animateInCoroutine);
            animateInCoroutine = null;
        }

        foreach (IDraftableUI ui in draftItems)
        {
            // Always forces every item into its revealed state, even when no animation was
            // running.
            ui.SetRevealed(true);
        }
    }

    public override void NewProviderAvailable(IProvider provider)
    {
        base.NewProviderAvailable(provider);

        DepInjector.MapProvider(provider, ref saveManager);
        DepInjector.MapProvider(provider, ref cardManager);
        DepInjector.MapProvider(provider, ref floatingRewardManager);
        DepInjector.MapProvider(provider, ref playerManager);
        DepInjector.MapProvider(provider, ref relicManager);
        DepInjector.MapProvider(provider, ref preferencesManager);
        DepInjector.MapProvider(provider, ref graphicsSettingsManager);

        if (DepInjector.MapProvider(provider, ref gameVfxManager))
        {
            // Each VFX pool is set up only when the VFX manager is newly mapped from this
            // provider.
            gameVfxManager.SetupVfxPool(itemRevealFX.gameObject, null, 1, 1, false);
            gameVfxManager.SetupVfxPool(itemFocusFX.gameObject, null, 1, 1, false);
        }

        // Tooltip sides depend on both settings managers. They are recalculated whenever either
        // one arrives and both are present.
        if (provider is GraphicsSettingsManager or PreferencesManager && preferencesManager != null &&  graphicsSettingsManager != null)
        {
            UpdateTooltipSides();
        }

        if (provider is PreferencesManager)
        {
            // These listeners are removed in OnDestroy, but only if preferencesManager is still
            // mapped at that point.
            preferencesManager.screenSettingsPreferenceChanged.AddListener(HandleScreenSettingsChangedSignal);
            preferencesManager.uiScaleModeChanged.AddListener(HandleUIScaleModeSettingsChangedSignal);
        }
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);

        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref cardManager);
        DepInjector.UnmapProvider(removeProvider, ref floatingRewardManager);
        DepInjector.UnmapProvider(removeProvider, ref gameVfxManager);
        DepInjector.UnmapProvider(removeProvider, ref playerManager);
        DepInjector.UnmapProvider(removeProvider, ref relicManager);
        DepInjector.UnmapProvider(removeProvider, ref preferencesManager);
        DepInjector.UnmapProvider(removeProvider, ref graphicsSettingsManager);
    }

    #region Input

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (screenManager.TryHandleSettingsInput(triggeredMappingID))
        {
            return true;
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.Submit:
                // Submit only fires when the input is not held and the reveal has finished.
                if (!animatingIn && mapping.IsNotHeld())
                {
                    // Input may come from a child element of an item, so the search walks up to
                    // the owning draftable.
                    IDraftableUI item = triggeredUI?.component.GetComponentInParent<IDraftableUI>();
                    if (item != null)
                    {
                        ChooseItem(item);
                    }
                }
                break;

            case InputManager.Controls.PointerEnter:
                if (!animatingIn)
                {
                    IDraftableUI item = triggeredUI?.component.GetComponentInParent<IDraftableUI>();
                    if (item != null)
                    {
                        UpdateFocusedItem(item);
                        SoundManager.PlaySfxSignal.Dispatch("UI_HighlightLight");
                    }
                }
                break;

            case InputManager.Controls.PointerExit:
                if (!animatingIn)
                {
                    IDraftableUI item = triggeredUI?.component.GetComponentInParent<IDraftableUI>();
                    if (item != null)
                    {
                        UpdateFocusedItem(null);
                    }
                }
                break;

            case InputManager.Controls.ShowCardPreview:
                // Only card items support a preview. Other draftables ignore this input.
                if (currentlyFocusedItem is CardUI card)
                {
                    screenManager.ShowScreen(ScreenName.CardDetails, screen =>
                    {
                        (screen as CardDetailsScreen)?.ShowCard(card.GetCardState());
                        // Focus is cleared once the details screen is shown, so the card here does
                        // not stay enlarged behind it.
                        UpdateFocusedItem(null);
                    });
                }
                break;
        }

        // The skip check runs for every mapping after the switch. The method always returns true,
        // so this screen consumes all input it receives.
        if (skipButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            ChooseItem(null);
        }

        return true;
    }

    #endregion

    #region Focused Item (Card) Behavior

    protected virtual void UpdateFocusedItem(IDraftableUI item)
    {
        // A focus tween starts only when the focused item actually changes. Repeating the same
        // item just refreshes currentlyFocusedItem.
        if (item != previouslyFocusedItem)
        {
            ResetFocusedItem();

            if (item != null)
            {
                DoFocusTween(item.contentTransform, focused: true);
                previouslyFocusedItem = item;
            }
        }

        currentlyFocusedItem = item;
    }

    protected virtual void ResetFocusedItem()
    {
        if (previouslyFocusedItem != null)
        {
            DoFocusTween(previouslyFocusedItem.contentTransform, focused: false);
            previouslyFocusedItem = null;
        }
    }

    public static Tween DoFocusTween(Transform target, bool focused)
    {
        float scale = 1f;
        if (focused)
        {
            // Focus scale depends on the current UI scale mode: 1.2 for large UI, otherwise 1.08.
            scale = PreferencesManager.Instance.UseLargeUIScale() ? 1.2f : 1.08f;
        }
        return target.DOScale(scale, 0.02f).SetEase(Ease.InOutQuad);
    }

    #endregion

    private void HandleScreenSettingsChangedSignal(GraphicsSettingsManager.ScreenSettings obj)
    {
        UpdateTooltipSides();
    }

    private void HandleUIScaleModeSettingsChangedSignal(PreferencesManager.UIScaleMode obj)
    {
        UpdateTooltipSides();
    }

    public override void SetScreenInteractable(bool setInteractable)
    {
        base.SetScreenInteractable(setInteractable);
        if (!setInteractable)
        {
            // Clearing focus here shrinks the card back and stops a preview request from targeting
            // it while the screen is inactive.
            UpdateFocusedItem(null);
            // Needed so that card previews don't show weird even if left open:
            // CardDetailsScreen.Close can't tell this since the card's panel is disabled
        }
    }
}
