/// <summary>
/// A per-pile trait that adds to the stacks of status effects applied.
/// </summary>
public interface ICardTraitStatusEffectCountPerPile : ICardTraitModifierPerPile
{
}
