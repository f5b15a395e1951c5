/// <summary>
/// Relic effect that supplies upgrade data used to modify forge upgrades.
/// </summary>
public interface IModifyForgeUpgradeRelicEffect : IRelicEffect
{
	CardUpgradeData GetUpgradeDataModification();
}
