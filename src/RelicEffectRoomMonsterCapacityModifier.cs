/*
 * Holds a room monster capacity value read from ParamInt at Initialize and exposes it through
 * CapacityModifier. Whoever reads the property decides how the value changes a room's capacity.
 */
using UnityEngine;

public sealed class RelicEffectRoomMonsterCapacityModifier : RelicEffectBase, IRoomMonsterCapacityModifierRelicEffect, IRelicEffect
{
	public int CapacityModifier { get; private set; }

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("New Capacity", "")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this.CapacityModifier = relicEffectData.GetParamInt();
	}
}
