/// <summary>
/// Relic effect that returns a stat adjustment for character data on a team.
/// </summary>
public interface ICharacterStatAdjustmentRelicEffect
{
	CharacterStatAdjustment GetStatAdjustment(CharacterData characterData, Team.Type team, RelicManager relicManager);
}
