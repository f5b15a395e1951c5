/*
 * Changes the player's energy by a fixed amount at the turn phase this relic runs in. It also
 * reports the same value as a per-turn energy modification. A zero amount is filtered out by the
 * test.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectModifyEnergy : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect, IModifyEnergyPerTurnRelicEffect
{
	private int energyChange;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Energy")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		energyChange = relicEffectData.GetParamInt();
	}

	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return energyChange != 0;
	}

	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Positive values are added; negative ones are removed by their size, e.g. −2 removes 2.
		if (energyChange > 0)
		{
			coreGameManagers.GetPlayerManager().AddEnergy(energyChange);
		}
		else
		{
			coreGameManagers.GetPlayerManager().RemoveEnergy(Mathf.Abs(energyChange));
		}
		// The trigger notification gets a default CharacterUI, so it is not tied to any unit.
		NotifyRelicTriggered(relicEffectParams.relicManager, default(CharacterUI));
		yield break;
	}

	public int GetEnergyModification(RelicEffectParams relicEffectParams)
	{
		// Returned as the raw signed value, 0 included, with no filtering.
		return energyChange;
	}
}
