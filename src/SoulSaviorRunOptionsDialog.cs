/*
 * Options dialog for region runs. Open reads the startup data, opens the base dialog and then
 * initializes the continue option. Input is matched against continue, new game and back in that
 * order, which continues the saved run, starts a new one or closes the dialog.
 */
using I2.Loc;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;

public sealed class SoulSaviorRunOptionsDialog : GameModeOptionsDialog
{
    [SerializeField]
    [AssertNotNull]
    private ContinueGameOption continueGameOption;

    [SerializeField]
    [AssertNotNull]
    private GameModeOption newGameOption;

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton backButton;

    public static Signal TheRiftStationSelectedSignal { get; } = new Signal();

    public override void Open(OnDialogCompleted callback = null)
    {
        CheckLastSeen();
        base.Open(callback);

        // Runs after base.Open, so the base dialog is already open when the continue option is
        // initialized.
        continueGameOption.Initialize(saveManager, RunType.RegionRun);
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return continueGameOption.GetDefaultGameUISelectable();
    }

    protected override void TryTriggerButtons(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (continueGameOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            saveManager.ContinueRunWithReplay(RunType.RegionRun);
        }
        else if (newGameOption.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // A new run is flagged as the first-time scenario only when that scenario was never
            // seen and no region run exists yet.
            bool isFtue = !saveManager.GetHasSeenFtueScenario() && !saveManager.HasRun(RunType.RegionRun);
            gameStateManager.StartNewRun(RunType.RegionRun, null, null, isFtue);
        }
        else if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            Close();
        }
    }

    private void CheckLastSeen()
    {
        // Reads the property and discards the value, so the getter call is the only effect.
        _ = AppManager.StartUpData;
    }
}
