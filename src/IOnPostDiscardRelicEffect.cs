/// <summary>
/// Post-discard relic effect with a bool test step and a synchronous void apply step.
/// </summary>
public interface IOnPostDiscardRelicEffect : IRelicEffect
{
	bool TestOnCardDiscarded(CardPostDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	void OnCardDiscarded(CardPostDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
