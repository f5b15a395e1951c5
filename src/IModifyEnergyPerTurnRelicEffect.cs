/// <summary>
/// Relic effect returning an energy change applied for each turn.
/// </summary>
public interface IModifyEnergyPerTurnRelicEffect : IRelicEffect
{
	int GetEnergyModification(RelicEffectParams relicEffectParams);
}
