/// <summary>
/// Relic effect that writes status effect adjustments into the caller's result object.
/// </summary>
public interface ICharacterStatusEffectAdjustmentRelicEffect
{
	void GetStatusEffectAdjustments(CharacterData characterData, Team.Type team, RelicManager relicManager, StatusEffectManager statusEffectManager, CharacterStatusEffectAdjustments result);
}
