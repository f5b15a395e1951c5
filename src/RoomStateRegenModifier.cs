/// <summary>
/// Returns one integer from the modifier data as the modified regen, and as the status-effect
/// modifier for id "regen" only; every other id gets 0.
/// </summary>
public sealed class RoomStateRegenModifier : RoomStateModifierBase, IRoomStateRegenModifier,
    IRoomStateStatusEffectModifier
{
    private int modifiedRegen;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        modifiedRegen = roomModifierData.GetParamInt();
    }

    public int GetModifiedRegen()
    {
        return modifiedRegen;
    }

    public int GetStatusEffectModifier(string id)
    {
        return id == "regen" ? modifiedRegen : 0;
    }
}
