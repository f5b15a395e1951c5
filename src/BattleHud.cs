/*
 * Drives the battle HUD: the pile counters, energy, the end-turn and undo buttons, the next-turn
 * resource previews and the HUD slide animation. Managers arrive through the dependency injector,
 * and NewProviderAvailable subscribes to each one's signals as soon as it is mapped; OnDestroy
 * unsubscribes from whichever managers are still set. Both turn buttons share one
 * EndTurnButtonState, whose flags are set by combat, screen, hand-selection and card-animation
 * signals and then re-applied through UpdateEndTurnButton. For the undo button, ApplyScreenInput
 * only records how long it is held; Update turns that time into a fill amount and undoes once the
 * hold threshold is reached.
 */
using System.Collections.Generic;
using Coffee.UIExtensions;
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using UnityEngine;
using UnityEngine.UI;

public sealed class BattleHud : MonoBehaviour, IClient
{
    /// <summary>
    /// SetActive and KillCamHide move every entry between its normal and alternative dimensions
    /// together, and OnDestroy kills their tweens.
    /// </summary>
    [SerializeField]
    List<TransformResizer> transformsToAnimateIn = null;

    [SerializeField]
    EnergyUI energyUI = null;
    
    [SerializeField]
    EndTurnUI endTurnButton = null;

    [SerializeField]
    UndoTurnUI undoTurnButton = null;

    [SerializeField]
    Image undoTurnFill = null;

    [SerializeField]
    CardPileCountUI deckUI = null;

    [SerializeField]
    CardPileCountUI discardUI = null;

    [SerializeField]
    CardPileCountUI exhaustedUI = null;

    [SerializeField]
    CardPileCountUI eatenUI = null;
    
    /// <summary>
    /// Shown only while the matching pile holds at least one card; HandleCardPilesChangedSignal
    /// sets this.
    /// </summary>
    [SerializeField]
    private GameObject exhaustedUIRoot = null;
    [SerializeField]
    private GameObject eatenUIRoot = null;

    [SerializeField]
    private ParticleSystem reshuffleVFX = null;
    
    /// <summary>
    /// The next-turn previews also get first claim on input in ApplyScreenInput and are told about
    /// every screen change.
    /// </summary>
    [SerializeField]
    private BattleResourceIncreaseDisplay energyIncreaseUI = null;
    
    [SerializeField]
    private BattleResourceIncreaseDisplay cardIncreaseUI = null;

    [SerializeField]
    private AbilityCounterUI abilityCounterUI;

    [SerializeField]
    private Transform toggleTooltipsHint = null;

    /// <summary>
    /// NewProviderAvailable fills these and ProviderRemoved clears them, so any of them can be null
    /// in between; OnDestroy checks each one for that reason.
    /// </summary>
    private ScreenManager screenManager;
    private SaveManager saveManager;
    private CardManager cardManager;
    private CombatManager combatManager;
    private PlayerManager playerManager;
    private SoundManager soundManager;
    private ReplayManager replayManager;
    private HandUI handUI = null;
    /// <summary>
    /// Gates both buttons, since the undo button is also limited by ShouldBeActive.
    /// </summary>
    private readonly EndTurnButtonState endTurnButtonState = new EndTurnButtonState();

    /// <summary>
    /// The held time last reported by ApplyScreenInput; Update reads it and then zeroes it every
    /// frame, so it stays nonzero only while input keeps reporting a hold.
    /// </summary>
    private float undoTimeHeld = default;
    /// <summary>
    /// While true, a hold of the undo key's own mapping is ignored; it is set at start and after
    /// each completed hold-undo, and cleared once that key is seen released.
    /// </summary>
    private bool shouldDebounceUndoKey;

    private bool isCheatHidingHud;

    /// <summary>
    /// A Handle above zero means the held sound is currently playing.
    /// </summary>
    private AudioHandle undoHeldSoundHandle;
    
