using System.Collections;

/// <summary>
/// A relic effect that can satisfy the battle's win condition. RelicManager runs it after the
/// turn-phase relic effects and then tests whether the battle is over.
/// </summary>
public interface ICheckVictoryRelicEffect : IRelicEffect
{
	IEnumerator OnTestWinCondition(RelicEffectSatisfyWinConditionParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
