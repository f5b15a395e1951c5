/// <summary>
/// Blocks summoning into rooms.
/// </summary>
public interface IBlockRoomSummonRelicEffect : IRelicEffect
{
    bool GetIsRoomSummonBlocked(int roomIndex, CombatManager combatManager);
}
