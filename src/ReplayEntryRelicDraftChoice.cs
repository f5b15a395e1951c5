/*
 * Replays a relic pick on the relic choice screen, using the choice index and data-id hash held by
 * ReplayEntryDraftChoice, whose text and binary forms this class keeps. Playback waits half a
 * second, looks up the choice UI by both index and hash, clicks it, and waits for the response.
 */
using LansaLix;
using System;
using System.Collections;
using UnityEngine;

public sealed class ReplayEntryRelicDraftChoice : ReplayEntryDraftChoice
{
	/// <summary>
	/// Starts with index 0 and an empty data id until the fields are filled.
	/// </summary>
	public ReplayEntryRelicDraftChoice() : this(0, "") { }

	public ReplayEntryRelicDraftChoice(int choiceIndex, string choiceDataId) : base(ReplayEntryType.RelicDraftChoice, choiceIndex, choiceDataId) { }

   public override ScreenName GetRequiredScreen()
   {
      return ScreenName.RelicChoice;
   }

   public override bool Equals(object obj)
   {
      // The type check keeps another draft entry with the same index and hash from comparing
      // equal.
      return obj is ReplayEntryRelicDraftChoice && base.Equals(obj);
   }

   public override int GetHashCode()
   {
      return HashCode.Combine(base.GetHashCode());
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		RelicDraftScreen relicDraftScreen;
		if(replayManager.TryGetOpenScreen(ScreenName.RelicChoice, out relicDraftScreen) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(0.5f);

		MonoBehaviour mono;
		// The screen must match both the index and the hash; otherwise playback stops without
		// clicking.
		if(relicDraftScreen.TryGetDraftChoiceUI(choiceIndex, choiceDataIdHash, out mono) == false)
		{
			yield break;
		}

		if(ReplayManager.TryClickButton(mono) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
