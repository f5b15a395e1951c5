/*
 * Draws cards when a character on the configured team is healed. TestCharacterTriggerEffect
 * accepts only OnHeal triggers whose character's team equals the Source Team setting.
 * ApplyCharacterTriggerEffect draws the stored count and then reports the trigger. Both settings
 * are read in Initialize.
 */
using System.Collections;

public sealed class RelicEffectCardDrawOnHeal : RelicEffectBase, ICharacterActionRelicEffect
{
    /// <summary>
    /// Compared by exact equality, not as a flag mask; while it stays None, only a character whose
    /// team type is None passes the test.
    /// </summary>
    private Team.Type sourceTeam = Team.Type.None;
    
	private int numberCardsToDraw = 0;
	
    public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() {
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num Cards To Draw")
		};
	}
	
    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return relicEffectParams.trigger == CharacterTriggerData.Trigger.OnHeal && relicEffectParams.characterState.GetTeamType() == sourceTeam;
	}
	
	public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		coreGameManagers.GetCardManager().DrawCards(numberCardsToDraw, null);
		NotifyRoomRelicTriggered(coreGameManagers);
		yield break;
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		sourceTeam = relicEffectData.GetParamSourceTeam();
		numberCardsToDraw = relicEffectData.GetParamInt();
	}
}
