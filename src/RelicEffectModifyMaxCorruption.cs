/*
 * At the start of each battle, shifts every room's maximum corruption by a fixed amount while
 * passing its current corruption back unchanged, updating the rooms one by one.
 */
using System.Collections;

public sealed class RelicEffectModifyMaxCorruption : RelicEffectBase,
	ITurnPhaseStartOfBattleRelicEffect
{
	private int corruptionChange;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Corruption Amount", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		corruptionChange = relicEffectData.GetParamInt();
		// A zero amount is logged, then filtered out by both the start-of-battle test and the
		// guard in the apply step.
		if (corruptionChange == 0)
		{
			LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Gameplay, "Corruption change from relic effect should be a non-zero value.", LansaLix.Logging.LogOptions.None);
		}
	}

	public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return corruptionChange != 0;
	}

	public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (corruptionChange != 0)
		{
			int numRooms = coreGameManagers.GetRoomManager().GetNumRooms();
			for (int i = 0; i < numRooms; i++)
			{
				RoomState room = coreGameManagers.GetRoomManager().GetRoom(i);
				// Example: a room with max 5 and corruptionChange -2 is adjusted to a max of 3.
				int maxCorruption = room.GetMaxCorruption() + corruptionChange;
				CombatManager combatManager = coreGameManagers.GetCombatManager();
				// Waiting on each adjustment makes rooms update in index order, room 0 first.
				yield return room.AdjustCorruption(combatManager, coreGameManagers.GetRelicManager(), room.GetCurrentCorruption(), maxCorruption);
			}
		}
	}
}
