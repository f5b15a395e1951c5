/// <summary>
/// Marks card effects that forge cards.
/// </summary>
public interface ICardEffectForge : ICardEffect
{
}
