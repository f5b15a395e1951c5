/// <summary>
/// Relic effect before a card is played: bool test and synchronous apply.
/// </summary>
public interface IPreCardPlayedRelicEffect : IRelicEffect
{
	bool TestEffectOnPreCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	void ApplyEffectOnPreCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
