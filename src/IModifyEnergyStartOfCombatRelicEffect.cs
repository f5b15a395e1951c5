/// <summary>
/// Relic effect returning an energy change at the start of combat.
/// </summary>
public interface IModifyEnergyStartOfCombatRelicEffect : IRelicEffect
{
	int GetEnergyModification(RelicEffectParams relicEffectParams);
}
