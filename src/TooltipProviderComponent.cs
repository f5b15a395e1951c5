/*
 * Holds the tooltip contents for the attached UI element and exposes them, with side, pivot,
 * offset and delay, through ITooltipProvider. AddTooltip appends content or puts it first.
 * SetTooltip localizes its keys and passes them to SetTooltipLocalized, which replaces the whole
 * list with one entry. Disabling the component dispatches ClearTooltipsSignal, and TooltipsEnabled
 * follows the component's active-and-enabled state.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(IGameUIComponent))]
public class TooltipProviderComponent : MonoBehaviour, ITooltipProvider
{
    /// <summary>
    /// Dispatched only from OnDisable.
    /// </summary>
    public Signal ClearTooltipsSignal { get; } = new Signal();

    [SerializeField]
    [FormerlySerializedAs("tooltipSide")]
    private TooltipSide _tooltipSide;

    [SerializeField]
    [Range(0f, 1f)]
    private float _tooltipSidePivot = 0.5f;

    protected List<TooltipContent> _tooltips = new List<TooltipContent>();

    public bool TooltipsEnabled => base.isActiveAndEnabled;

    public TooltipSide TooltipSide => _tooltipSide;

    public virtual List<TooltipContent> Tooltips => _tooltips;

    public float TooltipSidePivot => _tooltipSidePivot;

    public float TooltipAdditionalOffset => 0f;

    public float TooltipDelay => 0f;

    public virtual void AddTooltip(TooltipContent tooltip, bool displayFirst = false)
    {
        // Empty content is dropped with no effect. With displayFirst, the entry goes to index 0
        // ahead of earlier ones.
        if (!tooltip.IsEmpty())
        {
            if (!displayFirst)
            {
                _tooltips.Add(tooltip);
            }
            else
            {
                _tooltips.Insert(0, tooltip);
            }
        }
    }

    public void ClearTooltips()
    {
        _tooltips.Clear();
    }

    public void SetTooltipSide(TooltipSide side)
    {
        _tooltipSide = side;
    }

    public void SetTooltip(string titleKey, string bodyKey, TooltipDesigner.TooltipDesignType tooltipDesign = TooltipDesigner.TooltipDesignType.Default)
    {
        // Null or empty keys pass through unlocalized, so a title-only or body-only tooltip still
        // works.
        if (!string.IsNullOrEmpty(titleKey))
        {
            titleKey = titleKey.Localize();
        }
        if (!string.IsNullOrEmpty(bodyKey))
        {
            bodyKey = bodyKey.Localize();
        }
        SetTooltipLocalized(titleKey, bodyKey, tooltipDesign);
    }

    public void SetTooltipLocalized(string title, string body, TooltipDesigner.TooltipDesignType tooltipDesign = TooltipDesigner.TooltipDesignType.Default, bool autoSizeTitle = false)
    {
        // When both title and body are null or empty, nothing changes and existing tooltips
        // remain. Otherwise the list is cleared and holds one entry with secondary placement
        // turned off.
        if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(body))
        {
            ClearTooltips();
            AddTooltip(new TooltipContent(title, body, tooltipDesign, null, allowSecondaryPlacement: false, autoSizeTitle));
        }
    }

    protected void OnDisable()
    {
        ClearTooltipsSignal.Dispatch();
    }
}
