/// <summary>
/// Marks card effects that draw cards.
/// </summary>
public interface ICardEffectDrawsCards : ICardEffect
{
}
