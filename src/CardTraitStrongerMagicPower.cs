/// <summary>
/// Gives the card a magic power multiplier of 5 and describes it in card text and tooltips, adding
/// an extra tooltip that explains magic power.
/// </summary>
public sealed class CardTraitStrongerMagicPower : CardTraitState
{
    /// <summary>
    /// Shared by the multiplier getter and the tooltip text, so the number shown matches the one
    /// applied.
    /// </summary>
    private const int MagicPowerMultiplier = 5;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override int GetMagicPowerMultiplier()
    {
        return MagicPowerMultiplier;
    }

    public override string GetCardText()
    {
        return LocalizeTraitKey("CardTraitStrongMagicPower_CardText");
    }

    public override string GetCardTooltipTitle()
    {
        return LocalizeTraitKey("CardTraitStrongMagicPower_TooltipTitle");
    }

    public override string GetCardTooltipText()
    {
        return string.Format("CardTraitStrongMagicPower_TooltipText".Localize(), MagicPowerMultiplier);
    }

    public override void CreateAdditionalTooltips(TooltipContainer tooltipContainer)
    {
        TooltipUI magicPowerTooltip = tooltipContainer.InstantiateTooltip("CardTraitMagicPower");
        
        string title = LocalizeTraitKey("CardTraitMagicPower_TooltipTitle");
        string text = "CardTraitMagicPower_TooltipText".Localize();
        
        // The null-conditional call skips setting text when no tooltip was instantiated.
        magicPowerTooltip?.Set(title, text, false);
    }
}
