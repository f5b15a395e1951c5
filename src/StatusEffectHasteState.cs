/*
 * When the character would move at all, sets its speed so it moves to the room at index room count
 * minus 2, moving at least one room. It always reports triggered.
 */
using UnityEngine;

[SearchWindowPath("Core")]
public sealed class StatusEffectHasteState : StatusEffectState
{
	public const string StatusId = "haste";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		if (outputTriggerParams.movementSpeed > 0)
		{
			int targetRoomIndex = coreGameManagers.GetRoomManager().GetNumRooms() - 2;
			int currentRoomIndex = inputTriggerParams.associatedCharacter.GetCurrentRoomIndex();
			// Example: 5 rooms and a character in room 1 gives 3 - 1 = 2; at or past room 3, the
			// speed is 1.
			int roomsToTarget = targetRoomIndex - currentRoomIndex;
			outputTriggerParams.movementSpeed = Mathf.Max(1, roomsToTarget);
		}
		return true;
	}
}
