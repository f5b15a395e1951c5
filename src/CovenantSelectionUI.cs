/*
 * Drives the ascension-level picker: a level-down and a level-up button whose level is clamped
 * between 0 and a maximum and mirrored onto a ChallengeCovenantUI. Initialize reads the current
 * and maximum levels and the enabled DLCs from the save, then forwards each button's state change
 * through StateChangedSignal. Input arrives through ApplyScreenInput, which tries the two buttons
 * first, then the left/right and scroll controls, and records pointer presses so Update can repeat
 * the step while a button is held. Every real level change goes through AdjustLevel, which raises
 * AscensionLevelChanged, refreshes the display and button states, and raises StateChangedSignal.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class CovenantSelectionUI : MonoBehaviour
{
    [SerializeField] private GameUISelectableButton externalButton;
    [SerializeField] private GameUISelectableWithNavigation externalSelectable;
    [SerializeField]
    [AssertNotNull]
    private ChallengeCovenantUI covenantUI;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton levelUpButton;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton levelDownButton;
    /// <summary>
    /// Delay before a held button starts repeating; after that each repeat waits HoldTime.
    /// </summary>
    private const float InitialHoldTime = 0.5f;
    private const float HoldTime = 0.1f;
    /// <summary>
    /// The component under the pointer while it is pressed; set and cleared only by PointerPress
    /// input and cleared in Update once neither level button can act.
    /// </summary>
    private IGameUIComponent pressedButton;
    private readonly List<DLC> enabledDlcs = new List<DLC>();
    public readonly Signal<int> AscensionLevelChanged = new Signal<int>();
    public readonly Signal StateChangedSignal = new Signal();
    /// <summary>
    /// Local level value; GetLevel returns this, while CurrentLevel reads the value held by
    /// covenantUI.
    /// </summary>
    private int currentLevel;
    private int maxLevel;
    /// <summary>
    /// While true, AdjustLevel refuses changes and both buttons are drawn disabled; every path
    /// shown here sets it to false.
    /// </summary>
    private bool hasRequiredLevel;
    private float holdCountdown;

    public int CurrentLevel => covenantUI.CurrentLevel;
    public TooltipProviderComponent CovenantUITooltipProvider => covenantUI.TooltipProvider;

    /// <summary>
    /// Hold-to-repeat: with InitialHoldTime 0.5 and HoldTime 0.1, holding level-up from 3 with max
    /// 5 gives 4 at 0.5s and 5 at 0.6s. Repeats continue while the held button stays interactable;
    /// the first tick where neither held level button is interactable clears pressedButton.
    /// </summary>
    private void Update()
    {
        if (pressedButton != null)
        {
            holdCountdown -= Time.deltaTime;
            if (holdCountdown <= 0.0f)
            {
                holdCountdown = HoldTime;
                if (pressedButton.IsGameUIComponent(levelDownButton) && levelDownButton.interactable)
                {
                    AdjustLevel(-1);
                    return;
                }

                if (pressedButton.IsGameUIComponent(levelUpButton) && levelUpButton.interactable)
                {
                    AdjustLevel(1);
                    return;
                }

                pressedButton = null;
            }
        }
    }

    /// <summary>
    /// Must run before input is handled, since it loads the level range and DLC list that
    /// AdjustLevel and RefreshLevelDisplay rely on.
    /// </summary>
    public void Initialize(SaveManager saveManager)
    {
        currentLevel = saveManager.GetMetagameSave().GetCurrentAscensionLevel();
        maxLevel = saveManager.GetMetagameSave().GetMaxAscensionLevel(false);
        hasRequiredLevel = false;
        enabledDlcs.Clear();
        enabledDlcs.AddRange(saveManager.GetInstalledAndMetagameEnabledDLCs());

        levelUpButton.StateChangedSignal.AddListener(() => this.StateChangedSignal.Dispatch());
        levelDownButton.StateChangedSignal.AddListener(() => this.StateChangedSignal.Dispatch());

        RefreshLevelDisplay();
    }

    private void OnDestroy()
    {
        levelUpButton.StateChangedSignal.RemoveListener(() => this.StateChangedSignal.Dispatch());
        levelDownButton.StateChangedSignal.RemoveListener(() => this.StateChangedSignal.Dispatch());
    }

    public void SetLevel(int level)
    {
        SetLevel(level, enabledDlcs);
    }

    public void SetLevel(int level, IReadOnlyList<DLC> setEnabledDlcs)
    {
        this.enabledDlcs.Clear();
        this.enabledDlcs.AddRange(setEnabledDlcs);
        currentLevel = level;
        hasRequiredLevel = false;
        RefreshLevelDisplay();
    }

    /// <summary>
    /// Editable mode enables the external button and disables the external selectable, and the
    /// reverse when not editable. maxLevel is assigned after the inner SetLevel has already
    /// refreshed, so the second RefreshLevelDisplay is what makes the button states follow the new
    /// maximum.
    /// </summary>
    public void SetLevel(int level, IReadOnlyList<DLC> setEnabledDlcs, int maxLevel, bool editable)
    {
        if (externalButton != null)
        {
            externalButton.interactable = editable;
        }

        if (externalSelectable != null)
        {
            externalSelectable.interactable = !editable;
        }

        SetLevel(level, setEnabledDlcs);
        this.maxLevel = maxLevel;
        RefreshLevelDisplay();
    }

    public int GetLevel()
    {
        return currentLevel;
    }

    /// <summary>
    /// Scroll steps of ±99 act as jumps to either end, because AdjustLevel clamps the result to
    /// 0..maxLevel.
    /// </summary>
    private int GetLevelAdjustment(InputManager.Controls control)
    {
        switch (control)
        {
            case InputManager.Controls.Left:
                return -1;
            case InputManager.Controls.Right:
                return 1;
            case InputManager.Controls.ScrollUp:
                return -99;
            case InputManager.Controls.ScrollDown:
                return 99;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Returns true only when the clamped level actually differs, e.g. level 0 with amount -1
    /// clamps back to 0 and returns false with no signals sent.
    /// </summary>
    private bool AdjustLevel(int amount)
    {
        if(hasRequiredLevel)
        {
            return false;
        }

        var newLevel = Mathf.Clamp(currentLevel + amount, 0, maxLevel);
        if (currentLevel != newLevel)
        {
            currentLevel = newLevel;
            this.AscensionLevelChanged.Dispatch(currentLevel);
            RefreshLevelDisplay();
            this.StateChangedSignal.Dispatch();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Level-down is enabled only above 0 and level-up only below maxLevel, and both are disabled
    /// while hasRequiredLevel is set.
    /// </summary>
    private void RefreshLevelDisplay()
    {
        covenantUI.SetLevel(currentLevel, enabledDlcs);
        levelDownButton.SetState(currentLevel > 0 && !hasRequiredLevel ? GameUISelectableButton.State.Enabled : GameUISelectableButton.State.Disabled);
        levelUpButton.SetState(currentLevel < maxLevel && !hasRequiredLevel ? GameUISelectableButton.State.Enabled : GameUISelectableButton.State.Disabled);
    }

    public bool IsCurrentlyHighlightedOrSelected()
    {
        return (externalButton != null && (externalButton.IsCurrentlyHighlighted() || externalButton.IsCurrentlySelected())) || levelUpButton.IsCurrentlyHighlighted() || levelUpButton.IsCurrentlySelected() || levelDownButton.IsCurrentlyHighlighted() || levelDownButton.IsCurrentlySelected();
    }

    /// <summary>
    /// Returns true when the input was consumed. A triggered level button counts as consumed even
    /// when AdjustLevel could not change the level at a limit.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Left/right and scroll handling below depend on these flags, which need a
        // navigation-based input mode and a triggering component.
        var usingNavigationInput = InputManager.Inst.currentInputModeUsesNavigation && triggeredUI != null;
        var screenButtonTriggered = usingNavigationInput && triggeredUI != null && (triggeredUI.IsGameUIComponent(externalButton) || triggeredUI.IsGameUIComponent(externalSelectable));
        var covenantUITriggered = usingNavigationInput && triggeredUI != null && (triggeredUI.IsGameUIComponent(levelDownButton) || triggeredUI.IsGameUIComponent(levelUpButton));

        if (levelDownButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            this.AdjustLevel(-1);
            return true;
        }

        if (levelUpButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            this.AdjustLevel(1);
            return true;
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.Left:
            case InputManager.Controls.Right:
            {
                // Left/right step by one when focus is on the external controls or on a level
                // button; an unchanged level leaves the input unconsumed.
                if ((screenButtonTriggered || covenantUITriggered) && this.AdjustLevel(GetLevelAdjustment(triggeredMappingID)))
                {
                    if (screenButtonTriggered)
                    {
                        //only dispatch the state change if we acted on the external button.  Covenant component handles other buttons.
                        this.StateChangedSignal.Dispatch();
                    }

                    return true;
                }

                break;
            }
            case InputManager.Controls.ScrollDown:
            case InputManager.Controls.ScrollUp:
            {
                // Scrolling is only taken when focus is on the external controls.
                if (screenButtonTriggered && this.AdjustLevel(GetLevelAdjustment(triggeredMappingID)))
                {
                    this.StateChangedSignal.Dispatch();
                    return true;
                }

                break;
            }
            // A press records the component and restarts the initial delay; a release clears it.
            // The return says whether a hold is now being tracked.
            case InputManager.Controls.PointerPress:
            {
                var pointerDown = mapping.gestureID == InputGesture.Pressed;
                pressedButton = pointerDown ? triggeredUI : null;
                holdCountdown = InitialHoldTime;
                return pressedButton != null;
            }
            case InputManager.Controls.PointerEnter:
            {
                if (screenButtonTriggered)
                {
                    //only dispatch the state change if we acted on the external button.  Covenant component handles other buttons.
                    this.StateChangedSignal.Dispatch();
                    return true;
                }

                break;
            }
            case InputManager.Controls.PointerExit:
            {
                if (screenButtonTriggered)
                {
                    // Leaving the external controls with the pointer hides every open tooltip.
                    CoreSignals.HideAllTooltips.Dispatch();
                    return true;
                }

                break;
            }
        }

        return false;
    }
}
