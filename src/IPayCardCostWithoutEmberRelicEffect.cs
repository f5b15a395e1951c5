/// <summary>
/// Relic effect that can let a card be paid for without ember: a bool test and an apply step, both
/// given the card, room, current affordability and managers.
/// </summary>
public interface IPayCardCostWithoutEmberRelicEffect : IRelicEffect
{
	bool TestRelicEffectPayCardCostWithoutEmber(CardState cardToPlay, RoomState roomState, bool isCurrentlyAffordable, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);

	void ApplyRelicEffectPayCardCostWithoutEmber(CardState cardToPlay, RoomState roomState, bool isCurrentlyAffordable, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
