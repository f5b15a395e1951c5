/// <summary>
/// Relic effect returning extra smelt ember from base amount and smelted card.
/// </summary>
public interface IRelicEffectModifySmeltEmber : IRelicEffect
{
	int GetAdditionalSmeltEmber(int baseAmount, CardState cardStateSmelted);
}
