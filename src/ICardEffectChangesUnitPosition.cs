/// <summary>
/// Marks card effects that move units.
/// </summary>
public interface ICardEffectChangesUnitPosition : ICardEffect
{
}
