/*
 * Grants or removes a fixed amount of gold when a battle ends, optionally only if the pyre heart
 * took no damage during that battle. The start-of-battle phase clears pyreWasDamaged. The
 * character trigger test sets it when a pyre heart is hit for a positive amount. The end-of-battle
 * phase reads it before calling AdjustGold. The start-of-battle apply must run before any hit in
 * the same battle is tested, or a hit from the previous battle would still block the gold.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectModifyGoldEndOfBattle : RelicEffectBase,
ITurnPhaseStartOfBattleRelicEffect, ICharacterActionRelicEffect, ITurnPhaseEndOfBattleRelicEffect
{
	private int goldChange;
	private bool requireNoPyreDamage;
	/// <summary>
	/// State shared across phases: reset at start of battle, set by OnHit tests, read at end of
	/// battle. It only matters when requireNoPyreDamage is true.
	/// </summary>
	private bool pyreWasDamaged;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Gold Amount", description: "");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription(name: "Require No Pyre Damage?", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
        goldChange = relicEffectData.GetParamInt();
        requireNoPyreDamage = relicEffectData.GetParamBool();
		// A zero amount is logged but still stored, and both the start-of-battle test and the
		// end-of-battle guard then make the relic do nothing.
		if (goldChange == 0)
		{
			LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Gameplay, "Gold change from relic effect should be a non-zero value.", LansaLix.Logging.LogOptions.None);
		}
	}

    // ITurnPhaseStartOfBattleRelicEffect
	public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
		return goldChange != 0;
    }

    // ITurnPhaseStartOfBattleRelicEffect
    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        pyreWasDamaged = false;
        yield break;
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (requireNoPyreDamage)
        {
            // Flag that the pyre heart was damaged so we can't apply the gold modifier at end of battle
            if (relicEffectParams.trigger == CharacterTriggerData.Trigger.OnHit)
            {
                CharacterState characterState = relicEffectParams.characterState;
                // paramInt is read as the hit amount, so a hit of 0 does not count as damage. A
                // null character state is skipped.
                if (characterState != null && characterState.IsPyreHeart() && relicEffectParams.paramInt > 0)
                {
                    pyreWasDamaged = true;
                }
            }
        }

        // The test never asks for the apply step, which does nothing anyway, so recording the hit
        // is its only effect.
        return false;
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    // ITurnPhaseEndOfBattleRelicEffect
    public void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
        if (goldChange != 0)
        {
            // Example: with goldChange -10, requireNoPyreDamage true and one hit on the pyre, gold
            // is unchanged; with no hit the player loses 10 gold.
            if (requireNoPyreDamage && pyreWasDamaged)
            {
                // We cant gain or lose gold because the pyre was damaged
            }
            else
            {
                // Not adjusted as a reward, so no gold modifier scales this amount and the player
                // gets exactly goldChange.
                coreGameManagers.GetSaveManager().AdjustGold(goldChange);
            }
        }
	}
}
