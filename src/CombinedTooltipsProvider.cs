/*
 * Gathers the tooltip entries of a serialized list of LocalizedTooltipProvider components into
 * this provider's own list. It skips null entries and itself, and when the flags are set it also
 * skips providers whose GameObject is inactive in the hierarchy or whose own Canvas is disabled.
 * The list is built in Start; with either hide flag on, reading Tooltips rebuilds it.
 */
using System.Collections.Generic;
using UnityEngine;

public class CombinedTooltipsProvider : TooltipProviderComponent
{
    public override List<TooltipContent> Tooltips 
    {
        get
        {
            // The list is rebuilt on each read only when a flag depends on current scene state;
            // otherwise the list built in Start is returned unchanged.
            if(hideTooltipsFromInactiveObjects || hideTooltipsFromDisbaledCanvasObjects) {
                RefreshTooltips();
            }
            return _tooltips; 
        }
    }

    [SerializeField] private List<LocalizedTooltipProvider> tooltipsToCombine;
    [SerializeField] private bool hideTooltipsFromInactiveObjects;
    [SerializeField] private bool hideTooltipsFromDisbaledCanvasObjects;

    void Start()
    {
        RefreshTooltips();
    }

    void RefreshTooltips()
    {
        ClearTooltips();
        foreach (LocalizedTooltipProvider tooltipProvider in tooltipsToCombine)
        {
            bool isCanvasEnabled = true;
            // Only a Canvas on the provider's own GameObject is checked; a provider without one
            // counts as enabled.
            var canvas = tooltipProvider != null ? tooltipProvider.GetComponent<Canvas>() : null;
            if(canvas != null) {
                isCanvasEnabled = canvas.enabled;
            }
            if (tooltipProvider != null && tooltipProvider != this && (tooltipProvider.gameObject.activeInHierarchy || !hideTooltipsFromInactiveObjects) && (isCanvasEnabled || !hideTooltipsFromDisbaledCanvasObjects))
            {
                // Each source rebuilds its own list before it is copied, so the copy holds that
                // source's current content.
                tooltipProvider.RefreshTooltip();
                foreach (var tooltip in tooltipProvider.Tooltips)
                {
                    AddTooltip(tooltip);
                }
            }
        }
    }
}
