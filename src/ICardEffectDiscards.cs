/// <summary>
/// Marks card effects that discard cards.
/// </summary>
public interface ICardEffectDiscards : ICardEffect
{
}
