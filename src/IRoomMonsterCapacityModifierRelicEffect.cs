/// <summary>
/// Relic effect changing room monster capacity by a modifier amount.
/// </summary>
public interface IRoomMonsterCapacityModifierRelicEffect : IRelicEffect
{
	int CapacityModifier { get; }
}
