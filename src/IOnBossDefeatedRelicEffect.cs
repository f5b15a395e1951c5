/// <summary>
/// Relic effect notified when a boss is defeated, with character parameters.
/// </summary>
public interface IOnBossDefeatedRelicEffect
{
	void OnBossDefeated(CharacterRelicEffectParams characterParams);
}
