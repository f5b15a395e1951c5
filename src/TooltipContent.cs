/*
 * A value type describing one tooltip: title, body, optional icon and its position, design type,
 * an id and two layout flags. Both constructors pass the body through
 * CardTextHelper.ScrubUpgradeHighlights, but assigning the public body field later skips that
 * step.
 */
using UnityEngine;

public struct TooltipContent
{
    public TooltipContent(string title, string body, TooltipDesigner.TooltipDesignType designType = TooltipDesigner.TooltipDesignType.Default, string tooltipId = null, bool allowSecondaryPlacement = false, bool setAutoSizeTitle = false)
    {
        this.title = title;
        this.body = CardTextHelper.ScrubUpgradeHighlights(body);
        this.icon = null;
        this.designType = designType;
        this.tooltipId = tooltipId;
        // Without an icon the position is None, while the icon constructor defaults to Content.
        this.iconPosition = TooltipUI.IconPosition.None;
        this.allowSecondaryPlacement = allowSecondaryPlacement;
        this.autoSizeTitle = setAutoSizeTitle;
    }

    public TooltipContent(string title, string body, Sprite icon, TooltipUI.IconPosition iconPosition = TooltipUI.IconPosition.Content, TooltipDesigner.TooltipDesignType designType = TooltipDesigner.TooltipDesignType.Default, string tooltipId = null, bool allowSecondaryPlacement = false, bool setAutoSizeTitle = false)
    {
        this.title = title;
        this.body = CardTextHelper.ScrubUpgradeHighlights(body);
        this.icon = icon;
        this.designType = designType;
        this.tooltipId = tooltipId;
        this.iconPosition = iconPosition;
        this.allowSecondaryPlacement = allowSecondaryPlacement;
        this.autoSizeTitle = setAutoSizeTitle;
    }

    /// <summary>
    /// Whitespace-only text counts as empty. A default-constructed value, with all fields null, is
    /// empty, which LocalizedTooltipProvider relies on to tell whether an extra tooltip was set.
    /// </summary>
    public bool IsEmpty()
    {
        return string.IsNullOrWhiteSpace(title)
            && string.IsNullOrWhiteSpace(body) && icon == null;
    }

    public string title;
    public string body;
    public Sprite icon;
    public TooltipDesigner.TooltipDesignType designType;
    public string tooltipId;
    public TooltipUI.IconPosition iconPosition;

    public bool allowSecondaryPlacement;
    public bool autoSizeTitle;
}
