/// <summary>
/// Relic effect giving an upgrade slot count change for card type and subtype.
/// </summary>
public interface IModifyCardUpgradeSlotCountRelicEffect : IRelicEffect
{
	int Value { get; }

	CardType CardType { get; }

	SubtypeData Subtype { get; }
}
