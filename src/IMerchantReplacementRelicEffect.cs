/// <summary>
/// Relic effect that may swap a reward for a replacement, try-style.
/// </summary>
public interface IMerchantReplacementRelicEffect : IRelicEffect
{
	bool TryGetReplacement(GrantableRewardData rewardData, out GrantableRewardData replacement);
}
