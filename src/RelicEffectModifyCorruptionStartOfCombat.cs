/*
 * After the opening draw, this shifts every room's corruption by one configured amount. A zero
 * amount is logged as an error at Initialize, and the test and the apply then both skip it.
 */
using System.Collections;
using LansaLix.Logging;

public sealed class RelicEffectModifyCorruptionStartOfCombat : RelicEffectBase, IPostOpeningDrawRelicEffect, IRelicEffect
{
	private int corruptionChange;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Corruption Modifier")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		corruptionChange = relicEffectData.GetParamInt();
		if (corruptionChange == 0)
		{
			Log.Error(LogGroups.Gameplay, "Corruption change from relic effect should be a non-zero value.");
		}
	}

	public bool TestEffectOnPostOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return corruptionChange != 0;
	}

	public IEnumerator ApplyEffectOnPostOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (corruptionChange == 0)
		{
			yield break;
		}
		int roomCount = coreGameManagers.GetRoomManager().GetNumRooms();
		// Rooms are handled in index order, and each adjustment is awaited before the next.
		// Example: +2 on rooms at 1 and 4 requests 3 and 6, with each room's max corruption passed
		// along.
		for (int i = 0; i < roomCount; i++)
		{
			RoomState roomState = coreGameManagers.GetRoomManager().GetRoom(i);
			int corruption = roomState.GetCurrentCorruption() + corruptionChange;
			yield return roomState.AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), corruption, roomState.GetMaxCorruption());
		}
	}
}
