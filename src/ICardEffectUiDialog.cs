/// <summary>
/// Marks card effects that open a dialog for the player's choice.
/// </summary>
public interface ICardEffectUiDialog : ICardEffect
{
}
