/// <summary>
/// Removes its own relic at the end of a battle once the save manager's battle count for that relic
/// reaches the ParamInt threshold. For example, with 3 the relic is removed after the battle that
/// brings the count to 3 or more. The save manager in the params must be non-null.
/// </summary>
public sealed class RelicEffectRemoveSelf : RelicEffectBase, ITurnPhaseEndOfBattleRelicEffect, IRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Battle Count", "")
			}
		};
	}

	public override bool ContainsMetaCondition
	{
		get
		{
			return true;
		}
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this.battleCount = relicEffectData.GetParamInt();
	}

	public void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (relicEffectParams.saveManager.GetRelicBattleCount(this._srcRelicState) >= this.battleCount)
		{
			relicEffectParams.saveManager.RemoveRelic(this._srcRelicState);
		}
	}

	private int battleCount;
}
