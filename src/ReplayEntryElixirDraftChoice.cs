/*
 * Replays a pick on the elixir draft screen: after a half-second pause it finds the choice button
 * by both the stored index and the data id hash from the draft-choice base, clicks it and waits
 * for the response.
 */
using System;
using System.Collections;
using static LansaLix.ManualCoroutine;

public sealed class ReplayEntryElixirDraftChoice : ReplayEntryDraftChoice
{
	public ReplayEntryElixirDraftChoice() : this(0, "")
	{
	}

	public ReplayEntryElixirDraftChoice(int choiceIndex, string choiceDataId) : base(ReplayEntryType.ElixirDraftChoice, choiceIndex, choiceDataId)
	{
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Elixir;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryElixirDraftChoice other
			&& base.Equals(obj);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode()
		);
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		if (!replayManager.TryGetOpenScreen<ElixirDraftScreen>(ScreenName.Elixir, out var screen))
		{
			yield break;
		}

		yield return new WaitForSeconds(0.5f);
		// If no button matches both index and hash, playback ends without clicking.
		if (!screen.TryGetDraftChoiceUI(this.choiceIndex, this.choiceDataIdHash, out var button))
		{
			yield break;
		}

		if (!ReplayManager.TryClickButton(button))
		{
			yield break;
		}
		yield return new WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
