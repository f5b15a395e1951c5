using System.Collections.Generic;

/// <summary>
/// Makes a trigger, or every trigger, fire more (or fewer) times for the units of the affected
/// team. RelicManager adds the modifier into its per-trigger fire counts when the relic is
/// registered; the listed card triggers are left out of those counts.
/// </summary>
public sealed class RelicEffectModifyTriggerCount : RelicEffectBase
{
	private CharacterTriggerData.Trigger trigger;

	private int triggerCountModifier;

	private bool allTriggers;

	private Team.Type affectedTeam;

	private List<CardTriggerType> excludedCardTriggers = new List<CardTriggerType>();

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTrigger)] = new PropDescription("Trigger", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Trigger Count Modifier", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("All Triggers", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Affected Team", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.CardTriggers)] = new PropDescription("Excluded Card Triggers", "");
		return propDescriptions;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		trigger = relicEffectData.GetParamTrigger();
		triggerCountModifier = relicEffectData.GetParamInt();
		allTriggers = relicEffectData.GetParamBool();
		affectedTeam = relicEffectData.GetParamSourceTeam();
		excludedCardTriggers = relicEffectData.GetCardTriggers();
	}

	public CharacterTriggerData.Trigger GetTrigger()
	{
		return trigger;
	}

	public int GetTriggerCountModifier()
	{
		return triggerCountModifier;
	}

	public bool GetAllTriggers()
	{
		return allTriggers;
	}

	public List<CardTriggerType> GetExcludedCardTriggers()
	{
		return excludedCardTriggers;
	}

	/// <summary>
	/// True when this effect changes how often queryTrigger fires for units of the given team.
	/// </summary>
	public bool HasTriggerCountModifier(CharacterTriggerData.Trigger queryTrigger, Team.Type team)
	{
		return triggerCountModifier != 0 && (affectedTeam & team) != Team.Type.None && (allTriggers || trigger == queryTrigger);
	}
}
