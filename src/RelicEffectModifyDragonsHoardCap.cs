/*
 * Raises or lowers the save's Dragons Hoard cap by a fixed amount while the relic is held.
 * Acquiring applies the change and removing undoes it. A zero change is logged and then ignored,
 * and both hooks also need a save manager.
 */
using LansaLix.Logging;

public sealed class RelicEffectModifyDragonsHoardCap : RelicEffectBase, IRelicAcquireRelicEffect, IRelicEffect
{
	private int dragonsHoardCapChange;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Adjust Dragons Hoard Cap")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		dragonsHoardCapChange = relicEffectData.GetParamInt();
		if (dragonsHoardCapChange == 0)
		{
			Log.Error(LogGroups.Gameplay, "Dragons Hoard cap change from relic effect should be a non-zero value.");
		}
	}

	public void OnRelicAcquired(RelicEffectParams relicEffectParams)
	{
		if (dragonsHoardCapChange != 0 && relicEffectParams.saveManager != null)
		{
			relicEffectParams.saveManager.AdjustDragonsHoardCap(dragonsHoardCapChange);
		}
	}

	public void OnRelicRemoved(RelicEffectParams relicEffectParams)
	{
		if (dragonsHoardCapChange != 0 && relicEffectParams.saveManager != null)
		{
			// Removal applies the negated change, so a +5 relic lowers the cap by 5.
			relicEffectParams.saveManager.AdjustDragonsHoardCap(-dragonsHoardCapChange);
			int dragonsHoardCap = relicEffectParams.saveManager.GetDragonsHoardCap();
			// After the cap changes, a stored hoard above it is cut down to the cap. Example: a
			// cap of 10 lowered by 5 with 8 stored leaves 5.
			if (relicEffectParams.saveManager.GetDragonsHoardAmount() > dragonsHoardCap)
			{
				relicEffectParams.saveManager.SetDragonsHoardAmount(dragonsHoardCap);
			}
		}
	}
}
