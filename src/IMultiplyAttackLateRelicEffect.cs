/// <summary>
/// Relic effect giving a float attack multiplier by team and champion status.
/// </summary>
public interface IMultiplyAttackLateRelicEffect
{
	float GetMultiplier(Team.Type characterTeam, bool isCharacterChampion);
}
