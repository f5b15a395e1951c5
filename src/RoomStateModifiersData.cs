/*
 * An asset that holds the serialized list of room modifier data entries; the getter returns that
 * list itself, not a copy.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RoomStateModifiersData", menuName = "Hades/RoomStateModifiersData", order = 2308)]
public class RoomStateModifiersData : ScriptableObject
{
	[SerializeField]
	private List<RoomModifierData> roomStateModifierData;

	public List<RoomModifierData> GetRoomStateModifierData()
	{
		return roomStateModifierData;
	}
}
