///////////////////////////////////////////////////////////////////////////////
// class RelicEffect_BuffPyreForBossKill
///////////////////////////////////////////////////////////////////////////////
// Effect that boosts the pyre HP/attack when a boss dies
///////////////////////////////////////////////////////////////////////////////

public class RelicEffectBuffPyreForBossKill : RelicEffectBase, ITurnPhaseEndOfBattleRelicEffect
{		
	private int _attackAmount;
	private int _healthAmount;
	/// <summary>
	/// When set, scenarios that have an outer train boss give no buff, so only scenarios without
	/// one qualify.
	/// </summary>
	private bool _onlyMiniboss;

	public override bool CanApplyInPreviewMode => false;

	public override PropDescriptions CreateEditorInspectorDescriptions
		()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Attack", "", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Health", "", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Only Minibosses", "", null, false),
		};
	}

	public override void Initialize
	( 
		RelicState relicState,
		RelicData relicData,
		RelicEffectData relicEffectData
	)
	{
		base.Initialize(relicState, relicData, relicEffectData);

		_attackAmount	= relicEffectData.GetParamInt();
		_healthAmount	= relicEffectData.GetParamInt2();
		_onlyMiniboss   = relicEffectData.GetParamBool();
	}

	//////////////////////////////////////////
	public void ApplyEffectEndOfBattle
	(
		ScenarioData completedScenario,
		RelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		// A missing scenario gives no buff.
		if (completedScenario == null)
			return;

		if (_onlyMiniboss && completedScenario.HasOuterTrainBoss())
		{
			return;
		}

		SaveManager saveManager = coreGameManagers.GetSaveManager();
		
		// One roll on the battle random stream picks a single buff per scenario: a result of 0
		// raises pyre attack, and any other result raises pyre health. No relic notification is
		// sent either way.
		if (RandomManager.Range(0, 2, RngId.Battle) == 0)
		{
			// Attack bonuses accumulate in the persistent relic state, so a current increase of 2
			// plus an attack amount of 3 stores 5.
			int currentPyreDamageIncrease = saveManager.GetRelicPersistentState().GetPyreDamageIncrease();
			saveManager.GetRelicPersistentState().SetPyreDamageIncrease(currentPyreDamageIncrease + _attackAmount);
		}
		else
		{
			// Max HP is raised before current HP, by the same amount, so a tower at 10 of 20 with
			// a health amount of 5 ends at 15 of 25.
			saveManager.AdjustTowerMaxHP(_healthAmount);
			saveManager.AdjustTowerHP(_healthAmount);
		}
	}

}
