/*
 * Records confirming the DragonsHoard screen and replays it in two stages: open the screen from
 * the Hud if needed, then click its confirm button. It carries no data, so its binary form is
 * empty and its text must equal ToString exactly.
 */
using System;
using System.Collections;
using System.IO;
using static LansaLix.ManualCoroutine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class ReplayEntryDragonsHoardConfirm : ReplayEntry
{
	public ReplayEntryDragonsHoardConfirm() : base(ReplayEntryType.DragonsHoardConfirm)
	{

	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Game;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryDragonsHoardConfirm other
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
		// When the screen is not open yet, the Hud button is hovered, clicked and un-hovered with
		// half-second pauses to mimic a pointer; if no Hud is open either, playback ends.
		if (!replayManager.TryGetOpenScreen<DragonsHoardScreen>(ScreenName.DragonsHoard, out var dragonsHoard))
		{
			if (!replayManager.TryGetOpenScreen<Hud>(ScreenName.Hud, out var hud))
			{
				yield break;
			}
			yield return new WaitForSeconds(0.5f);
			hud.GetDragonsHoardButton().OnPointerEnter(new PointerEventData(EventSystem.current));
			yield return new WaitForSeconds(0.5f);
			if (!ReplayManager.TryClickButton(hud.GetDragonsHoardButton()))
			{
				yield break;
			}
			hud.GetDragonsHoardButton().OnPointerExit(new PointerEventData(EventSystem.current));
			yield return new WaitForSeconds(ReplayManager.WaitForResponseSecs);
		}

		// Runs on both paths, so a screen that was already open is also re-fetched here before the
		// confirm click.
		yield return new WaitForSecondsOrCondition(1f, () => replayManager.TryGetOpenScreen<DragonsHoardScreen>(ScreenName.DragonsHoard, out _));

		if (!replayManager.TryGetOpenScreen<DragonsHoardScreen>(ScreenName.DragonsHoard, out dragonsHoard))
		{
			yield break;
		}
		
		yield return new WaitForSeconds(0.5f);
		DragonsHoardScreen dragonsHoardScreen = dragonsHoard;
		if (!ReplayManager.TryClickButton(dragonsHoardScreen.GetConfirmButton()))
		{
			yield break;
		}
		yield return new WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
