/*
 * Relic effect that grants energy whenever a character is added, optionally only for one team, and
 * fills that amount into its activated description.
 */
using System.Collections;
using System.Collections.Generic;

[RelicEffectAttribute(typeof(RelicEffectEnergyOnUnitSpawned))]
public sealed class RelicEffectEnergyOnUnitSpawned : RelicEffectBase
{
	private int energy;
	private Team.Type teamFilter;

	public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Energy")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Team Filter")}
        };
    }

	public override string GetActivatedDescription()
	{
		// The base description is used as a format string, with the energy amount as its argument.
		return string.Format(base.GetActivatedDescription(), energy);
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		energy = relicEffectData.GetParamInt();
		teamFilter = relicEffectData.GetParamSourceTeam();
	}

	public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		// A filter of Team.Type.None lets characters from any team pass.
		if (teamFilter == Team.Type.None || character.GetTeamType() == teamFilter)
		{
			// The relic is announced as a room notification before the energy is added.
			NotifyRoomRelicTriggered(coreGameManagers);
			coreGameManagers.GetPlayerManager().AddEnergy(energy);
			yield break;
		}
		yield break;
	}
}
