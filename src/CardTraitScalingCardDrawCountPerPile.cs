/// <summary>
/// A per-pile scaling trait marked as a card draw count modifier; its behavior is inherited
/// unchanged.
/// </summary>
public sealed class CardTraitScalingCardDrawCountPerPile : CardTraitScalingModifierPerPile, ICardTraitCardDrawCountPerPile
{
}
