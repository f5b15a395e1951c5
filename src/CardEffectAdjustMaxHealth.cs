/// <summary>
/// The text of max health adjustments that effects show once they have acted.
/// </summary>
public static class CardEffectAdjustMaxHealth
{
    /// <summary>
    /// Localization key of the activated text; its format slot takes the amount.
    /// </summary>
    public static readonly string ActivatedKey = "CardEffectAdjustMaxHealth_Activated";
}
