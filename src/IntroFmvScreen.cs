/// <summary>
/// Intro video screen. It skips itself on PS5 builds that have a game intent outside the editor,
/// going to the main menu, or, via GoToNextScreen, once the intro has been seen or a replay path is
/// set. When it finishes it marks the intro as seen, then shows the main menu or jumps into the
/// first-time run. It resumes the paused music only in the main-menu case.
/// </summary>
public sealed class IntroFmvScreen : FmvScreen
{
    public override ScreenName GetScreenName()
    {
        return ScreenName.IntroFmv;
    }

    protected override bool SkipScreen()
    {
        if(CoreUtil.IsPS5Build() && LansaLix.AppManager.GameIntent != RunType.None && !UnityEngine.Application.isEditor)
        {
            screenManager.ShowScreen(ScreenName.MainMenu);
            return true;
        }

        if (saveManager != null && saveManager.HasSeenOneTimeMessage(OneTimeMessage.SeenIntroFmv) ||
            !string.IsNullOrEmpty(LansaLix.AppManager.ReplayFilePath))
        {
            GoToNextScreen();
            return true;
        }

        return false;
    }

    protected override void GoToNextScreenInternal()
    {
        saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SeenIntroFmv);

        if (ShouldContinueToMainMenu)
        {
            screenManager.ShowScreen(ScreenName.MainMenu);
        }
        else
        {
            saveManager.JumpToFtueRun();
        }
    }

    protected override bool ShouldUnpauseMusicAfterFMV { get { return ShouldContinueToMainMenu; } }

    private bool ShouldContinueToMainMenu
    {
        get
        {
            return !saveManager.ShouldJumpToFtueRun() || !saveManager.HasSeenFirstDialogue(LansaLix.DLC.None);
        }
    }
}
