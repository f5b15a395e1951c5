/// <summary>
/// Reads a card upgrade from the room modifier parameter during Initialize and returns it as the
/// forge upgrade modification. isPermanent reports the modification as permanent on every query.
/// </summary>
public sealed class RoomStateForgeUpgradeModifier : RoomStateModifierBase, IRoomStateForgeUpgradeModifier
{
    private CardUpgradeData modifiedForgeUpgrade;

    public bool isPermanent => true;

    public CardUpgradeData GetUpgradeDataModification()
    {
        return modifiedForgeUpgrade;
    }

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        modifiedForgeUpgrade = roomModifierData.GetParamCardUpgradeData();
    }
}
