/// <summary>
/// Relic effect that maps a trial gold amount to a modified amount.
/// </summary>
public interface IRelicEffectModifyTrialGoldRewards : IRelicEffect
{
	int GetModifiedGoldAmount(int goldAmount);
}
