/*
 * Shows a resource value whose label color depends on whether the modified value is above, below
 * or equal to the base. The GameObject stays active only while it is hovered or while the data
 * asks for the modification to be highlighted. Set stores the value and refreshes the label,
 * color, visibility and tooltip. ApplyScreenInput and HandleScreenChanged update the hovered flag.
 * A listener added in Awake and removed in OnDestroy rebuilds the tooltip whenever the language
 * changes.
 */
using LansaLix;
using UnityEngine;

public class BattleResourceIncreaseDisplay : MonoBehaviour
{
    public class Data
    {
        public int baseValue;

        public int modifiedValue;

        public bool highlightModification;
    }

    [SerializeField]
    private MonoBehaviour selectableComponent;

    [SerializeField]
    private TooltipProviderComponent tooltipProvider;

    [SerializeField]
    private TMPro.TMP_Text label;

    [SerializeField]
    [Space]
    private Color defaultLabelColor;

    [SerializeField]
    private Color increaseLabelColor;

    [SerializeField]
    private Color decreaseLabelColor;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string labelFormatKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string valueTooltipFormatKey;

    /// <summary>
    /// The modified value is stored here so the tooltip can be re-localized on a language change
    /// without new data.
    /// </summary>
    private int value;

    private bool highlightModification;

    private bool hovered;

    private void Awake()
    {
        // Both flags start false, so the object deactivates itself here until Set highlights it or
        // hover input arrives.
        RefreshVisibility();
        CoreSignals.LanguageChanged.AddListener(RefreshTooltip);
    }

    private void OnDestroy()
    {
        CoreSignals.LanguageChanged.RemoveListener(RefreshTooltip);
    }

    public void Set(Data data)
    {
        value = data.modifiedValue;
        TextMeshProHelper.SetTextSafe(label, LocalizationUtil.LocalizeWithNumber(labelFormatKey, data.modifiedValue));
        Color labelColor = defaultLabelColor;
        // For example, base 3 with modified 5 picks the increase color, while 3 and 3 keep the
        // default color.
        if (data.modifiedValue > data.baseValue)
        {
            labelColor = increaseLabelColor;
        }
        else if (data.modifiedValue < data.baseValue)
        {
            labelColor = decreaseLabelColor;
        }
        label.color = labelColor;
        highlightModification = data.highlightModification;
        RefreshVisibility();
        RefreshTooltip();
    }

    public bool ApplyScreenInput(IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (triggeredUI != null && triggeredUI.IsGameUIComponent(selectableComponent as IGameUIComponent))
        {
            switch (triggeredMappingID)
            {
                case InputManager.Controls.PointerEnter:
                    hovered = true;
                    RefreshVisibility();
                    // Only pointer enter and exit on this component are reported as handled; every
                    // other input returns false.
                    return true;
                case InputManager.Controls.PointerExit:
                    hovered = false;
                    RefreshVisibility();
                    return true;
            }
        }
        return false;
    }

    public void HandleScreenChanged()
    {
        // Hover is reset on a screen change, so the display does not stay visible when no pointer
        // exit ever arrives.
        hovered = false;
        RefreshVisibility();
    }

    private void RefreshVisibility()
    {
        base.gameObject.SetActive(hovered || highlightModification);
    }

    private void RefreshTooltip()
    {
        // Unity's object check skips the tooltip when the provider is unassigned or destroyed.
        if (tooltipProvider)
        {
            string text = LocalizationUtil.LocalizeWithNumberPlural(valueTooltipFormatKey, value);
            tooltipProvider.SetTooltipLocalized(null, text);
        }
    }
}
