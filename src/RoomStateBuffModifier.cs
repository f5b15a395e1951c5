/// <summary>
/// Room modifier holding a flat buff amount from paramInt. GetModifiedBuff returns it, and as a
/// status effect modifier it is returned for the id "buff" only; every other id gets 0.
/// </summary>
public sealed class RoomStateBuffModifier : RoomStateModifierBase, IRoomStateBuffModifier, IRoomStateStatusEffectModifier
{
    int modifiedBuff;
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        modifiedBuff = roomModifierData.GetParamInt();
    }

    public int GetModifiedBuff()
    {
        return modifiedBuff;
    }
    public int GetStatusEffectModifier(string id)
    {
        return id != "buff" ? 0 : modifiedBuff;
    }
}
