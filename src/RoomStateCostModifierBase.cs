/// <summary>
/// Base for room cost modifiers. Initialize stores paramInt as modifiedCost, and each subclass
/// decides how it changes a card's cost and the cost counted when a card is played.
/// </summary>
public abstract class RoomStateCostModifierBase : RoomStateModifierBase, IRoomStateCostModifier
{
    protected int modifiedCost;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        modifiedCost = roomModifierData.GetParamInt();
    }

    public abstract int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager);
    public abstract int GetModifiedCardPlayedCost(CardState cardState, CardStatistics cardStatistics);
}
