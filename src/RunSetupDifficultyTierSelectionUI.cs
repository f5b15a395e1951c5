/*
 * Runs the difficulty-tier picker dialog. Open builds one item per unlock criterion the first time
 * it is called and then shows the dialog. ApplyScreenInput routes clicks, hover and close input to
 * the items. Close reports the chosen tier through DifficultTierSelected before hiding the dialog,
 * and it dispatches on every call, so cancelling re-sends the current selection. The choice lives
 * in selectedDifficultyTier and is mirrored onto the items' selected indicators.
 */
using DG.Tweening;
using LansaLix;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed class RunSetupDifficultyTierSelectionUI : MonoBehaviour
{
    [AssertNotNull]
    [SerializeField]
    AllGameData allGameData = null;
    [AssertNotNull]
    [SerializeField] ScreenDialog dialog = null;
    [AssertNotNull]
    [SerializeField] PopupNavigationLayer layer = null;
    [AssertNotNull]
    [SerializeField]
    LayoutGroup tierSelectionItemLayout = null;
    [AssertNotNull]
    [SerializeField]
    RunSetupDifficultyTierSelectionItemUI tierSelectionItem = null;
    [AssertNotNull]
    [SerializeField]
    GameUISelectableButton dialogOverlayCloseButton = null;

    public Signal<int> DifficultTierSelected { get; } = new Signal<int>();

    /// <summary>
    /// The value -1 means no tier has been chosen yet. Open copies the caller's tier only in that
    /// case, so a later Open keeps the last pick instead of the caller's value.
    /// </summary>
    private int selectedDifficultyTier = -1;

    private List<RunSetupDifficultyTierSelectionItemUI> tierSelectionItems = new List<RunSetupDifficultyTierSelectionItemUI>();
    private SaveManager saveManager;

    const int MAX_TIERS = 3;

    public bool IsOpen {
        get { return dialog.Active; }
    }

    public void Open(SaveManager setSaveManager, int setCurrentDifficultyTier)
    {
        // Items are built only once. Lock state and unlock progress are re-evaluated only when
        // Initialize runs.
        if( tierSelectionItems.IsNullOrEmpty() )
        {
            Initialize(setSaveManager, setCurrentDifficultyTier);
        }
        if (saveManager == null)
        {
            saveManager = setSaveManager;
        }

        if (selectedDifficultyTier == -1)
        {
            selectedDifficultyTier = setCurrentDifficultyTier;
        }

        dialog.SetActive(true, gameObject);
    }

    public void Close()
    {
        DifficultTierSelected.Dispatch(selectedDifficultyTier);
        dialog.SetActive(false, gameObject);
    }

    public void Initialize(SaveManager setSaveManager, int setCurrentDifficultyTier)
    {
        saveManager = setSaveManager;
        selectedDifficultyTier = setCurrentDifficultyTier;
        tierSelectionItems.Clear();

        List<string> diffTierNames = allGameData.GetDifficultyTierDisplayData().GetDifficultyTierNameList();
        List<string> diffTierDescriptions = allGameData.GetDifficultyTierDisplayData().GetDifficultyTierDescriptionList();

        List<UnlockCriteria> diffTierUnlockCriterias =
            allGameData.GetDifficultyTierDisplayData().GetUnlockCriteriaList();

        // Items come from the unlock-criteria list. The loop below reads the name and description
        // lists at the same positions, so both lists must be at least as long as the criteria
        // list.
        tierSelectionItems = GameObjectUtil.PopulateViewList
            <UnlockCriteria, RunSetupDifficultyTierSelectionItemUI, SaveManager>
            (tierSelectionItemLayout, diffTierUnlockCriterias, saveManager);

        for (int i = 0; i < tierSelectionItems.Count; i++)
        {
            tierSelectionItems[i].SetName(diffTierNames[i]);
            tierSelectionItems[i].SetDescription(diffTierDescriptions[i]);
        }

        // Sets the initial highlight: only the item whose one-based tier equals the selection
        // shows its indicator. With a selection of -1, no item does.
        HandleDifficultyTierSelected();
    }

    void HandleDifficultyTierSelected()
    {
        tierSelectionItems.ForEach(ui => ui.SetSelectedIndicator(ui.DifficutyTier == selectedDifficultyTier));
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        // While the picker's GameObject is inactive it reports the input as unhandled.
        if (!gameObject.activeSelf) { return false; }

        foreach (var ui in tierSelectionItems)
        {
            if (triggeredUI != null &&
                triggeredUI.IsGameUIComponent(ui.Button) &&
                InputHelper.IsClickInput(triggeredMappingID, mapping))
            {
                // Clicking a locked tier plays the cancel sound and reveals its unlock objective.
                // The dialog stays open and the selection is unchanged.
                if (ui.IsLocked)
                {
                    SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
                    ui.SetActivated(true);
                    return true;
                }

                SoundManager.PlayButtonActivatedSfxSignal.Dispatch(triggeredUI);
                // Clicking an unlocked tier selects it, refreshes the indicators and closes the
                // dialog, and closing dispatches the new tier.
                selectedDifficultyTier = ui.DifficutyTier;
                HandleDifficultyTierSelected();
                ui.SetActivated(false);
                Close();
                return true;
            }
        }

        // Entering any tier plays the highlight sound. For a locked tier, entering shows its
        // objective and leaving hides it again.
        foreach (var ui in tierSelectionItems)
        {

            switch (triggeredMappingID)
            {
                case InputManager.Controls.PointerEnter:
                    if (triggeredUI != null && triggeredUI.IsGameUIComponent(ui.Button))
                    {
                        SoundManager.PlaySfxSignal.Dispatch("UI_HighlightNormal");
                        if (ui.IsLocked)
                        {
                            ui.SetActivated(true);
                        }
                    }
                    break;
                case InputManager.Controls.PointerExit:
                    if (triggeredUI != null
                        && triggeredUI.IsGameUIComponent(ui.Button)
                        && ui.IsLocked)
                    {
                        ui.SetActivated(false);
                    }
                    break;
            }

        }

        // Close input, or a click on the overlay close button, cancels the dialog. Close still
        // dispatches the current selection.
        if (InputHelper.IsCloseInput(triggeredMappingID) ||
            (triggeredUI != null &&
             triggeredUI.IsGameUIComponent(dialogOverlayCloseButton) &&
             InputHelper.IsClickInput(triggeredMappingID, mapping)))
        {
            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
            Close();
            return true;
        }
        // Any input that reaches this point is reported as handled, so the open dialog consumes
        // input even when nothing matched.
        return true;
    }
}
