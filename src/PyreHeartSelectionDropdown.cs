/*
 * Shows a pop-up list of pyre hearts, marks the current choice and reports the result through the
 * PyreHeartSelected signal before closing. Initialize builds the option buttons and must run
 * before Show, which iterates them. While the list is open, hovering previews an option's text and
 * picking a different option dispatches it. Closing or clicking the scrim dispatches the unchanged
 * choice.
 */
using LansaLix;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PyreHeartSelectionDropdown : GameUISelectable {

    [SerializeField] private LayoutGroup optionsRoot;
    [SerializeField] private GameUISelectableButton scrimButton;

    [SerializeField] private TextMeshProUGUI pyreHeartTitleLabel;
    [SerializeField] private TextMeshProUGUI pyreHeartDescriptionLabel;

    private List<PyreHeartInfoButtonUI> pyreHeartButtons;

    public Signal<CharacterData> PyreHeartSelected { get; } = new Signal<CharacterData>();

    private CharacterData chosenPyreHeart;

    public void Initialize(List<CharacterData> pyreHearts) {
        pyreHeartButtons = GameObjectUtil.PopulateViewList<CharacterData, PyreHeartInfoButtonUI>(optionsRoot, pyreHearts);
    }

    public void Show(CharacterData pyreHeartData) {
        gameObject.SetActive(true);
        chosenPyreHeart = pyreHeartData;
        foreach (var button in pyreHeartButtons) {
            // The current choice is matched by reference against each button's character data.
            button.SetChosen(button.PyreHeartCharacterData == pyreHeartData);
        }
        SetClassTitleAndDescription(pyreHeartData);
    }

    public void Close() {
        gameObject.SetActive(false);
    }

    public void SetClassTitleAndDescription(CharacterData pyreHeartCharacterData) {
        if (pyreHeartCharacterData == null) {
            TextMeshProHelper.SetTextSafe(pyreHeartTitleLabel, string.Empty);
            TextMeshProHelper.SetTextSafe(pyreHeartDescriptionLabel, string.Empty);
            return;
        }

        // Without a pyre artifact, the title falls back to the plain name and the description
        // stays blank. Otherwise both labels take localization keys.
        var pyreArtifactData = pyreHeartCharacterData.GetPyreHeartData().GetPyreArtifact();
        if (pyreArtifactData == null) {
            TextMeshProHelper.SetTextSafe(pyreHeartTitleLabel, pyreHeartCharacterData.GetName());
            TextMeshProHelper.SetTextSafe(pyreHeartDescriptionLabel, string.Empty);
            return;
        }

        TextMeshProHelper.SetLocKey(pyreHeartTitleLabel, pyreHeartCharacterData.GetNameKey());
        TextMeshProHelper.SetLocKey(pyreHeartDescriptionLabel, pyreArtifactData.GetDescriptionKey());
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        // input blocking when not active
        if (!isActiveAndEnabled) {
            return false;
        }

        // handle close
        if (InputHelper.IsCloseInput(triggeredMappingID)) {
            PyreHeartSelected.Dispatch(chosenPyreHeart);
            Close();
            return true;
        }

        if (InputHelper.IsClickInput(triggeredMappingID, mapping)) {
            Debug.LogWarning($"{triggeredUI} {triggeredMappingID} {mapping}");
            var pyreHeartInfoButtonUI = triggeredUI?.component.GetComponent<PyreHeartInfoButtonUI>();
            // pyre heart option selected
            if (pyreHeartInfoButtonUI != null && pyreHeartInfoButtonUI.PyreHeartCharacterData != chosenPyreHeart) {
                SoundManager.PlaySfxSignal.Dispatch("UI_Click_PyreHeartSelect");
                PyreHeartSelected.Dispatch(pyreHeartInfoButtonUI.PyreHeartCharacterData);
                Close();
                return true;
            }

            // A click with no triggered UI counts as a click on the scrim.
            if (scrimButton != null && (triggeredUI == null || triggeredUI.IsGameUIComponent(scrimButton))) {
                PyreHeartSelected.Dispatch(chosenPyreHeart);
                Close();
                return true;
            }
        }

        // Hovering only previews the text; chosenPyreHeart stays unchanged.
        if (triggeredMappingID == InputManager.Controls.PointerEnter) {
            var pyreHeartInfoButtonUI = triggeredUI?.component.GetComponent<PyreHeartInfoButtonUI>();
            if (pyreHeartInfoButtonUI != null) {
                if (pyreHeartDescriptionLabel != null) {
                    SetClassTitleAndDescription(pyreHeartInfoButtonUI.PyreHeartCharacterData);
                }

                return true;
            }
        }

        // Any other input is consumed, so nothing behind the open dropdown reacts to it.
        return true;
    }
}
