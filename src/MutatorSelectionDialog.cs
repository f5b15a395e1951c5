/*
 * Dialog for choosing up to a balance-defined number of mutators for a run. Initialize builds one
 * button per visible, DLC-available mutator in name order and leaves the dialog closed. Open
 * copies in the current IDs, marks the matching buttons, fills up to three preview slots and turns
 * the buttons on a few per frame. ApplyScreenInput toggles IDs in chosenMutators, handles
 * remove-all, randomize and close, and moves focus between the selection and preview navigation
 * layers. Every close hides the buttons and hands chosenMutators to DialogClosedSignal listeners.
 */
using LansaLix;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public sealed class MutatorSelectionDialog : MonoBehaviour {
    /// <summary>
    /// Close dispatches the dialog's own chosenMutators list, not a copy; Open later clears and
    /// refills that list, while randomize replaces it with a new one.
    /// </summary>
    public Signal<List<string>> DialogClosedSignal { get; } = new Signal<List<string>>();

    [SerializeField]
    [AssertNotNull]
    private AllGameData allGameData;
    [SerializeField]
    [AssertNotNull]
    private ScreenDialog dialog;
    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI instructionsLabel;
    [SerializeField]
    [AssertNotNull]
    private LayoutGroup mutatorLayout;
    [SerializeField]
    [AssertNotNull]
    private Transform mutatorPreviewRoot;

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton removeAllButton;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton randomizeButton;

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton previewButton;
    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI previewButtonLabel;
    [SerializeField]
    [AssertNotNull]
    private FocusableNavigationLayer mutatorSelectionLayer;
    [SerializeField]
    [AssertNotNull]
    private FocusableNavigationLayer mutatorPreviewLayer;

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableWithNavigation mutatorSelectable1;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableWithNavigation mutatorSelectable2;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableWithNavigation mutatorSelectable3;

    [SerializeField]
    [AssertNotNull]
    private Image mutatorImage1;
    [SerializeField]
    [AssertNotNull]
    private Image mutatorImage2;
    [SerializeField]
    [AssertNotNull]
    private Image mutatorImage3;

    [SerializeField]
    [AssertNotNull]
    private TooltipProviderComponent tooltipProvider1;
    [SerializeField]
    [AssertNotNull]
    private TooltipProviderComponent tooltipProvider2;
    [SerializeField]
    [AssertNotNull]
    private TooltipProviderComponent tooltipProvider3;

    [Space]
    [SerializeField, LocalizedTextKey]
    private string instructionsFormatKey = string.Empty;
    [SerializeField, LocalizedTextKey]
    private string previewButtonTextKey = string.Empty;
    [SerializeField, LocalizedTextKey]
    private string selectButtonTextKey = string.Empty;

    public bool IsOpen => dialog.Active;

    /// <summary>
    /// Chosen mutator IDs in the order they were added: index 0 is the oldest and is the first
    /// dropped when the cap is exceeded, and the first three that have data fill the preview slots
    /// in this order.
    /// </summary>
    private List<string> chosenMutators = new List<string>();
    private List<MutatorButtonUI> mutatorButtons = new List<MutatorButtonUI>();

    private SaveManager saveManager;
    /// <summary>
    /// Cap read from balance data in Initialize; it stays 0 until Initialize runs.
    /// </summary>
    private int maxMutators;

    /// <summary>
    /// The staggered activation runs on GlobalMonoBehavior rather than on this component, so Close
    /// stops it through this handle.
    /// </summary>
    private CoroutineController slowlyActivateMutatorButtonsCoroutine;

    /// <summary>
    /// mutatorButtons is created as an empty list at construction, so this takes the else branch
    /// and only reactivates the buttons; Initialize is expected to have been called beforehand.
    /// </summary>
    public void Open(List<string> mutatorIds, SaveManager saveManager) {
        if (mutatorButtons == null) {
            Initialize(saveManager);
        } else {
            ActivateMutatorButtons();
        }
        
        chosenMutators.Clear();
        chosenMutators.AddRange(mutatorIds);
        // The refresh must come before the preview button check below, because it decides whether
        // mutatorPreviewRoot is active.
        RefreshMutatorUIs();

        dialog.SetActive(true, gameObject);
        
        removeAllButton.gameObject.SetActive(true);
        randomizeButton.gameObject.SetActive(true);

        // Each open starts with the button grid focused and the preview slots not navigable,
        // whichever layer had focus at the last close.
        SetNavigationLayerFocus(mutatorSelectionLayer, mutatorPreviewLayer);

        if (previewButton != null) {
            if (InputManager.Inst.currentInputModeUsesNavigation && mutatorPreviewRoot.gameObject.activeSelf) {
                previewButton.gameObject.SetActive(true);
                previewButtonLabel.SetTextSafe(previewButtonTextKey.Localize());
            }
            else {
                previewButton.gameObject.SetActive(false);
            }
        }

        // Selection waits two frames, the same delay the activation run waits before turning on
        // the first buttons.
        StartCoroutine(SelectFirstButtonAfterOpen());

    }

    /// <summary>
    /// Every close hides the buttons and stops the activation run, so no button keeps turning on
    /// after the dialog is gone.
    /// </summary>
    public void Close(bool playSfx = true) {
        dialog.SetActive(false, gameObject);
        
        removeAllButton.gameObject.SetActive(false);
        randomizeButton.gameObject.SetActive(false);
        
        if (previewButton != null) {
            previewButton.gameObject.SetActive(false);
        }
        
        StopActivatingMutatorButtons();
        DeactivateMutatorButtons();
        DialogClosedSignal.Dispatch(chosenMutators);
        
        if (playSfx) {
            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
        }
    }

    /// <summary>
    /// Mutators are filtered (not hidden, not soul-savior-only), sorted by name and wrapped in
    /// MutatorState; those whose required DLC is not available at run start are removed, and
    /// PopulateViewList creates one MutatorButtonUI for each state left.
    /// </summary>
    public void Initialize(SaveManager saveManager) {
        this.saveManager = saveManager;
        var allMutators = allGameData
            .GetAllMutatorData()
            .Where(m => !m.IsHidden && !m.IsSoulSaviorModeOnly())
            .OrderBy(m => m.GetName())
            .Select(m => new MutatorState(m))
            .ToList();
        allMutators.RemoveAll(m => !saveManager.IsDlcAvailableWhenStartingRun(m.GetRequiredDLC()));
        mutatorButtons = mutatorLayout.PopulateViewList<MutatorState, MutatorButtonUI>(
            allMutators, 
            true
        );
        
        mutatorButtons.ForEach(ui => ui.SetStatusEffectManager(StatusEffectManager.Instance));

        ActivateMutatorButtons();
        
        maxMutators = allGameData.GetBalanceData().GetMaxMutatorCount();
        instructionsLabel.SetTextSafe(instructionsFormatKey.LocalizeWithNumberPlural(maxMutators));

        // Ends closed and silent: Close stops the activation just started, hides the buttons again
        // and dispatches DialogClosedSignal with the current chosenMutators.
        Close(false);
    }

    private void ActivateMutatorButtons() {
        StopActivatingMutatorButtons();
        slowlyActivateMutatorButtonsCoroutine = GlobalMonoBehavior.Inst.StartCoroutineController(SlowlyActivateMutatorButtons());
    }

    /// <summary>
    /// Example with 10 buttons: after two frames, buttons 0-3 turn on together, then buttons 4
    /// through 9 turn on one per frame, the last one six frames later. The count is read once, at
    /// the start.
    /// </summary>
    private System.Collections.IEnumerator SlowlyActivateMutatorButtons() {
        var count = mutatorButtons.Count;
        
        yield return null;
        yield return null;
        
        var countInitial = 4;
        for(var i = 0; i < countInitial && i < count; i++)
        {
            mutatorButtons[i].gameObject.SetActive(true);
        }
        
        for(var setStartIndex = 4; setStartIndex < count; setStartIndex++)
        {
            yield return null;
            for(var i = setStartIndex; i < setStartIndex + 1 && i < count; i++)
            {
                mutatorButtons[i].gameObject.SetActive(true);
            }
        }
    }

    private void StopActivatingMutatorButtons() {
        slowlyActivateMutatorButtonsCoroutine?.Stop();
        slowlyActivateMutatorButtonsCoroutine = null;
    }

    private void DeactivateMutatorButtons() {
        if (mutatorButtons != null) {
            foreach (var mutatorButton in mutatorButtons) {
                mutatorButton.gameObject.SetActive(false);
            }
        }
    }
    
    /// <summary>
    /// Indexing [0] needs at least one mutator button; selection only happens in navigation input
    /// modes and when the parent UIScreen, if there is one, allows navigation.
    /// </summary>
    private System.Collections.IEnumerator SelectFirstButtonAfterOpen() {
        yield return null;
        yield return null;
        if (InputManager.Inst.currentInputModeUsesNavigation) {
            var uiScreen = this.GetComponentInParent<UIScreen>();
            var selectFirstButton = uiScreen == null || uiScreen.AllowUINavigation();
            if (selectFirstButton) {
                InputManager.Inst.SelectGameUIComponent(mutatorButtons[0].Button, allowClearingSelection: true);
            }
        }
    }

    private void RefreshMutatorUIs() {
        // Whether anything is chosen decides the preview root's visibility, and through it whether
        // NextPage can switch layers.
        var currentlySelectedRun = chosenMutators.Count > 0;
        mutatorPreviewRoot.gameObject.SetActive(currentlySelectedRun);
        previewButton.gameObject.SetActive(currentlySelectedRun && InputManager.Inst.currentInputModeUsesNavigation);
        
        if (currentlySelectedRun) {
            foreach (var mutatorButton in mutatorButtons) {
                if (mutatorButton.MutatorState != null) {
                    // Each button's chosen state follows whether its relic data ID is in
                    // chosenMutators.
                    mutatorButton.ToggleChosenState(chosenMutators.Contains(mutatorButton.MutatorState.GetRelicDataID()));
                }
            }
        } else {
            foreach (var mutatorButton in mutatorButtons) {
                if (mutatorButton.MutatorState != null) {
                    mutatorButton.ToggleChosenState(false);
                }
            }
        }


        if (currentlySelectedRun) {
            // IDs with no mutator data are dropped, so later entries move up a slot. Example: [a,
            // unknown, b] puts a in slot 1 and b in slot 2, and leaves slot 3 empty.
            var mutatorDatas = chosenMutators
                .Select(id => allGameData.FindMutatorData(id))
                .Where(rd => rd != null)
                .Select(rd => rd)
                .ToList()
            ;

            // All three slots are reset first, so slots left over from a longer earlier selection
            // do not keep old icons or tooltips.
            mutatorSelectable1.interactable = false;
            mutatorSelectable2.interactable = false;
            mutatorSelectable3.interactable = false;
            mutatorImage1.gameObject.SetActive(false);
            mutatorImage2.gameObject.SetActive(false);
            mutatorImage3.gameObject.SetActive(false);
            tooltipProvider1.ClearTooltips();
            tooltipProvider2.ClearTooltips();
            tooltipProvider3.ClearTooltips();
            for(int i = 0; i < mutatorDatas.Count; ++i)
            {
                var mutatorData = mutatorDatas[i];
                if (mutatorData == null) {
                    continue;
                }

                // Only indices 0-2 map to slots; later entries get null and are skipped by the
                // checks below.
                var selectable = i switch
                {
                    0 => mutatorSelectable1,
                    1 => mutatorSelectable2,
                    2 => mutatorSelectable3,
                    _ => null
                };
                var image = i switch
                {
                    0 => mutatorImage1,
                    1 => mutatorImage2,
                    2 => mutatorImage3,
                    _ => null
                };
                var providerComp = i switch
                {
                    0 => tooltipProvider1,
                    1 => tooltipProvider2,
                    2 => tooltipProvider3,
                    _ => null
                };

                if (selectable != null) {
                    selectable.interactable = true;
                }

                if (image != null) {
                    image.gameObject.SetActive(true);
                    image.sprite = mutatorData.GetIcon();
                }

                if (providerComp != null) {
                    providerComp.SetTooltip(mutatorData.GetNameKey(), mutatorData.GetDescriptionKey());
                }
            }
        }
    }

    private void SetNavigationLayerFocus(FocusableNavigationLayer toFocus, FocusableNavigationLayer toUnfocus) {
        toFocus.SetFocused(true);
        toFocus.SetLayerNavigatable(true);
        toUnfocus.SetFocused(false);
        toUnfocus.SetLayerNavigatable(false);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. While the object is active every path
    /// returns true, so input does not reach UI beneath the dialog.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
        if (!gameObject.activeSelf) {
            return false;
        }

        if (removeAllButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            chosenMutators.Clear();
            // Remove-all also clears the saved last selection, then closes with the empty list.
            saveManager?.GetMetagameSave().ClearLastSelectedMutatorIDs();
            RefreshMutatorUIs();
            Close();
            return true;
        }
        
        if(randomizeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            var mutatorStates = MutatorData.GetRandomMutators(allGameData.GetAllMutatorData(), saveManager);
            // Randomize assigns a new list instance rather than refilling the old one.
            chosenMutators = mutatorStates.Select(ms => ms.GetRelicDataID()).ToList();
            
            RefreshMutatorUIs();
            Close();
            return true;
        }

        if (InputHelper.IsCloseInput(triggeredMappingID)) {
            Close();
            return true;
        }

        foreach (var mutatorButton in mutatorButtons) {
            // Buttons without a MutatorState are skipped.
            if (mutatorButton.MutatorState != null && mutatorButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
                SoundManager.PlayButtonActivatedSfxSignal.Dispatch(triggeredUI);
                
                var mutatorID = mutatorButton.MutatorState.GetRelicDataID();

                if (chosenMutators.Contains(mutatorID)) {
                    SoundManager.PlaySfxSignal.Dispatch("UI_CancelLight");
                    chosenMutators.Remove(mutatorID);
                } else {
                    SoundManager.PlaySfxSignal.Dispatch("UI_ClickLight");
                    chosenMutators.Add(mutatorID);
                    // Adding beyond the cap drops the oldest picks. Example with a cap of 3: [a,
                    // b, c] plus d becomes [b, c, d].
                    while (chosenMutators.Count > maxMutators) {
                        chosenMutators.RemoveAt(0);
                    }
                }

                RefreshMutatorUIs();
                return true;
            }
        }

        // NextPage swaps focus between the grid and the preview slots and relabels the preview
        // button; it does not return, so the input continues through the checks below.
        if (triggeredMappingID == InputManager.Controls.NextPage && mutatorPreviewRoot.gameObject.activeSelf) {
            if (mutatorSelectionLayer.Focused) {
                SetNavigationLayerFocus(mutatorPreviewLayer, mutatorSelectionLayer);
                previewButtonLabel.SetTextSafe(selectButtonTextKey.Localize());
            } else if (mutatorPreviewLayer.Focused) {
                SetNavigationLayerFocus(mutatorSelectionLayer, mutatorPreviewLayer);
                previewButtonLabel.SetTextSafe(previewButtonTextKey.Localize());
            }
        }

        // A click that hit no UI component closes the dialog.
        if (triggeredUI == null && InputHelper.IsClickInput(triggeredMappingID, mapping)) {
            Close();
            return true;
        }

        if (mutatorSelectionLayer.Focused && mutatorSelectionLayer.ApplyScreenInput(triggeredMappingID)) {
            return true;
        }

        if (mutatorPreviewLayer.Focused) {
            mutatorPreviewLayer.ApplyScreenInput(triggeredMappingID);
            return true; //just return true to block selectables beneath this layer. nothing to do with preview layer input
        }

        return true;
    }
}
