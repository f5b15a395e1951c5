/// <summary>
/// Told when a soul is attached to or detached from a card.
/// </summary>
public interface IAttachSoulRelicEffect : IRelicEffect
{
    void OnSoulAttached(SoulState soulState, bool playerInitiated, RelicManager relicManager, SaveManager saveManager);
    void OnSoulDetached(SoulState soulState, SaveManager saveManager);
}
