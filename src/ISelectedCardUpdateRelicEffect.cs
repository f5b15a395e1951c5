/// <summary>
/// Relic effect with a bool test and an apply step for a selected-card update, where only the apply
/// step also gets the focused spawn point.
/// </summary>
public interface ISelectedCardUpdateRelicEffect : IRelicEffect
{
    bool TestEffectSelectedCardUpdate(RelicEffectParams relicEffectParams, CardState selectedCardState, ICoreGameManagers coreGameManagers);
    void ApplyEffectSelectedCardUpdate(RelicEffectParams relicEffectParams, CardState selectedCardState, SpawnPoint focusedSpawnPoint, ICoreGameManagers coreGameManagers);
}
