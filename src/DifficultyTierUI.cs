/*
 * Draws a difficulty tier icon at a configurable size. When tooltip providers are assigned, it
 * also adds a tooltip that names and describes the tier. The sprites and text come from the
 * DifficultyTierDisplayData held by AllGameData. Refresh reads the tier from the save and hides
 * the object for negative tiers, while SetLevel and SetIconSize change only what is drawn, not
 * whether it is visible.
 */
using LansaLix;
using UnityEngine;

public sealed class DifficultyTierUI : MonoBehaviour
{
    [SerializeField, AssertNotNull] private AllGameData allGameData;

    [SerializeField, AssertNotNull] private UnityEngine.UI.Image icon = null;
    [SerializeField] private TooltipProviderComponent tooltipProvider = null;
    [SerializeField] private TooltipProviderComponent tooltipProviderSelectable = null;
    [SerializeField, AssertNotNull] private DifficultyTierDisplayData.IconSize iconSize = DifficultyTierDisplayData.IconSize.Small;

    public TooltipProviderComponent TooltipProvider => tooltipProvider;

    public int DifficultyTier
    {
        get; private set;
    }

    /// <summary>
    /// Looked up through AllGameData on every access, not cached.
    /// </summary>
    private DifficultyTierDisplayData DifficultyTierDisplayData => allGameData.GetDifficultyTierDisplayData();

    public void Refresh(SaveManager saveManager)
    {
        int difficultyTier = saveManager.RegionRunDifficultyTier();
        SetLevel(difficultyTier);

        // SetLevel runs before the visibility check, so the icon is already current when the
        // object is shown again. Tier 0 stays visible, and only negative values hide it.
        gameObject.SetActive(difficultyTier >= 0);
    }

    public void SetLevel(int setDifficultyTier)
    {
        DifficultyTier = setDifficultyTier;

        icon.sprite = DifficultyTierDisplayData.GetIcon(iconSize, setDifficultyTier);

        // Clearing first stops repeated SetLevel calls from stacking tooltip entries.
        if (tooltipProvider != null)
        {
            tooltipProvider.ClearTooltips();
            AddDifficultyTierTooltip(setDifficultyTier);
        }
    }

    public void SetIconSize(DifficultyTierDisplayData.IconSize setIconSize)
    {
        iconSize = setIconSize; 
        // Reuses the stored DifficultyTier, which is 0 until SetLevel or Refresh has run.
        icon.sprite = DifficultyTierDisplayData.GetIcon(setIconSize, DifficultyTier);
    }

    private void AddDifficultyTierTooltip(int setDifficultyTeir)
    {
        if (tooltipProvider == null)
            return;

        var difficultyKeyLocalized = DifficultyTierDisplayData.GetDifficultyKeyLocalized();
        var difficultyTierName = DifficultyTierDisplayData.GetDifficultyTierName(setDifficultyTeir);
        // Example: a localized key "Difficulty" and a tier name "Normal" give the title
        // "Difficulty: Normal".
        var tooltipTitle = $"{difficultyKeyLocalized}: {difficultyTierName}";
        var description = DifficultyTierDisplayData.GetDifficultyTierDescription(setDifficultyTeir);

        var toolTipContent = new TooltipContent(tooltipTitle, description, TooltipDesigner.TooltipDesignType.Default);
        // The design type passed to the constructor is replaced here by the wide layout.
        toolTipContent.designType = TooltipDesigner.TooltipDesignType.DefaultWide;
        tooltipProvider.AddTooltip(toolTipContent);

        // The same TooltipContent instance is added to both providers. The selectable provider is
        // refreshed only when the main provider exists, because the method returns early
        // otherwise.
        if (tooltipProviderSelectable != null)
        {
            tooltipProviderSelectable.ClearTooltips();
            tooltipProviderSelectable.AddTooltip(toolTipContent);
        }
    }
}
