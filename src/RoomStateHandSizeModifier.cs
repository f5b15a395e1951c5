/// <summary>
/// Captures the integer parameter at Initialize and returns it unchanged whenever the room's hand
/// size modification is requested.
/// </summary>
public sealed class RoomStateHandSizeModifier : RoomStateModifierBase, IRoomStateHandSizeModifier
{
    private int modifiedHandSize;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        modifiedHandSize = roomModifierData.GetParamInt();
    }

    public int GetModifiedHandSize()
    {
        return modifiedHandSize;
    }
}
