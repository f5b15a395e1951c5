/*
 * At the start of each battle, this changes the Dragons Hoard by a fixed configured amount through
 * the save manager's coroutine, which is given the core managers. A zero amount is logged at
 * Initialize, and the test then returns false.
 */
using System.Collections;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectModifyDragonsHoardStartOfCombat : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect, IRelicEffect
{
	private int dragonsHoardChange;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Dragons Hoard Amount")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		dragonsHoardChange = relicEffectData.GetParamInt();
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
		if (dragonsHoardChange != 0)
		{
			// Both branches make the same awaited call, and negative amounts are passed as signed
			// values.
			if (dragonsHoardChange > 0)
			{
				yield return coreGameManagers.GetSaveManager().AdjustDragonsHoard(dragonsHoardChange, coreGameManagers);
			}
			else
			{
				yield return coreGameManagers.GetSaveManager().AdjustDragonsHoard(dragonsHoardChange, coreGameManagers);
			}
		}
	}
}
