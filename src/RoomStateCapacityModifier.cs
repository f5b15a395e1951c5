/// <summary>
/// Room modifier that reads a capacity change from paramInt in Initialize. GetModifiedCapacity
/// returns that delta, not a total capacity.
/// </summary>
public sealed class RoomStateCapacityModifier : RoomStateModifierBase, IRoomStateCapacityModifier
{
    int capacityDelta;
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        capacityDelta = roomModifierData.GetParamInt();
    }

    public int GetModifiedCapacity()
    {
        return capacityDelta;
    }
}
