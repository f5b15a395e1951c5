/*
 * Takes a sharecode from the player, looks up the matching challenge over the network and opens
 * the challenge details screen for it. Open registers a text-change listener that keeps submit
 * enabled only for non-empty text, and Close removes it. Submitting disables the button, shows a
 * cancellable loading dialog and a spinner, and then starts the lookup. Cancelling sets
 * ignoreNetworkResponse, which makes either network callback do nothing. Both success and failure
 * end in SetUIReady, which re-enables the button and closes the loading dialog.
 */
using UnityEngine;
using UnityEngine.Events;
using LansaLix;
using TMPro;
using LansaLix.Networking;

public sealed class EnterSharecodeDialog : MonoBehaviour
{
    [SerializeField][AssertNotNull] private ScreenDialog dialog;

    [SerializeField][AssertNotNull] private ProcessingSpinnerButton submitSharecodeButton;
    [SerializeField][AssertNotNull] private InputFieldContainer sharecodeEntryField;

    private ScreenManager screenManager;
    private SaveManager saveManager;

    private Dialog waitingDialog;
    /// <summary>
    /// Reset to false each time the loading dialog is shown, and set to true by its Cancel button.
    /// </summary>
    private bool ignoreNetworkResponse;

    public void Initialize(ScreenManager screenManager, SaveManager saveManager)
    {
        this.screenManager = screenManager;
        this.saveManager = saveManager;

        submitSharecodeButton.ToggleSpinner(false);
        sharecodeEntryField.text = string.Empty;
        RefreshSubmitSharecodeButton();
        // Initialize always leaves the dialog closed.
        Close();
    }

    public void Open()
    {
        dialog.SetActive(true, gameObject, null, null);
        SetUIReady();
        sharecodeEntryField.onValueChanged.AddListener(HandleSharecodeEntryChanged);
        RefreshSubmitSharecodeButton();
    }

    public void Close()
    {
        dialog.SetActive(false, gameObject, null, null);
        sharecodeEntryField.onValueChanged.RemoveListener(HandleSharecodeEntryChanged);
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // While the dialog is inactive, input passes through to other handlers.
        if (!gameObject.activeSelf)
        {
            return false;
        }

        if (sharecodeEntryField.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (submitSharecodeButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // The button is disabled at once, before the lookup starts.
            submitSharecodeButton.Interactable = false;
            string sharecode = sharecodeEntryField.text;
            ShowLoadingCustomChallengeDialog();
            submitSharecodeButton.ToggleSpinner(true);
            LookUpChallengeBySharecode(sharecode);
            return true;
        }

        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
            Close();
            return true;
        }

        return true; // swallow all input if we're up
    }

    private void HandleSharecodeEntryChanged(string value)
    {
        RefreshSubmitSharecodeButton();
    }

    private void RefreshSubmitSharecodeButton()
    {
        // Empty text disables submit.
        submitSharecodeButton.Interactable = sharecodeEntryField.text.Length > 0;
    }

    private void ShowLoadingCustomChallengeDialog()
    {
        ignoreNetworkResponse = false;

        Dialog.Data data = new()
        {
            content = "Message_CustomChallenge_Loading".Localize(),
            button1Text = "Cancel".Localize(),
            allowKeyToClose = false,
            dialogInstantiated = (dialog) =>
            {
                // The reference is kept so SetUIReady can close this dialog.
                waitingDialog = dialog;
            },
            callback1 = () =>
            {
                // Cancel flags the pending response to be ignored and restores the submit button.
                ignoreNetworkResponse = true;
                SetUIReady();
            }
        };

        screenManager.ShowDialog(data);
    }

    private void LookUpChallengeBySharecode(string sharecode)
    {
        HadesNetworkCaller.GetChallenge(RunType.Share, sharecode, (challenge) =>
        {
            // The response is also ignored if the challenge overview screen is no longer active.
            if (!ignoreNetworkResponse && screenManager.GetScreenActive(ScreenName.ChallengeOverview))
            {
                ViewChallengeDetails(challenge, false);
                SetUIReady();
            }
        }, (error) =>
        {
            if (!ignoreNetworkResponse && screenManager.GetScreenActive(ScreenName.ChallengeOverview))
            {
                submitSharecodeButton.ToggleSpinner(false);
                string key = error.GetResponseLocalizationKey();

                if (key == null)
                {
                    // When the error carries no localization key, a not-found error gets its own
                    // message and every other error gets a connection-check message.
                    if (error.IsDataNotFound())
                    {
                        key = "Message_ChallengeNotFound";
                    }
                    else
                    {
                        key = "Message_Network_ConnectionCheck";
                    }
                }

                screenManager.ShowNotificationDialog(key.Localize());

                SetUIReady();
            }
        });
    }

    private void ViewChallengeDetails(ChallengeData challengeData, bool editable)
    {
        screenManager.ShowChallengeDetailsScreen((screen) =>
        {
            (screen as ChallengeDetailsScreen)?.SetChallenge(RunType.Share, challengeData, editable);
        });
    }

    private void SetUIReady()
    {
        submitSharecodeButton.Interactable = true;
        submitSharecodeButton.ToggleSpinner(false);
        // The null-conditional covers the case where no loading dialog has been created yet.
        waitingDialog?.Close();
    }
}
