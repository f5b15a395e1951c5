/*
 * Chooses a random map branch when the train path is picked automatically.
 */
using LansaLix.Logging;

public sealed class RelicEffectAutoselectTrainPath : RelicEffectBase, IAutoselectTrainPathRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public MapScreen.BranchSelection GetRandomPathSelection(int numBranches)
    {
        Log.Assert(numBranches > 0, LogGroups.Gameplay, $"We expect the number of branches used by IAutoselectTrainPathRelicEffect to be at minimum 1.");

        // The branch index is drawn from the dedicated AutoselectTrainPath RNG stream and cast to
        // the branch selection enum.
        return (MapScreen.BranchSelection)RandomManager.Range(0, numBranches, RngId.AutoselectTrainPath);
    }
}
