/// <summary>
/// Relic effect adding proc damage, explosion damage and growth rate per character.
/// </summary>
public interface IRebalanceUnstableRelicEffect : IRelicEffect
{
	int GetAdditionalDamageForProc(CharacterState characterState);

	int GetAdditionalDamageForExplosion(CharacterState characterState);

	int GetAdditionalGrowthRate(CharacterState characterState);
}
