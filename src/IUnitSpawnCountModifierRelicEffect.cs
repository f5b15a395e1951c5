/// <summary>
/// Relic effect that returns an int change to the spawn count for a given unit and team.
/// </summary>
public interface IUnitSpawnCountModifierRelicEffect : IRelicEffect
{
    int GetUnitSpawnCountModifier(CharacterData spawningUnitData, Team.Type spawningOnTeam);
}
