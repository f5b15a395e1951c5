/// <summary>
/// Relic effect supplying covenant data for a forced bonus enemy covenant.
/// </summary>
public interface IRelicEffectForceBonusEnemyCovenant : IRelicEffect
{
	CovenantData GetCovenantData();
}
