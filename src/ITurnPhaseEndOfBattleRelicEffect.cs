/// <summary>
/// Synchronous end-of-battle relic hook given the completed scenario; unlike the turn hooks, it has
/// no test step.
/// </summary>
public interface ITurnPhaseEndOfBattleRelicEffect : IRelicEffect
{
    void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
