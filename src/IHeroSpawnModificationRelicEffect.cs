/// <summary>
/// Relic effect giving the room index where heroes start a combat.
/// </summary>
public interface IHeroSpawnModificationRelicEffect : IRelicEffect
{
	int HeroesStarterRoomIndex { get; }
}
