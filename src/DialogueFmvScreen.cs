/*
 * Screen for a dialogue video that never skips itself and closes when the video ends or is
 * skipped.
 */
using LansaLix;


public sealed class DialogueFmvScreen : FmvScreen
{
    public override ScreenName GetScreenName()
    {
        return ScreenName.DialogueFmv;
    }

    protected override bool SkipScreen()
    {
        return false;
    }

    protected override void GoToNextScreenInternal()
    {
        Close();
    }
}