    /// <summary>
    /// Each flag is one reason to block the turn buttons.
    /// </summary>
    private class EndTurnButtonState
    {
        public bool isInCombatPhase;
        public bool isSelectingCardToFreeze;
        public bool isPlayingCardAnim;
        public bool isDoingAutoplay;
        public bool isMixing;

        /// <summary>
        /// True only when no flag is set, so if a card-add animation runs while the elixir screen
        /// is open, both flags must clear before the buttons come back.
        /// </summary>
        public bool ShouldBeActive()
        {
            return !isInCombatPhase && !isSelectingCardToFreeze && !isPlayingCardAnim && !isDoingAutoplay && !isMixing;
        }
    }
    
    void Start()
    {
        // Registering with the injector is what leads to NewProviderAvailable calls; the card
        // animator events are static, so they are hooked here once rather than per provider.
        DepInjector.AddClient(this);
        CardAnimator.CardAddedAnimationStarted.AddListener(HandleCardAddedAnimationStarted);
        CardAnimator.CardAddedAnimationFinished.AddListener(HandleCardAddedAnimationFinished);
        undoTurnFill.fillAmount = 0.0f;
        // Starting debounced means an undo key already held when the HUD appears does not begin a
        // hold until it has been released once.
        shouldDebounceUndoKey = true;
    }

    void OnDestroy()
    {
        // Every listener added here or in NewProviderAvailable is removed; each manager is
        // null-checked because it may never have been provided or may already be unmapped.
        DepInjector.Remove<BattleHud>(this);

        if (screenManager != null)
        {
            screenManager.screenChangedSignal.RemoveListener(HandleScreenChanged);
        }

        if (cardManager != null)
        {
            cardManager.cardPilesChangedSignal.RemoveListener(HandleCardPilesChangedSignal);
        }

        if (cardManager != null)
        {
            cardManager.handSelectionUIActive.RemoveListener(HandleHandSelectionUIActive);
        }

        if (cardManager != null)
        {
            cardManager.deckShuffledSignal.RemoveListener(HandleDeckShuffle);
        }

        if (combatManager != null)
        {
            combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
        }

        if (combatManager != null)
        {
            combatManager.monsterTurnPlayerHasControlSignal.RemoveListener(HandleCombatPlayerControlSignal);
        }

        if (combatManager != null)
        {
            combatManager.energyNextTurnChangedSignal.RemoveListener(HandleEnergyNextTurnChanged);
            combatManager.cardDrawNextTurnChangedSignal.RemoveListener(HandleCardDrawNextTurnChanged);
        }

        if (playerManager != null)
        {
            playerManager.energyChangedSignal.RemoveListener(HandleEnergyChanged);
        }

        if (saveManager != null)
        {
            saveManager.undoCountSignal.RemoveListener(HandleUndoCountChanged);
        }

        if(handUI != null)
        {
            handUI.ViewCharacterModeChangedSignal.RemoveListener(HandleViewCharacterModeChanged);
        }

        CardAnimator.CardAddedAnimationStarted.RemoveListener(HandleCardAddedAnimationStarted);
        CardAnimator.CardAddedAnimationFinished.RemoveListener(HandleCardAddedAnimationFinished);

        // Stops any slide tweens still running on the animated transforms.
        transformsToAnimateIn.ForEach(t => t.DOKill());
        cardManager = null;
    }

    void Update()
    {
        // Handle time held for undo button
        if (saveManager != null)
        {
            float threshold = saveManager.GetBalanceData().GetAnimationTimingData().holdToSkipDelay;
            
            // The epsilon keeps the division defined when the threshold is zero; with a threshold
            // of 1 second and 0.25 seconds held, the image is a quarter filled.
            undoTurnFill.fillAmount = Mathf.Clamp01(undoTimeHeld / (threshold + float.Epsilon));
            // Reaching the threshold re-arms the debounce, so the same continued press cannot
            // start another hold at once; it then plays the completion sound and undoes.
            if (undoTimeHeld >= threshold) {
                shouldDebounceUndoKey = true;
                soundManager.PlaySfx("Undo_Complete");
                UndoTurn();
            }

            // ApplyScreenInput must report the held time again next frame, otherwise the fill
            // drops back to zero.
            undoTimeHeld = 0.0f;
        }
    }

