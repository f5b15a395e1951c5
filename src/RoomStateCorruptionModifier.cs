/// <summary>
/// Room modifier carrying two corruption deltas set in Initialize: paramInt changes maximum
/// corruption and paramInt2 changes current corruption. Their getters return these deltas
/// unchanged.
/// </summary>
public sealed class RoomStateCorruptionModifier : RoomStateModifierBase, IRoomStateCorruptionModifier
{
    int maxCorruptionDelta;
    int corruptionDelta;
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        maxCorruptionDelta = roomModifierData.GetParamInt();
        corruptionDelta = roomModifierData.GetParamInt2();
    }

    public int GetModifiedMaxCorruption()
    {
        return maxCorruptionDelta;
    }

    public int GetModifiedCorruption()
    {
        return corruptionDelta;
    }
}
