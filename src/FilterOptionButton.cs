/*
 * Renders one OptionsFilter.OptionDisplay as a selectable button. Set shows either text or an
 * icon, builds the tooltip and takes the option's colors. SetSelected then swaps between the plain
 * and selected label, icon and base visuals using those colors. Set must run before SetSelected,
 * since SetSelected relies on the showLabel and selectedColor values that Set writes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LansaLix;

public class FilterOptionButton : MonoBehaviour, IDataView<OptionsFilter.OptionDisplay>, ITooltipProvider
{
    [SerializeField] private TMP_Text label;
    [SerializeField] private TMP_Text labelSelected;

    [SerializeField] protected Material labelMaterial;
    [SerializeField] protected Material labelSelectedMaterial;

    [SerializeField] private Image icon;
    [SerializeField] private Image iconSelected;
    [SerializeField] private Image selectedBase;
    [SerializeField] private Image deselectedBase;
    
    [SerializeField] protected Color defaultColor;
    [SerializeField] protected Color selectedColor;

    /// <summary>
    /// Options whose index is below this show their tooltip above the button, and the rest show it
    /// below. For example, with 3, indices 0 to 2 go on top and 3 onward go below.
    /// </summary>
    [SerializeField] private int showTooltipsOnTopBeforeIndex;

    private GameUISelectableButton button;

    private bool showLabel;

    public bool TooltipsEnabled { get; private set; }
    public TooltipSide TooltipSide { get; private set; }
    public float TooltipSidePivot => 0.5f;
    public float TooltipAdditionalOffset => 0;
    public float TooltipDelay => 0;

    public List<TooltipContent> Tooltips { get; } = new List<TooltipContent>();
    public Signal ClearTooltipsSignal { get; } = new Signal();

    public bool isLockedWithoutDlc { get; private set; } = false;

    public GameUISelectableButton Button {
        get {
            return button ?? (button = GetComponent<GameUISelectableButton>());
        }
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public virtual void Set(OptionsFilter.OptionDisplay display, int index = 0)
    {
        gameObject.SetActive(true);

        // An empty or null label marks the option as icon-only. The sprite constructor of
        // OptionDisplay sets the label to string.Empty, so its options land here and show the icon
        // while the text stays hidden.
        var iconIsNull = string.IsNullOrEmpty(display.label);
        ToggleIcon(iconIsNull, display.sprite);
        showLabel = !iconIsNull;
        label.gameObject.SetActive(showLabel);
        labelSelected.gameObject.SetActive(false);
        TextMeshProHelper.SetTextOrLocKey(label, display.label ?? "?");
        TextMeshProHelper.SetTextOrLocKey(labelSelected, display.label ?? "?");

        this.isLockedWithoutDlc = display.isLockedWithoutDlc;


        var hasTooltipContent = !string.IsNullOrEmpty(display.tooltipContent);
        TooltipsEnabled = hasTooltipContent;
        Tooltips.Clear();
        if (hasTooltipContent) {
            // Only DLC-locked options get a tooltip body, which carries the lock message; all
            // others get a title-only tooltip.
            if(isLockedWithoutDlc)
                Tooltips.Add(new TooltipContent(display.tooltipContent,display.tooltipBody));
            else
                Tooltips.Add(new TooltipContent(display.tooltipContent, null));

            // TooltipSide changes only when there is tooltip content; otherwise it keeps the value
            // from an earlier Set call.
            TooltipSide = index < showTooltipsOnTopBeforeIndex ? TooltipSide.Top : TooltipSide.Bottom;
        }

        if (selectedBase) {
            selectedBase.color = display.darkColor;
        }
        // The option's own color replaces the inspector value, so the selected state is tinted
        // with each option's color.
        selectedColor = display.color;
    }

    protected void ToggleIcon(bool show, Sprite sprite = null)
    {
        icon.gameObject.SetActive(show);
        if (sprite != null) {
            icon.sprite = sprite;
        }
    }

    public virtual void SetSelected(bool selected, bool disableWhenSelected = false)
    {
        label.gameObject.SetActive(showLabel && !selected);
        labelSelected.gameObject.SetActive(showLabel && selected);
        var activeLabel = selected ? labelSelected : label;
        icon.color = selected ? selectedColor : defaultColor;
        activeLabel.color = selected ? selectedColor : defaultColor;
        if (iconSelected && !activeLabel.gameObject.activeSelf) {
            iconSelected.enabled = selected;
        }
        if (iconSelected && !activeLabel.gameObject.activeSelf) {
            iconSelected.color = selected ? selectedColor : defaultColor;
        }

        if (selectedBase) {
            selectedBase.enabled = selected;
        }
        if (deselectedBase) {
            deselectedBase.enabled = !selected;
        }

        // With disableWhenSelected, a selected button is disabled so it cannot be picked again,
        // and deselecting it makes it active again.
        if (disableWhenSelected && Button) {
            Button.SetState(selected ? GameUISelectableButton.State.Disabled : GameUISelectableButton.State.Active);
        }
    }
}
