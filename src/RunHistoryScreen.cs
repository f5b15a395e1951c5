/*
 * Hosts the run history list as a full screen with the HUD hidden, giving input to the list first
 * and otherwise returning to the main menu. Setup must run before the list can fetch, since it
 * hands over the managers and hooks the list's close signal.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class RunHistoryScreen : UIScreen
{
    [SerializeField]
    [AssertNotNull]
    private RunHistoryUI runHistoryUI;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton backButton;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton faveButton;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton dropdownButton;

    public override ScreenName GetScreenName()
    {
        return ScreenName.RunHistory;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return runHistoryUI.GetDefaultGameUISelectable();
    }

    /// <summary>
    /// Unhooks the close signal added in Setup.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        runHistoryUI.closeScreenSignal.RemoveListener(ReturnToMainMenu);
    }

    private void Update()
    {
        // The favorite and dropdown shortcut buttons are shown only while navigation input is in
        // use.
        faveButton.gameObject.SetActive(InputManager.Inst.currentInputModeUsesNavigation);
        dropdownButton.gameObject.SetActive(InputManager.Inst.currentInputModeUsesNavigation);
    }

    public void Setup(SaveManager saveManager, RunHistoryUI.RunHistoryUIState uiState = null)
    {
        Log.Info(LogGroups.Gameflow, "Entered Run History");
        // A missing state starts at page 1, sorted descending.
        if (uiState == null)
        {
            uiState = new RunHistoryUI.RunHistoryUIState();
        }
        runHistoryUI.closeScreenSignal.AddListener(ReturnToMainMenu);
        runHistoryUI.Initalize(uiState, screenManager, saveManager);
    }

    private void ReturnToMainMenu()
    {
        screenManager.ReturnToMainMenu();
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (runHistoryUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        // Either the back button or any close input leaves for the main menu.
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) || InputHelper.IsCloseInput(triggeredMappingID))
        {
            ReturnToMainMenu();
            return true;
        }

        return false;
    }
}
