/// <summary>
/// Relic effect that maps the previous incoming damage to a new int value, given the relic params.
/// </summary>
public interface ITowerDamageTakenModifiedRelicEffect : IRelicEffect
{
    int ApplyModifiedDamage(int previousDamage, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
