/// <summary>
/// Relic effect that supplies a rarity to force in drafts.
/// </summary>
public interface IOverrideDraftRarityRelicEffect : IRelicEffect
{
	CollectableRarity GetRarityOverride();
}
