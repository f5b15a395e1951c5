/// <summary>
/// How long an upgrade applied to a card lasts.
/// </summary>
public enum CardUpgradeLifetime
{
    TemporaryUntilEndOfBattle
}
