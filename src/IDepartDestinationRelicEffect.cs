/// <summary>
/// Relic effect with a bool test and an apply step, both given parameters.
/// </summary>
public interface IDepartDestinationRelicEffect : IRelicEffect
{
	bool TestEffect(RelicEffectParams relicEffectParams);

	void ApplyEffect(RelicEffectParams relicEffectParams);
}
