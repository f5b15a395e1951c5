/*
 * Drives the start/continue/submit buttons of the challenge details screen and the daily countdown
 * beside them. Initialize stores the mode, end time, whether a run can be continued and the DLC
 * lock, then refreshes the countdown, which in turn refreshes the buttons. Update keeps the
 * countdown ticking only while it is active. SetCanSubmitChallenge and SetSubmitting update flags
 * and redraw the buttons. TryTriggerButton maps a press to a SubmitButtonResult for the screen.
 */
using LansaLix;
using System;
using TMPro;
using UnityEngine;

public class ChallengeSubmitButton : MonoBehaviour
{
    [SerializeField] private GameUISelectableButton newRunButton;

    [SerializeField] private GameUISelectableButton continueRunButton;

    [SerializeField] private TMP_Text newRunButtonLabel;

    [SerializeField] private TMP_Text continueRunButtonLabel;

    [SerializeField] private Spinner buttonSpinner;
    
    [SerializeField] private GameObject timeLeftRoot;
    [SerializeField] private TMP_Text timeLeftLabel;

    [SerializeField] private TooltipProviderComponent tooltipProvider;
    [SerializeField, LocalizedTextKey(true)]
    private string tooltipRailforgeDlcLockedKey = string.Empty;

    [Space]
    [SerializeField, LocalizedTextKey(true)] private string timeLeftFormatKey;
    [SerializeField, LocalizedTextKey(true)] private string startRunButtonKey;
    [SerializeField, LocalizedTextKey(true)] private string challengeOverKey;
    [SerializeField, LocalizedTextKey(true)] private string submitChallengeKey;

    private ChallengeDetailsScreen.Mode mode;

