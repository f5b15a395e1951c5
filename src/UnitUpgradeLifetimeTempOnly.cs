/// <summary>
/// The temporary subset of UnitUpgradeLifetime. ForBattle, the default, also puts the upgrade on
/// the spawning card for the battle; other values change the unit alone.
/// </summary>
public enum UnitUpgradeLifetimeTempOnly
{
    ForBattle
}
