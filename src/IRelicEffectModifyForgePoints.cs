/// <summary>
/// Relic effect returning extra forge points from base amount and played card.
/// </summary>
public interface IRelicEffectModifyForgePoints : IRelicEffect
{
	int GetAdditionalForgePoints(int baseAmount, CardState cardStatePlayed);
}
