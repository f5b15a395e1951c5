/// <summary>
/// Relic effect hook that is given the damage amount taken and returns nothing.
/// </summary>
public interface ITowerDamageTakenRelicEffect : IRelicEffect
{
    void TriggerEffectOnDamage(int damage, IGameRunManagers gameRunManagers);
}
