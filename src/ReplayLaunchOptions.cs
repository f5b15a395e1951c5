/*
 * Editor replay settings that turn into ReplayManager start parameters, choosing the entry before
 * which playback pauses.
 */
using System;

[Serializable]
public sealed class ReplayLaunchOptions
{
	public bool fast = true;

	public ReplayPauseAt pauseAt = ReplayPauseAt.PauseBeforeLast;

	public int pauseAtValue;

	public bool replayLastBattle;

	public ReplayManager.ReplayStartParams ToStartParams(ReplayData replayData)
	{
		// With 10 entries: PauseBeforeLast gives 9, PauseNumBeforeLast with value 3 gives 7, and
		// PauseBeforeIndex with value 5 gives 4. Any other mode, PauseAtStart included, gives -1.
		// Only PauseAtStart sets startPaused.
		int pauseBeforeIndex;
		switch (pauseAt)
		{
		default:
			pauseBeforeIndex = -1;
			break;
		case ReplayPauseAt.PauseBeforeLast:
			pauseBeforeIndex = replayData.GetReplayEntries().Count - 1;
			break;
		case ReplayPauseAt.PauseBeforeIndex:
			pauseBeforeIndex = pauseAtValue - 1;
			break;
		case ReplayPauseAt.PauseNumBeforeLast:
			pauseBeforeIndex = replayData.GetReplayEntries().Count - pauseAtValue;
			break;
		}
		return new ReplayManager.ReplayStartParams
		{
			allowPlaybackFast = true,
			playbackFast = fast,
			startPaused = pauseAt == ReplayPauseAt.PauseAtStart,
			pauseBeforeEntryIndex = pauseBeforeIndex
		};
	}
}
