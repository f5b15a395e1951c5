/// <summary>
/// Marks card effects that add cards.
/// </summary>
public interface ICardEffectAddsCards : ICardEffect
{
}
