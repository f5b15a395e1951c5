/*
 * Passes animation event names to the RoomCorruptionFX found on this object or a parent when Start
 * runs.
 */
using UnityEngine;

public class SendRoomCorruptionAnimEvents : MonoBehaviour
{
    private RoomCorruptionFX _roomCorruptionFX;

    private void Start()
    {
        _roomCorruptionFX = GetComponentInParent<RoomCorruptionFX>();
    }

    public void OnAnimEvent(string eventName)
    {
        _roomCorruptionFX.OrNull()?.OnAnimEvent(eventName);
    }
}
