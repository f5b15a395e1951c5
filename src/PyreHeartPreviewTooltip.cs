/*
 * Fills a pyre heart preview tooltip with title, description, icon, attack and starting HP, and
 * places it next to target when one is given; Show only reveals it once Set has run.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class PyreHeartPreviewTooltip : PreviewTooltip {
    [SerializeField]
    private TextMeshProUGUI titleLabel;
    [SerializeField]
    private TextMeshProUGUI descriptionLabel;
    [SerializeField]
    private Image previewIcon;
    [SerializeField]
    private PrimaryAbilityDisplay abilityUI;
    [SerializeField]
    private TextMeshProUGUI healthUILabel;

    private bool isSet;

    public void Set(CharacterData pyreHeartCharacterData, SaveManager saveManager, RectTransform target = null) {
        var (description, isCustomDesc) = RunSetupPyreHeartSelectionUI.GetCurrentDescription(pyreHeartCharacterData);
        
        titleLabel.SetLocKey(pyreHeartCharacterData.GetNameKey());
        // When isCustomDesc is set, description is used as a localization key; otherwise it is
        // shown as text.
        if (!isCustomDesc)
            descriptionLabel.SetTextSafe(description);
        else
            descriptionLabel.SetLocKey(description);
        
        var pyreHeartData = pyreHeartCharacterData.GetPyreHeartData();
        previewIcon.sprite = pyreHeartData.GetHudSprite();
        
        var normalColor = abilityUI.GetColor(PrimaryAbilityDisplay.AttackColor.Normal);
        var attackString = pyreHeartData.GetAttack().ToString();
        abilityUI.Set(pyreHeartCharacterData, attackString, normalColor);
        
        var startingHpString = pyreHeartData.GetStartingHP().ToString();
        healthUILabel.SetTextSafe(startingHpString);
        
        if (target != null) {
            Place(target);
        }

        isSet = true;
    }

    public void Show() {
        // isSet is never cleared, so after the first Set, Show reveals whatever was last set.
        gameObject.SetActive(isSet);
    }

    public void Hide() {
        gameObject.SetActive(false);
    }
}
