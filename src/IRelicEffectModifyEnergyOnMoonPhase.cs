/// <summary>
/// Relic effect giving an energy change for a given moon phase.
/// </summary>
public interface IRelicEffectModifyEnergyOnMoonPhase : IRelicEffect
{
	int GetEnergyModification(PlayerManager.MoonPhase moonPhase);
}
