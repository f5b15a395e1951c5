/// <summary>
/// How long an upgrade applied to a unit also lasts on the card that spawned it; other values
/// change the unit alone.
/// </summary>
public enum UnitUpgradeLifetime
{
    TemporaryUntilEndOfBattle,
    Permanent
}
