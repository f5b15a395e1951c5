/*
 * At the end of each battle, this changes the Dragons Hoard by a fixed amount outside combat,
 * optionally only if the pyre took no damage. Start of battle clears pyreWasDamaged. The
 * character-trigger test sets it when the pyre heart takes an OnHit with a positive amount. End of
 * battle reads the flag. The order start, then hits, then end is what limits the flag to one
 * battle.
 */
using System.Collections;
using LansaLix.Logging;

public sealed class RelicEffectModifyDragonsHoardEndOfBattle : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect, IRelicEffect, ICharacterActionRelicEffect, ITurnPhaseEndOfBattleRelicEffect
{
	private int dragonsHoardChange;

	private bool requireNoPyreDamage;

	/// <summary>
	/// Once set, this stays true until the next start-of-battle reset.
	/// </summary>
	private bool pyreWasDamaged;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Dragons Hoard Amount")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Require No Pyre Damage?")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		dragonsHoardChange = relicEffectData.GetParamInt();
		requireNoPyreDamage = relicEffectData.GetParamBool();
		if (dragonsHoardChange == 0)
		{
			Log.Error(LogGroups.Gameplay, "Dragons Hoard change from relic effect should be a non-zero value.");
		}
	}

	public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return dragonsHoardChange != 0;
	}

	public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		pyreWasDamaged = false;
		yield break;
	}

	public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Hits are tracked only when the option is on, so the flag never changes otherwise.
		if (requireNoPyreDamage && relicEffectParams.trigger == CharacterTriggerData.Trigger.OnHit)
		{
			CharacterState characterState = relicEffectParams.characterState;
			// paramInt is read as the hit amount, and a hit of 0 does not count.
			if (characterState != null && characterState.IsPyreHeart() && relicEffectParams.paramInt > 0)
			{
				pyreWasDamaged = true;
			}
		}
		// Always false: this hook only records hits, so its apply step never runs.
		return false;
	}

	public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		yield break;
	}

	public void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// With the option off, the change always applies. With it on, any counted pyre hit this
		// battle cancels it.
		if (dragonsHoardChange != 0 && (!requireNoPyreDamage || !pyreWasDamaged))
		{
			// Both branches make the same call with the signed amount, so the sign is handled only
			// by the save manager.
			if (dragonsHoardChange > 0)
			{
				coreGameManagers.GetSaveManager().AdjustDragonsHoardOutOfCombat(dragonsHoardChange);
			}
			else
			{
				coreGameManagers.GetSaveManager().AdjustDragonsHoardOutOfCombat(dragonsHoardChange);
			}
		}
	}
}
