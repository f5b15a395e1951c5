/// <summary>
/// Merchant-related relic effect exposing an int Damage value through a property.
/// </summary>
public interface IMerchantDamageRelicEffect : IRelicEffect
{
	int Damage { get; }
}
