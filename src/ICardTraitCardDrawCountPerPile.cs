/// <summary>
/// A per-pile trait that adds to the number of cards drawn.
/// </summary>
public interface ICardTraitCardDrawCountPerPile : ICardTraitModifierPerPile
{
}
