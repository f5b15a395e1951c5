/*
 * Adds a fixed extra amount to damage dealt to the pyre tower, and also runs in preview mode.
 * Positive damage gets the bonus and a trigger notification at the pyre room, so 5 with an extra
 * of 3 becomes 8. Zero or negative damage returns 0 with no notification.
 */
using System;
using UnityEngine;
using Random = System.Random;

public sealed class RelicEffectApplyExtraPyreDamage : RelicEffectBase, ITowerDamageTakenModifiedRelicEffect
{
	private int extraDamage;
		
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Damage Amount", "", null, false)
		};
	}

	public override bool CanApplyInPreviewMode
	{
		get
		{
			return true;
		}
	}

	public override void Initialize
	(
		RelicState relicState,
		RelicData srcRelicData,
		RelicEffectData relicEffectData
	)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);

		extraDamage = relicEffectData.GetParamInt();
	}

	public int ApplyModifiedDamage
	(
		int previousDamage,
		RelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		if (previousDamage > 0)
		{
			NotifyRelicTriggered(coreGameManagers.GetRelicManager(), coreGameManagers.GetRoomManager().GetPyreRoom());
			return previousDamage + extraDamage;
		}
		return 0;
	}
}
