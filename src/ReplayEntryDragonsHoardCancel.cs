/*
 * Records cancelling out of the DragonsHoard screen during a game; the entry carries no data, so
 * its binary form is empty.
 */
using System;
using System.Collections;
using System.IO;
using static LansaLix.ManualCoroutine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class ReplayEntryDragonsHoardCancel : ReplayEntry
{
	public ReplayEntryDragonsHoardCancel() : base(ReplayEntryType.DragonsHoardCancel)
	{

	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Game;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryDragonsHoardCancel other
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
		// With no fields to parse, only text exactly equal to this entry's ToString output is
		// accepted.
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


		// Waits one second or until the DragonsHoard screen is open, then checks again; if it
		// still is not open, playback ends without clicking.
		yield return new WaitForSecondsOrCondition(1f, () => replayManager.TryGetOpenScreen<DragonsHoardScreen>(ScreenName.DragonsHoard, out _));

		if (!replayManager.TryGetOpenScreen<DragonsHoardScreen>(ScreenName.DragonsHoard, out var dragonsHoard))
		{
			yield break;
		}

		yield return new WaitForSeconds(0.5f);
		DragonsHoardScreen dragonsHoardScreen = dragonsHoard;
		if (!ReplayManager.TryClickButton(dragonsHoardScreen.GetCancelButton()))
		{
			yield break;
		}
		yield return new WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
