/*
 * A map screen variant that listens to the save manager's game sequence changes and, on game over,
 * kills the run-opening soul controller.
 */
using UnityEngine;

public class SoulSaviorMapScreen : MapScreen
{
    public override ScreenName GetScreenName()
    {
        return ScreenName.SoulSaviorMap;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        GameObjectUtil.OrNull(saveManager)?.gameSequenceChangedSignal.RemoveListener(HandleGameSequenceChange);
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        // Subscribes only when MapProvider returns true for this provider; the listener is removed
        // again in OnDestroy.
        if(DepInjector.MapProvider(newProvider, ref saveManager))
        {
            saveManager.gameSequenceChangedSignal.AddListener(HandleGameSequenceChange);
        }
    }

    private void HandleGameSequenceChange(SaveData.GameSequence previousGameSequence)
    {
        // Ignores a change that arrives while saveManager is not mapped.
        if(saveManager == null)
        {
            return;
        }

        switch(saveManager.GetGameSequence())
        {
            case SaveData.GameSequence.GameOver:
                SoulHelper.KillRunOpeningAttachAllSoulsController();
                break;
        }
    }
}
