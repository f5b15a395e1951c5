/*
 * Lets the player view and edit the list of mutators applied to a run, held in
 * currentMutatorStates. Set turns backend IDs into MutatorState objects, and Refresh rebuilds the
 * slot and preview views from that list after every change. Clicking a slot or the add button
 * records the slot's position in editingMutatorIndex and opens a dropdown of selectable mutators.
 * Choosing an entry replaces that slot or appends a new one, and the clear button removes the
 * slot. Each edit refreshes the views and closes the dropdown, and closing resets
 * editingMutatorIndex to -1.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

public class MutatorSelectionUI : MonoBehaviour
{
    [SerializeField] private TMP_Text titleLabel;
    [SerializeField] private LayoutGroup activeMutatorsLayout;
    [SerializeField] private GameUISelectableButton addMutatorButton;
    [SerializeField] private GameUISelectableWithNavigation addMutatorButtonNavigation;
    [SerializeField] private GameObject disabledGameObject;
    [SerializeField] private GameObject enabledGameObject;
    [SerializeField] private GameUISelectableButton scrimButton;
    [SerializeField] private GameUISelectableButton closeButton;

    [Space]
    [SerializeField] private GameObject mutatorPreviewRoot;
    [SerializeField] private LayoutGroup mutatorPreviewLayout;
    [SerializeField] private GameObject mutatorWarningRoot;

    [Space]
    [SerializeField] private GameUISelectable mutatorDropdownRoot;
    [SerializeField] private LayoutGroup mutatorDropdownLayout;
    [SerializeField] private GameUISelectableButton clearMutatorButton;
    [SerializeField] private SelectableListNavigationHelper mutatorScrollHelper;

    [Space]
    [LocalizedTextKeyAttribute][SerializeField] private string titleKey;

    private List<MutatorState> currentMutatorStates;
    private List<MutatorButtonUI> currentMutatorUIs;
    private List<MutatorButtonUI> dropdownMutatorUIs;
    private List<MutatorPreviewItemUI> currentMutatorPreviewItemUIs;
    /// <summary>
    /// Position in currentMutatorStates of the slot being edited. A value of -1 means a dropdown
    /// choice is appended instead of replacing a slot.
    /// </summary>
    private int editingMutatorIndex = -1;

    private int maxMutators;
    private bool editable;
    private AllGameData allGameData;
    private SaveManager saveManager;
    private StatusEffectManager statusEffectManager;

    public void Set(List<string> mutatorIDs, bool editable, RunType runType, int maxMutators, AllGameData allGameData, SaveManager saveManager, StatusEffectManager statusEffectManager)
    {
        this.maxMutators = maxMutators;
        this.allGameData = allGameData;
        this.saveManager = saveManager;
        this.statusEffectManager = statusEffectManager;

        // A null ID list gives an empty list rather than a null one, so later Count, Add and
        // IndexOf calls always have a list to work on.
        currentMutatorStates = new List<MutatorState>(mutatorIDs?.Count ?? 0);
        if (mutatorIDs != null)
        {
            foreach (string mutatorID in mutatorIDs)
            {
                MutatorData data = allGameData.FindMutatorData(mutatorID);
                // Unknown IDs are logged and skipped, so the resulting list can be shorter than
                // mutatorIDs.
                if (data == null)
                {
                    Log.Error(LogGroups.Network, $"Backend gave us mutator of ID {mutatorID} but no mutator in game has this ID!");
                }
                else
                {
                    currentMutatorStates.Add(new MutatorState(data));
                }
            }
        }

        // Only show the mutator warning if this isn't the default run type
        mutatorWarningRoot.SetActive(runType != RunType.Class);

        this.editable = editable;
        addMutatorButton.interactable = editable;
        // Exactly one of the two add controls is interactable. The real button is used when the
        // list is editable, and the navigation element is used when it is read-only, which still
        // lets hovering it show the preview.
        addMutatorButtonNavigation.interactable = !editable;

        Refresh();
    }

    public List<MutatorState> GetMutators()
    {
        return currentMutatorStates;
    }

    public void GenerateRandomMutators()
    {
        // Draws from the same pool the dropdown offers: mutators that are not hidden and for which
        // IsSoulSaviorModeOnly is false.
        List<MutatorState> tempStates = MutatorData.GetRandomMutators(allGameData
            .GetAllMutatorData()
            .Where(m => !m.IsHidden && !m.IsSoulSaviorModeOnly())
            .ToList(), saveManager, true);
        
        currentMutatorStates.Clear();
        
        // After the Clear, each SetCurrentMutator call appends. The emptied list has no valid
        // index, and the first call's CloseDropdown sets editingMutatorIndex to -1. Results beyond
        // maxMutators are logged and dropped, and every call refreshes the views.
        foreach (var state in tempStates)
        {
            SetCurrentMutator(state);
        }
    }

    private void Refresh()
    {
        currentMutatorUIs = GameObjectUtil.PopulateViewList<MutatorState, MutatorButtonUI>(activeMutatorsLayout, currentMutatorStates, true);
        
        currentMutatorPreviewItemUIs = GameObjectUtil.PopulateViewList<MutatorState, MutatorPreviewItemUI>(mutatorPreviewLayout, currentMutatorStates, true);

        // Update flags on each mutator UI
        foreach (MutatorButtonUI ui in currentMutatorUIs)
        {
            // Only views holding a state are switched on. A view left with a null MutatorState, as
            // MutatorButtonUI.Clear leaves it, keeps its current active state.
            if (null != ui.MutatorState)
            {
                ui.gameObject.SetActive(true);
            }
            
            ui.Button.interactable = editable;

            ui.SetStatusEffectManager(statusEffectManager);
        }

        // Move the add button down to the end of the list
        addMutatorButton.transform.SetAsLastSibling();

        // Only show the add button when there is room
        addMutatorButton.gameObject.SetActive(editable && currentMutatorStates.Count < maxMutators);

        // The disabled and enabled roots mirror the editable flag. The navigation element's
        // interactable flag is set again here because Refresh runs after every edit.
        disabledGameObject.SetActive(!editable);
        enabledGameObject.SetActive(editable);
        addMutatorButtonNavigation.interactable = !editable;

        string displayTitle = titleKey.Localize();
        if (editable)
        {
            // In edit mode a count is appended to the localized title. For example, two mutators
            // with a maximum of 3 gives "(2/3)".
            displayTitle += $" ({currentMutatorStates.Count}/{maxMutators})";
        }
        TextMeshProHelper.SetTextSafe(titleLabel, displayTitle);
    }

    //
    // Input
    //
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Hover and HUD-key cases are checked before the editable test further down, so read-only
        // lists still show the preview on hover.
        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
                // While the dropdown is open, hovering slots does not toggle the preview.
                if (!mutatorDropdownRoot.gameObject.activeSelf && (currentMutatorUIs != null))
                {
                    foreach (MutatorButtonUI ui in currentMutatorUIs)
                    {
                        // Only interactable slots count here. Refresh sets interactable from
                        // editable, so in a read-only list hover falls through to the navigation
                        // element check below.
                        if (triggeredUI.IsGameUIComponent(ui.Button) && ui.Button.interactable)
                        {
                            mutatorPreviewRoot.SetActive(true);

                            SoundManager.PlaySfxSignal.Dispatch(editable ? "UI_HighlightNormal" : "UI_HighlightLight");
                            return true;
                        }
                    }
                }

                if (triggeredUI != null && currentMutatorPreviewItemUIs != null)
                {
                    if (triggeredUI.IsGameUIComponent(addMutatorButtonNavigation))
                    {
                        SoundManager.PlaySfxSignal.Dispatch("UI_HighlightLight");
                        mutatorPreviewRoot.SetActive(true);
                        return true;
                    }
                }

                break;
            case InputManager.Controls.PointerExit:
                if (!mutatorDropdownRoot.gameObject.activeSelf && (currentMutatorUIs != null))
                {
                    foreach (MutatorButtonUI ui in currentMutatorUIs)
                    {
                        if (triggeredUI.IsGameUIComponent(ui.Button) && ui.Button.interactable)
                        {
                            mutatorPreviewRoot.SetActive(false);

                            SoundManager.PlaySfxSignal.Dispatch("UI_HighlightLight");
                            return true;
                        }
                    }
                }

                if (triggeredUI != null)
                {
                    if (triggeredUI.IsGameUIComponent(addMutatorButtonNavigation))
                    {
                        SoundManager.PlaySfxSignal.Dispatch("UI_HighlightLight");
                        mutatorPreviewRoot.SetActive(false);
                        return true;
                    }
                }
                break;
            case InputManager.Controls.AccessHud:
                if (editable)
                {
                    if (mutatorDropdownRoot.gameObject.activeSelf)
                    {
                        // In edit mode with the dropdown open, the HUD key clears the edited slot
                        // when nothing is targeted or the clear button is targeted.
                        if (triggeredUI == null || triggeredUI.IsGameUIComponent(clearMutatorButton))
                        {
                            SoundManager.PlaySfxSignal.Dispatch("UI_CancelLight");
                            ClearCurrentMutator();
                            return true;
                        }
                    }
                }
                break;
        }

        // All handling below applies only to an editable, active list. A return of false reports
        // the input as not consumed.
        if (!editable || !isActiveAndEnabled)
        {
            return false;
        }

        // The scroll helper gets the first chance at input, ahead of the close and click handling.
        if (mutatorScrollHelper && mutatorScrollHelper.ApplyScreenInput(triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (mutatorDropdownRoot.gameObject.activeSelf)
        {
            if (InputHelper.IsCloseInput(triggeredMappingID))
            {
                CloseDropdown(false);
                return true;
            }
        }

        if (InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            MutatorButtonUI mutatorButtonUI = triggeredUI?.component.GetComponent<MutatorButtonUI>();

            // While the dropdown is open, every click is reported as consumed, including one that
            // matches none of the branches.
            if (mutatorDropdownRoot.gameObject.activeSelf)
            {
                // Only unchosen entries whose parent is the dropdown layout can be picked. Chosen
                // entries are already in the list, so this blocks duplicates, and slots in the
                // active layout fail the parent check.
                if (mutatorButtonUI != null && mutatorButtonUI.Chosen == false && mutatorButtonUI.transform.parent == mutatorDropdownLayout.transform)
                {
                    SoundManager.PlaySfxSignal.Dispatch("UI_ClickLight");
                    SetCurrentMutator(mutatorButtonUI.MutatorState);
                }
                else if (triggeredUI != null && triggeredUI.IsGameUIComponent(clearMutatorButton))
                {
                    SoundManager.PlaySfxSignal.Dispatch("UI_CancelLight");
                    ClearCurrentMutator();
                }
                else if (triggeredUI == null || triggeredUI.IsGameUIComponent(scrimButton))
                {
                    CloseDropdown(false);
                }

                return true;
            }
            else
            {
                // Clicking an existing slot opens the dropdown to replace that slot. The add
                // button opens it to append.
                if (mutatorButtonUI != null)
                {
                    SoundManager.PlaySfxSignal.Dispatch("UI_Click");
                    ActivateMutatorSlot(mutatorButtonUI);
                    return true;
                }

                if (triggeredUI != null && triggeredUI.IsGameUIComponent(addMutatorButton))
                {
                    SoundManager.PlaySfxSignal.Dispatch("UI_Click");
                    ActivateMutatorSlot();
                    return true;
                }
            }
        }

        return false;
    }

    public IGameUIComponent GetFinalEntry()
    {
        // Returns the button of the last visible slot, or null when no slot is active.
        MutatorButtonUI finalMutatorUI = currentMutatorUIs.FindLast((m) => m.gameObject.activeSelf);
        return finalMutatorUI?.Button;
    }

    private void ActivateMutatorSlot(MutatorButtonUI mutatorUI = null)
    {
        // IndexOf gives the clicked slot's position. With no slot passed it searches for null,
        // which yields -1, meaning append, as long as the list holds no null entry.
        editingMutatorIndex = currentMutatorStates.IndexOf(mutatorUI?.MutatorState);
        ShowDropdown(mutatorUI);
    }

    private void ShowDropdown(MutatorButtonUI activatedMutatorUI)
    {
        mutatorDropdownRoot.gameObject.SetActive(true);

        // The dropdown views are built once and cached. Later openings only update their chosen
        // flags.
        if (dropdownMutatorUIs.IsNullOrEmpty())
        {
            List<MutatorState> availableMutatorStates = allGameData.GetAllMutatorData()
                .Where(m => !m.IsHidden && !m.IsSoulSaviorModeOnly())
                .OrderBy(m => m.GetName())
                .Select(m => new MutatorState(m))
                .ToList();
            
            // Filter out mutators that require DLC that the current player doesn't have
            availableMutatorStates.RemoveAll(m => !saveManager.IsDlcAvailableWhenStartingRun(m.GetRequiredDLC()));
            
            // NOTE: This can be slow, so don't call this every time
            dropdownMutatorUIs = GameObjectUtil.PopulateViewList<MutatorState, MutatorButtonUI>(mutatorDropdownLayout, availableMutatorStates, true);
            dropdownMutatorUIs.ForEach(ui => { ui.SetStatusEffectManager(statusEffectManager); });
        }

        // Entries already in the list are dimmed and marked chosen. HasMutator matches them by ID
        // because these states are separate instances from the ones in currentMutatorStates.
        dropdownMutatorUIs.ForEach(ui => { ui.ToggleChosenState(HasMutator(ui.MutatorState)); });
        // The clear button is offered only when an existing slot is being edited, not when adding.
        clearMutatorButton.gameObject.SetActive(activatedMutatorUI != null);
    }

    private void CloseDropdown(bool shouldMuteCloseSound)
    {
        if (!shouldMuteCloseSound)
        {
            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
        }

        mutatorDropdownRoot.gameObject.SetActive(false);

        // Resetting to -1 makes the next SetCurrentMutator append, unless a slot is activated
        // again first.
        editingMutatorIndex = -1;

        dropdownMutatorUIs?.ForEach(ui => { ui.ClearTooltipsSignal.Dispatch(); });
    }

    private void ClearCurrentMutator()
    {
        // With no valid slot being edited, such as index -1, there is nothing to remove.
        if (!currentMutatorStates.HasIndex(editingMutatorIndex))
        {
            return;
        }

        currentMutatorStates.RemoveAt(editingMutatorIndex);
        Refresh();
        // The close sound is muted because the callers already play a cancel sound before
        // clearing.
        CloseDropdown(true);
    }

    private void SetCurrentMutator(MutatorState mutatorState)
    {
        // A valid editing index replaces that slot. Otherwise the mutator is appended if there is
        // room; if not, the error is logged and the list is left unchanged. For example, with
        // maxMutators 3 and three entries, an append is rejected.
        if (currentMutatorStates.HasIndex(editingMutatorIndex))
        {
            currentMutatorStates[editingMutatorIndex] = mutatorState;
        }
        else if (currentMutatorStates.Count < maxMutators)
        {
            currentMutatorStates.Add(mutatorState);
        }
        else
        {
            Log.Error(LogGroups.Gameplay, $"Can't add mutator without exceeding max mutators!");
            return;
        }

        Refresh();
        CloseDropdown(true);
    }

    private bool HasMutator(MutatorState mutatorState)
    {
        foreach (MutatorState state in currentMutatorStates)
        {
            // Compares relic data IDs, so different MutatorState instances built from the same
            // data count as a match.
            if (state.GetRelicDataID() == mutatorState.GetRelicDataID())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps navigation focus on something visible after the list has changed.
    /// </summary>
    public void ResolveSelectedUI()
    {
        IGameUIComponent selectedUI = InputManager.Inst.GetSelectedGameUIComponent();
        if (selectedUI == null)
        {
            return;
        }

        MutatorButtonUI selectedMutatorButtonUI = selectedUI.GetUISubComponent<MutatorButtonUI>();
        // If the focused slot has been hidden, focus moves to the add button.
        if (selectedMutatorButtonUI != null && !selectedMutatorButtonUI.gameObject.activeSelf)
        {
            InputManager.Inst.SelectGameUIComponent(addMutatorButton, true, false);
        }
        else
        {
            // If the add button is focused but hidden because the list is full, focus moves to the
            // last visible slot. That slot can be null if no slot is active.
            if (selectedUI.IsGameUIComponent(addMutatorButton) && !addMutatorButton.gameObject.activeSelf)
            {
                MutatorButtonUI finalMutatorUI = currentMutatorUIs.FindLast((b) => b.gameObject.activeSelf);
                InputManager.Inst.SelectGameUIComponent(finalMutatorUI?.Button, true, false);
            }
        }
    }
}