    /// <summary>
    /// True only in daily mode while the end time is still ahead; it gates both the per-frame
    /// refresh and whether the daily start button is usable.
    /// </summary>
    private bool isChallengeCountdownActive = false;
    private DateTime challengeEndTime;
    private bool hasContinuableRun;
    private bool canSubmitChallenge;
    private bool submitting;
    private bool isRailforgedLocked = false;

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        if (!hasContinuableRun)
        {
            return newRunButton;
        }
        return continueRunButton;
    }

    /// <summary>
    /// RefreshTimeLeft always ends in ToggleChallengeCountdown here, because the countdown flag
    /// starts false, so the buttons are drawn on every path through Initialize.
    /// </summary>
    public void Initialize(ChallengeDetailsScreen.Mode mode, DateTime challengeEndTime, bool hasContinuableRun, bool isRailforgedLocked)
    {
        this.mode = mode;
        this.challengeEndTime = challengeEndTime;
        this.hasContinuableRun = hasContinuableRun;
        this.isRailforgedLocked = isRailforgedLocked;

        RefreshTimeLeft();

        // A locked run disables presses on the new-run button and shows the locked-DLC tooltip.
        if (isRailforgedLocked) {
            newRunButton.SetDisablePressed(true);
            SetLockedRailforgedTooltip(true);
        }
    }

    public void SetCanSubmitChallenge(bool canSubmitChallenge)
    {
        this.canSubmitChallenge = canSubmitChallenge;
        RefreshButtons();
    }

    public void SetSubmitting(bool submitting)
    {
        this.submitting = submitting;
        buttonSpinner.Toggle(submitting);
        RefreshButtons();
    }

    /// <summary>
    /// When locked, returns false with result None without asking either button.
    /// </summary>
    public bool TryTriggerButton(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, out ChallengeDetailsScreen.SubmitButtonResult result)
    {
        bool success = false;
        result = ChallengeDetailsScreen.SubmitButtonResult.None;

        if (isRailforgedLocked) {
            return success;
        }

        if (newRunButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // A press counts for the new-run button only when it targeted that button or came as
            // ContextAction with no UI targeted.
            if ((triggeredUI != null && triggeredUI.IsGameUIComponent(newRunButton))
                || (triggeredUI == null && triggeredMappingID == InputManager.Controls.ContextAction))
            {
                success = true;
                result = ChallengeDetailsScreen.SubmitButtonResult.NewRun;
            }
        }

        // The continue button is asked only when the new-run button did not produce a result.
        if (!success && continueRunButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            if ((triggeredUI != null && triggeredUI.IsGameUIComponent(continueRunButton)) 
                || (triggeredUI == null && triggeredMappingID == InputManager.Controls.ContextAction))
            {
                success = true;
                result = ChallengeDetailsScreen.SubmitButtonResult.ContinueRun;
            }
        }

        return success;
    }

    private void Update()
    {
        if (isChallengeCountdownActive)
        {
            RefreshTimeLeft();
        }
    }

    /// <summary>
    /// Outside daily mode the countdown is switched off. In daily mode the label shows end time
    /// minus current UTC as h:mm:ss, so 5025 seconds left reads "1:23:45".
    /// </summary>
    private void RefreshTimeLeft()
    {
        if (mode != ChallengeDetailsScreen.Mode.DailyChallenge)
        {
            ToggleChallengeCountdown(false);
            return;
        }

        TimeSpan timeLeft = challengeEndTime - LocalizationUtil.GetUtcFromCultureCalendar();
        timeLeftLabel.SetTextSafe(string.Format(timeLeftFormatKey.Localize(), timeLeft.ToString(@"h\:mm\:ss")));

        bool activeCountDown = timeLeft > TimeSpan.Zero;
        // Toggles on any change of state, and also every time the countdown has expired, so an
        // expired challenge keeps the label hidden and the buttons redrawn.
        if (activeCountDown != isChallengeCountdownActive || !activeCountDown)
        {
            ToggleChallengeCountdown(activeCountDown);
        }
    }

    private void ToggleChallengeCountdown(bool active)
    {
        isChallengeCountdownActive = active;
        timeLeftLabel.gameObject.SetActive(active);
        timeLeftRoot.SetActive(active);
        RefreshButtons();
    }

    public void SetLockedRailforgedTooltip(bool isRailforgedLocked)
    {
        if (tooltipProvider) {
            tooltipProvider.ClearTooltips();
            // The tooltip is cleared on every call and re-added only when locked.
            if (isRailforgedLocked)
                tooltipProvider.AddTooltip(new TooltipContent(string.Empty, tooltipRailforgeDlcLockedKey.Localize(), TooltipDesigner.TooltipDesignType.Default, null, false, false), false);
        }
    }
    
    private void RefreshButtons()
    {
        // Create mode never offers continuing a run.
        bool showContinueRunButton = hasContinuableRun && mode != ChallengeDetailsScreen.Mode.CreateChallenge;
        continueRunButton.gameObject.SetActive(showContinueRunButton);

        switch (mode)
        {
            case ChallengeDetailsScreen.Mode.CreateChallenge:
                newRunButton.gameObject.SetActive(true);
                // While submitting, the label is blanked so the spinner shows instead, and the
                // button accepts no presses until submitting ends and submission is allowed.
                newRunButtonLabel.SetTextSafe(submitting ? "" : submitChallengeKey.Localize());
                newRunButton.interactable = !submitting && canSubmitChallenge;
                break;

            case ChallengeDetailsScreen.Mode.SharecodeChallenge:
                newRunButton.gameObject.SetActive(!hasContinuableRun);
                newRunButtonLabel.SetTextSafe(startRunButtonKey.Localize());
                // A continuable run hides and disables the start button in sharecode and daily
                // modes, leaving only the continue button.
                newRunButton.interactable = !hasContinuableRun;
                break;

            case ChallengeDetailsScreen.Mode.DailyChallenge:
                newRunButton.gameObject.SetActive(!hasContinuableRun);
                // After the countdown ends, the daily button shows the challenge-over text and
                // cannot be pressed.
                newRunButtonLabel.SetTextSafe(isChallengeCountdownActive ? startRunButtonKey.Localize() : challengeOverKey.Localize());
                newRunButton.interactable = isChallengeCountdownActive;
                break;
        }
    }

    /// <summary>
    /// Navigation from the left lands on the continue button when it is shown, otherwise on the
    /// new-run button.
    /// </summary>
    public IGameUIComponent GetNavTargetsFromLeft() => continueRunButton.gameObject.activeSelf ? continueRunButton : newRunButton;
}
