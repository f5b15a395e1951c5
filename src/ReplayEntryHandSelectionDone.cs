/*
 * Payload-free game-screen entry that confirms a finished hand selection. It writes no bytes and
 * parses only from text equal to its own ToString; on playback it waits half a second, has HandUI
 * replay the confirmation and waits for the response.
 */
using System.Collections;
using System.IO;
using LansaLix;

public sealed class ReplayEntryHandSelectionDone : ReplayEntry
{
    public ReplayEntryHandSelectionDone() : base(ReplayEntryType.HandSelectionDone)
    {
    }

    public override ScreenName GetRequiredScreen() => ScreenName.Game;

    public override bool Equals(object obj) => obj is ReplayEntryHandSelectionDone && base.Equals(obj);

    public override void Serialize(BinaryWriter writer)
    {
    }

    public override void Deserialize(BinaryReader reader)
    {
    }

    /// <summary>
    /// Exact, case-sensitive comparison, so any extra text around the entry name makes parsing
    /// fail.
    /// </summary>
    public override bool TryInitFromString(string text) => text.Equals(ToString());

    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        if (!replayManager.TryGetOpenScreen(ScreenName.Game, out GameScreen gameScreen))
            yield break;

        // Wait for cards to finish adding
        yield return ManualCoroutine.WaitForSecondsOrBreak(0.5f);

        HandUI handUI = replayManager.GetHandUI();
        if (handUI == null)
            yield break;

        yield return handUI.ReplayHandSelectionDone();

        yield return ManualCoroutine.WaitForSecondsOrBreak(ReplayManager.WaitForResponseSecs);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}
