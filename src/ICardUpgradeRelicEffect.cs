/// <summary>
/// Applies a card upgrade.
/// </summary>
public interface ICardUpgradeRelicEffect : IRelicEffect
{
}
