/*
 * Shows one mutator as a selectable button with its icon, name and description, and serves as its
 * tooltip source. Set fills the labels from a MutatorState and may flip the tooltip side based on
 * the item's column. Clear hides the object and drops the state, which lets a list owner tell used
 * views from spare ones. ToggleChosenState dims the text and swaps colour to mark a mutator that
 * is already picked.
 */
using DG.Tweening;
using TMPro;
using LansaLix;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;
using Object = UnityEngine.Object;

public sealed class MutatorButtonUI : MonoBehaviour, ITooltipProvider, IDataView<MutatorState>, IGameUISubComponent
{
    [SerializeField, AssertNotNull] GameUISelectableButton button;
    [SerializeField, AssertNotNull] Image icon;
    [SerializeField, AssertNotNull] TextMeshProUGUI titleLabel;
    [SerializeField, AssertNotNull] TextMeshProUGUI descriptionLabel;
    [SerializeField] ColorSwapper selectedColorSwapper;
    [Space]
    [SerializeField] int columnCountForTooltipSideAdjustment = 0;
    [SerializeField] TooltipSide _tooltipSide;
    [SerializeField] float _tooltipDelay = 0f;

    StatusEffectManager statusEffectManager;

    #region ITooltipProvider
    public bool TooltipsEnabled => true;
    public TooltipSide TooltipSide => _tooltipSide;
    public float TooltipSidePivot => 0.5f;
    public float TooltipAdditionalOffset => 0f;
    public float TooltipDelay => _tooltipDelay;
    #endregion

    public GameUISelectableButton Button => button;
    public bool Chosen { get; private set; }

    public List<TooltipContent> Tooltips { get; } = new List<TooltipContent>();
    public MutatorState MutatorState { get; private set; }
    public Signal ClearTooltipsSignal { get; } = new Signal();

    public void Clear()
    {
        gameObject.SetActive(false);
        MutatorState = null;
    }
    public void Set(MutatorState data, int index)
    {
        MutatorState = data;
        icon.sprite = data.GetIcon();
        TextMeshProHelper.SetTextSafe(titleLabel, data.GetName());
        TextMeshProHelper.SetTextSafe(descriptionLabel, data.GetDescription());

        if (columnCountForTooltipSideAdjustment > 1)
        {
            // The first column opens tooltips to the left and every other column opens them to the
            // right. With 3 columns, index 0 and 3 give Left, and index 1, 2 and 4 give Right.
            _tooltipSide = (index % columnCountForTooltipSideAdjustment) > 0 ? TooltipSide.Right : TooltipSide.Left;
        }

        TrySetupTooltips();
    }

    public void SetStatusEffectManager(StatusEffectManager setStatusEffectManager)
    {
        statusEffectManager = setStatusEffectManager;
        TrySetupTooltips();
    }

    public void ToggleChosenState(bool chosen)
    {
        Chosen = chosen;

        // Chosen entries show their text at half alpha. Unchosen entries return to full alpha.
        float alphaTint = chosen ? 0.5f : 1f;

        titleLabel.color = titleLabel.color.SetAlpha(alphaTint);
        descriptionLabel.color = descriptionLabel.color.SetAlpha(alphaTint);

        if (null != selectedColorSwapper)
        {
            selectedColorSwapper.SetAlternativeColor(chosen);
        }
    }

    void TrySetupTooltips()
    {
        Tooltips.Clear();
    }
}
