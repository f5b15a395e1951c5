/*
 * Asset holding a list of room data in inspector order, exposed read-only so callers can read that
 * order but cannot change it.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "TrainRoomCosmeticsSortData", menuName = "Hades/TrainRoomCosmeticsSortData", order = 2518)]
public sealed class TrainRoomCosmeticsSortData : ScriptableObject
{
    [SerializeField]
    private List<RoomData> trainRoomCosmeticDatas = new List<RoomData>();

    public IReadOnlyList<RoomData> TrainRoomCosmeticDatas => trainRoomCosmeticDatas;
}
