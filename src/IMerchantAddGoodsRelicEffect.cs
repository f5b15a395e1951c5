/// <summary>
/// Relic effect that may add one merchant reward, try-style with out result.
/// </summary>
public interface IMerchantAddGoodsRelicEffect : IRelicEffect
{
	bool TryGetAdditionalRewardForMerchant(MerchantData merchantData, out MerchantRewardData result);
}
