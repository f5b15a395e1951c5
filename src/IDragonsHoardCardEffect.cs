/// <summary>
/// Marks card effects that change the dragon's hoard.
/// </summary>
public interface IDragonsHoardCardEffect : ICardEffect
{
}
