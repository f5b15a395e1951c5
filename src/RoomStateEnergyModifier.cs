/// <summary>
/// Stores the integer parameter once during Initialize and returns it unchanged whenever the room's
/// energy modification is requested.
/// </summary>
public sealed class RoomStateEnergyModifier : RoomStateModifierBase, IRoomStateEnergyModifier
{
    private int modifiedEnergy;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        modifiedEnergy = roomModifierData.GetParamInt();
    }

    public int GetModifiedEnergy()
    {
        return modifiedEnergy;
    }
}
