/*
 * Adds or removes corruption in the selected room, or in tower target mode in every room in index
 * order. ParamBool picks the direction and ParamInt the amount, and a negative amount means fill
 * to max or remove all. TestEffect gates play, and ApplyEffect hands each room to
 * AdjustCorruptionInRoom. That method computes the new total and yields the room's own
 * AdjustCorruption coroutine.
 */
using UnityEngine;

[SearchWindowPath("Corruption")]
public sealed class CardEffectAdjustCorruption : CardEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() 
		{
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Corruption Amount", "-1 means fill to max (when adding) or remove all (when removing)") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Add Amount", "If true, adds corruption.  If false, removes corruption.") }
		};
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Tower mode can always be played, without any room being checked.
		if (cardEffectState.GetTargetMode() == TargetMode.Tower)
		{
			return true;
		}

		RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
		if (selectedRoom == null)
		{
			return false;
		}

		// Adding always passes, while removing needs current corruption at least equal to the
		// amount. For example, current 2 with amount 3 fails, and an amount of -1 passes whenever
		// current corruption is 0 or more.
		return cardEffectState.GetParamBool() || selectedRoom.GetCurrentCorruption() >= cardEffectState.GetParamInt();
	}

	public override System.Collections.IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		if (cardEffectState.GetTargetMode() == TargetMode.Tower)
		{
			RoomManager roomManager = coreGameManagers.GetRoomManager();
			// Each room's adjustment finishes before the next room starts, and the room count is
			// read again on every iteration.
			for (int roomId = 0; roomId < roomManager.GetNumRooms(); roomId++)
			{
				RoomState room = roomManager.GetRoom(roomId);
				yield return AdjustCorruptionInRoom(room, coreGameManagers, cardEffectState);
			}
		}
		else
		{
			RoomState targetRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
			// If no room is selected this returns null, and AdjustCorruptionInRoom then does
			// nothing.
			yield return AdjustCorruptionInRoom(targetRoom, coreGameManagers, cardEffectState);
		}
	}

	private System.Collections.IEnumerator AdjustCorruptionInRoom(RoomState selectedRoom, ICoreGameManagers coreGameManagers, CardEffectState cardEffectState)
	{
		bool addAmount = cardEffectState.GetParamBool();
		if (selectedRoom != null)
		{
			int newCorruptionValue = 0;
			int corruptionAmount = cardEffectState.GetParamInt();
			if (addAmount)
			{
				if (corruptionAmount < 0)
				{
					// Fill to max: with max 5 and current 3 the amount becomes 2 and the total 5.
					// Max(0, …) keeps a room that is already over max from being lowered by an
					// add.
					corruptionAmount = Mathf.Max(0, selectedRoom.GetMaxCorruption() - selectedRoom.GetCurrentCorruption());
				}
				newCorruptionValue = selectedRoom.GetCurrentCorruption() + corruptionAmount;
			}
			else
			{
				if (corruptionAmount < 0)
				{
					// Remove all: the amount equals current corruption, so the new value is 0.
					corruptionAmount = selectedRoom.GetCurrentCorruption();
				}
				// No clamp is applied here. In single-room mode TestEffect rejects an amount above
				// current, such as current 2 with amount 3, before this runs.
				newCorruptionValue = selectedRoom.GetCurrentCorruption() - corruptionAmount;
			}
			yield return selectedRoom.AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), newCorruptionValue, selectedRoom.GetMaxCorruption());
		}
	}
}
