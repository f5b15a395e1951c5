/// <summary>
/// Relic effect notified when a trait is added to a card.
/// </summary>
public interface IOnCardTraitAddedRelicEffect : IRelicEffect
{
	void OnCardTraitAdded(OnCardTraitAddedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
