/// <summary>
/// Anything that reports its collectable rarity through a single GetRarity method.
/// </summary>
public interface IHasRarity
{
	CollectableRarity GetRarity();
}
