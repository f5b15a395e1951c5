/// <summary>
/// Relic effect that handles a special discard with discard parameters and managers.
/// </summary>
public interface IDiscardModifierRelicEffect
{
	void HandleSpecialDiscard(DiscardModifierRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
