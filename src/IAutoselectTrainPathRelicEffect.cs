/// <summary>
/// Picks the train's path on the map in place of the player.
/// </summary>
public interface IAutoselectTrainPathRelicEffect : IRelicEffect
{
    MapScreen.BranchSelection GetRandomPathSelection(int numBranches);
}
