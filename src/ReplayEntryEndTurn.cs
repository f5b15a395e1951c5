/*
 * Records pressing end turn on the game screen; the entry has no data, so its binary form is empty
 * and its text must match ToString exactly.
 */
using System;
using System.Collections;
using System.IO;
using static LansaLix.ManualCoroutine;

public sealed class ReplayEntryEndTurn : ReplayEntry
{
	public ReplayEntryEndTurn() : base(ReplayEntryType.EndTurn)
	{

	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Game;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryEndTurn other
			&& base.Equals(obj);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode()
		);
	}

	public override bool TryInitFromString(string text)
	{
		return text.Equals(ToString());
	}

	public override void Serialize(BinaryWriter writer)
	{

	}

	public override void Deserialize(BinaryReader reader)
	{

	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		// Playback ends at once if the Game screen is not open; otherwise it pauses half a second,
		// clicks the end-turn button and waits for the response, stopping early if the click
		// fails.
		if (!replayManager.TryGetOpenScreen<GameScreen>(ScreenName.Game, out var screen))
		{
			yield break;
		}

		yield return WaitForSecondsOrBreak(.5f);
		if (!ReplayManager.TryClickButton(screen.GetEndTurnButton()))
		{
			yield break;
		}
		yield return WaitForSecondsOrBreak(ReplayManager.WaitForResponseSecs);
	}
}