    public void SetActive(bool active, bool animate = false, float delay = 0)
    {
        // Showing eases out and hiding eases in; animate gives a 0.5 second tween, otherwise the
        // change is instant, and delay passes through to each transform.
        Ease ease = active ? Ease.OutCubic : Ease.InCubic;
        transformsToAnimateIn.ForEach(t =>
        {
            // Alternative dimensions are applied when hiding, hence the negation.
            t.ApplyAlternativeDimensions(!active, animate ? 0.5f : 0f, ease, delay);
        });
    }

    public void KillCamHide()
    {
        // Always hides with a shorter 0.2 second tween and no delay, whatever SetActive last did.
        transformsToAnimateIn.ForEach(t => { t.ApplyAlternativeDimensions(true, 0.2f, Ease.InCubic, 0f); });
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref replayManager);
        // A true result marks a newly mapped manager, and that is when its signals are subscribed.
        if (DepInjector.MapProvider(newProvider, ref handUI))
        {
            handUI.ViewCharacterModeChangedSignal.AddListener(HandleViewCharacterModeChanged);
            // Refreshed at once so the hint matches the hand's current mode without waiting for
            // its next change signal.
            RefreshTooltipHint();
        }
        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            saveManager.undoCountSignal.AddListener(HandleUndoCountChanged);
        }
        if (DepInjector.MapProvider(newProvider, ref screenManager))
        {
            screenManager.screenChangedSignal.AddListener(HandleScreenChanged);
        }
        if (DepInjector.MapProvider(newProvider, ref cardManager))
        {
            cardManager.cardPilesChangedSignal.AddListener(HandleCardPilesChangedSignal);
            cardManager.handSelectionUIActive.AddListener(HandleHandSelectionUIActive);
            cardManager.deckShuffledSignal.AddListener(HandleDeckShuffle);
        }
        if (DepInjector.MapProvider(newProvider, ref combatManager))
        {
            combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
            combatManager.monsterTurnPlayerHasControlSignal.AddListener(HandleCombatPlayerControlSignal);
            combatManager.energyNextTurnChangedSignal.AddListener(HandleEnergyNextTurnChanged);
            combatManager.cardDrawNextTurnChangedSignal.AddListener(HandleCardDrawNextTurnChanged);
        }
        if (DepInjector.MapProvider(newProvider, ref playerManager))
        {
            playerManager.energyChangedSignal.AddListener(HandleEnergyChanged);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
        
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider(removeProvider, ref soundManager);
        DepInjector.UnmapProvider(removeProvider, ref replayManager);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref screenManager);
        DepInjector.UnmapProvider(removeProvider, ref cardManager);
        DepInjector.UnmapProvider(removeProvider, ref combatManager);
        DepInjector.UnmapProvider(removeProvider, ref playerManager);
        DepInjector.UnmapProvider(removeProvider, ref handUI);
    }

    void OpenDeckScreen(DeckScreen.Mode deckMode)
    {
        soundManager.PlaySfx("UI_PlayButtonSelected_HUD");
        // The callback receives the activated screen and sets it to show the pile the caller
        // chose; the cast requires the deck screen to be a DeckScreen.
        screenManager.SetScreenActive(ScreenName.Deck, true, delegate (IScreen screen)
        {
            ((DeckScreen)screen).Setup(new DeckScreen.Params() { mode = deckMode });
        });
    }

    void EndTurn()
    {
        // Input is ignored while the button is inactive, for example during card-add animations or
        // hand selection.
        if (!endTurnButton.Active)
        {
            return;
        }
        soundManager.PlaySfx("UI_EndTurn");
        // Navigation stays off until the callback reports the monster-turn phase; for other phases
        // it is restored later by control signals such as HandleCombatPlayerControlSignal.
        ToggleNavigation(false);
        combatManager.EndMonsterTurn(delegate (CombatManager.Phase phase)
        {
            if (phase == CombatManager.Phase.MonsterTurn)
            {
                ToggleNavigation(true);
            }
        });
    }

    void UndoTurn()
    {
        // Within this class this is called only from Update, after a hold reaches its threshold.
        soundManager.PlaySfx("UI_Click");
        ToggleNavigation(false);
        saveManager.UndoTurn(false);
    }

    void HandleScreenChanged()
    {
        // An open elixir screen blocks both turn buttons.
        endTurnButtonState.isMixing = screenManager.GetScreenActive(ScreenName.Elixir);
        UpdateEndTurnButton();

        energyIncreaseUI.HandleScreenChanged();
        cardIncreaseUI.HandleScreenChanged();
    }

    private void HandleEnergyChanged(int energy)
    {
        endTurnButton.SetEnergy(energy);
        energyUI.SetEnergy(energy, saveManager.IsInUndoMode);
    }

    private void HandleCardPilesChangedSignal(CardManager.CardPileInformation cardPileInformation)
    {
        int drawCount;
        int disIncrement;
        int exhaustCount;
        int eatenCount;
        // This HUD does not show the second pile value, so it is discarded.
        cardPileInformation.Extract(out drawCount, out _, out disIncrement, out exhaustCount, out eatenCount);
        
        // Each widget is optional, and a missing one is skipped.
        if (deckUI != null)
        {
            deckUI.Set(drawCount);
        }

        if (discardUI != null)
        {
            discardUI.Set(disIncrement);
        }

        // An exhaust count of 0 hides the pile's root, while its counter below is still set to 0.
        if (exhaustedUIRoot != null)
        {
            exhaustedUIRoot.SetActive(exhaustCount > 0);
        }

        if (exhaustedUI != null)
        {
            exhaustedUI.Set(exhaustCount);
        }

        if (eatenUIRoot != null)
        {
            eatenUIRoot.SetActive(eatenCount > 0);
        }
        
        if (eatenUI != null)
        {
            eatenUI.Set(eatenCount);
        }
    }

    void HandleEnergyNextTurnChanged(BattleResourceIncreaseDisplay.Data data)
    {
        energyIncreaseUI.OrNull()?.Set(data);
    }
    
    void HandleCardDrawNextTurnChanged(BattleResourceIncreaseDisplay.Data data)
    {
        cardIncreaseUI.OrNull()?.Set(data);
    }

    void HandleUndoCountChanged()
    {
        UpdateUndoTurnButton();
    }

    void HandleViewCharacterModeChanged(bool enabled)
    {
        RefreshTooltipHint();
    }

    void RefreshTooltipHint()
    {
        // Also hidden whenever the hand UI is not mapped.
        toggleTooltipsHint.gameObject.SetActive(handUI != null && handUI.IsInViewCharactersMode());
    }

    void UpdateEndTurnButton()
    {
        if (endTurnButton != null)
        {
            endTurnButton.SetActive(endTurnButtonState.ShouldBeActive());
        }

        // Undo availability depends on the same state, so it is refreshed after every end-turn
        // update.
        UpdateUndoTurnButton();
    }

    void UpdateUndoTurnButton()
    {
        // When IsFtueRun is set, the undo button is hidden and nothing else about it is updated.
        if (saveManager != null && saveManager.IsFtueRun)
        {
            if (undoTurnButton.gameObject.activeSelf)
            {
                undoTurnButton.gameObject.SetActive(false);
            }

            return;
        }

        // activeSelf is checked first so SetActive is called only on a real change.
        if (!undoTurnButton.gameObject.activeSelf)
        {
            undoTurnButton.gameObject.SetActive(true);
        }

        // Shows the undos used this turn against the number allowed per turn.
        undoTurnButton.SetUndos(saveManager.GetReplayData().GetNumUndosUsedThisTurn(), saveManager.GetNumUndosPerTurn());
        undoTurnButton.SetDisabledByMutator(saveManager.GetMutatorDisablingUndo());
        // Interactable only when the shared state allows it and at least one undo remains.
        undoTurnButton.SetActive(endTurnButtonState.ShouldBeActive() && undoTurnButton.HasUndos());
    }

    void HandleCombatPhaseSignal(CombatManager.Phase phase)
    {
        // The flag is the inverse of the combat manager's own show decision; the phase argument is
        // not used.
        endTurnButtonState.isInCombatPhase = !combatManager.ShouldShowEndTurnButton();
        UpdateEndTurnButton();
    }

    void ToggleNavigation(bool isActive)
    {
        // Each assigned HUD widget has controller navigation switched on or off, and then the hand
        // is asked to refresh its own navigation.
        if (energyUI != null)
        {
            energyUI.ToggleNavigation(isActive);
        }

        if (deckUI != null)
        {
            deckUI.ToggleNavigation(isActive);
        }

        if (eatenUI != null)
        {
            eatenUI.ToggleNavigation(isActive);
        }

        if (exhaustedUI != null)
        {
            exhaustedUI.ToggleNavigation(isActive);
        }

        if (eatenUI != null)
        {
            eatenUI.ToggleNavigation(isActive);
        }

        if (endTurnButton != null)
        {
            endTurnButton.ToggleNavigation(isActive);
        }

        if (undoTurnButton != null)
        {
            undoTurnButton.ToggleNavigation(isActive);
        }

        if (discardUI != null)
        {
            discardUI.ToggleNavigation(isActive);
        }

        if (handUI != null)
        {
            handUI.RefreshHandNavigation();
        }
    }

    void HandleCombatPlayerControlSignal(bool playerHasControl)
    {
        // Besides updating the buttons, widget navigation follows whether the player has control.
        endTurnButtonState.isInCombatPhase = !combatManager.ShouldShowEndTurnButton();
        UpdateEndTurnButton();
        ToggleNavigation(playerHasControl);
    }

    void HandleHandSelectionUIActive(bool active)
    {
        // While the card-to-freeze selection is open, both turn buttons stay blocked.
        endTurnButtonState.isSelectingCardToFreeze = active;
        UpdateEndTurnButton();
    }

    void HandleDeckShuffle(bool initialShuffle)
    {
        // No reshuffle effect plays for the initial shuffle or while in undo mode.
        if (!initialShuffle && !saveManager.IsInUndoMode)
        {
            reshuffleVFX.OrNull()?.Play();
        }
    }

    public GameUISelectableButton GetEndTurnButton()
    {
        return endTurnButton.Button;
    }

    public GameUISelectableButton GetUndoTurnButton()
    {
        return undoTurnButton.Button;
    }

    /// <summary>
    /// The end-turn button serves as this HUD's default selection.
    /// </summary>
    public IGameUIComponent GetDefaultGameUISelectable()
    {
        return endTurnButton.Button;
    }

    /// <summary>
    /// These world positions are the targets used when cards animate to or from each pile.
    /// </summary>
    public Vector3 GetDiscardPileLocation()
    {
        return discardUI.cardAnimationAnchor.position;
    }

    public Vector3 GetDrawPileLocation()
    {
        return deckUI.cardAnimationAnchor.position;
    }
    
    public Vector3 GetEatenPileLocation()
    {
        return eatenUI.cardAnimationAnchor.position;
    }

    public Vector3 GetConsumePileLocation(bool forCardAnimation = true)
    {
        // False returns the pile's center anchor instead of its card animation anchor.
        return forCardAnimation ? exhaustedUI.cardAnimationAnchor.position : exhaustedUI.centerAnchor.position;
    }

    private void HandleCardAddedAnimationStarted(int currentAddedCardsCount)
    {
        // Set on every start, but cleared only by a finish event that reports zero cards.
        endTurnButtonState.isPlayingCardAnim = true;
        UpdateEndTurnButton();
    }
    
    private void HandleCardAddedAnimationFinished(int currentAddedCardsCount)
    {
        // A finish reporting 1 leaves the buttons blocked; only one reporting 0 releases them.
        if (currentAddedCardsCount == 0)
        {
            endTurnButtonState.isPlayingCardAnim = false;
            UpdateEndTurnButton();
        }
    }
    
    public void SetCheatHidingHud(bool setCheatHidingHud)
    {
        isCheatHidingHud = setCheatHidingHud;
    }
    
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Handlers are tried in a fixed order, and the first one that consumes the input returns
        // true: previews, the four pile buttons, end turn, the ability counter, then the undo
        // hold.
        if (energyIncreaseUI.ApplyScreenInput(triggeredUI, triggeredMappingID) || cardIncreaseUI.ApplyScreenInput(triggeredUI, triggeredMappingID))
        {
            return true;
        }
        
        if (deckUI.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            OpenDeckScreen(DeckScreen.Mode.DrawPile);
            return true;
        }

        if (discardUI.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            OpenDeckScreen(DeckScreen.Mode.DiscardPile);
            return true;
        }

        if (exhaustedUI.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            OpenDeckScreen(DeckScreen.Mode.ExhaustedPile);
            return true;
        }
        
        if (eatenUI.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            OpenDeckScreen(DeckScreen.Mode.EatenPile);
            return true;
        }

        // The flag set by SetCheatHidingHud is consulted only here.
        if (endTurnButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID, isCheatHidingHud))
        {
            EndTurn();
            return true;
        }

        if (abilityCounterUI.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            abilityCounterUI.MoveCameraToNearestAbilityUnit();
            return true;
        }
        
        // A hold counts for nothing while a mutator disables undo.
        if (undoTurnButton.Button.IsHeld(mapping, triggeredUI, triggeredMappingID) && !saveManager.IsUndoDisabledByMutator())
        {
            // A held peek key only counts once it has been released since the last undo
            if (!(undoTurnButton.Button.IsOnClickedMappingID(triggeredMappingID) && mapping.IsID(InputManager.Controls.Undo)) || !shouldDebounceUndoKey)
            {
                // The held sound starts once per hold, because a positive handle means it is
                // already playing.
                if (undoHeldSoundHandle.Handle <= 0 && soundManager != null)
                {
                    undoHeldSoundHandle = soundManager.PlaySfx("Undo_Held");
                }
                
                // Only the duration is stored here; Update compares it with the threshold and
                // performs the undo.
                undoTimeHeld = mapping.GetHeldTime();
                return true;
            }
        }
        
        // When the undo key's mapping is seen not held, the debounce clears, so its next hold
        // counts again.
        if (shouldDebounceUndoKey && undoTurnButton.Button.IsOnClickedMappingID(triggeredMappingID) && mapping.IsID(InputManager.Controls.Undo) && mapping.IsNotHeld())
        {
            shouldDebounceUndoKey = false;
        }

        // Any input that finds the undo button not held stops the held sound and invalidates the
        // handle, so the next hold can start the sound again.
        if (!undoTurnButton.Button.IsHeld(mapping, triggeredUI, triggeredMappingID) && undoHeldSoundHandle.Handle > 0 && soundManager != null)
        {
            soundManager.StopSfx(undoHeldSoundHandle);
            undoHeldSoundHandle.Handle = AudioHandle.INVALID_HANDLE;
        }

        // False tells the caller that no HUD element used this input.
        return false;
    }
}
