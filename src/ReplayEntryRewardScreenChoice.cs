using LansaLix;
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Replays a choice on the reward screen, using the index and data-id hash from
/// ReplayEntryDraftChoice and that class's text and binary forms. Playback waits half a second,
/// finds the choice UI by index and hash, clicks it, and waits for the game's response.
/// </summary>
public sealed class ReplayEntryRewardScreenChoice : ReplayEntryDraftChoice
{
	/// <summary>
	/// Starts with index 0 and an empty data id until the fields are filled.
	/// </summary>
	public ReplayEntryRewardScreenChoice() : this(0, "") { }

	public ReplayEntryRewardScreenChoice(int choiceIndex, string choiceDataId) : base(ReplayEntryType.RewardScreenChoice, choiceIndex, choiceDataId) { }

   public override ScreenName GetRequiredScreen()
   {
      return ScreenName.Reward;
   }

   public override bool Equals(object obj)
   {
      // The type check keeps other draft entries with the same index and hash from comparing
      // equal.
      return obj is ReplayEntryRewardScreenChoice && base.Equals(obj);
   }

   public override int GetHashCode()
   {
      return HashCode.Combine(base.GetHashCode());
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		RewardScreen rewardScreen;
		if(replayManager.TryGetOpenScreen(ScreenName.Reward, out rewardScreen) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(0.5f);

		MonoBehaviour mono;
		// A choice that no longer matches both index and hash ends playback without a click.
		if(rewardScreen.TryGetChoiceUI(choiceIndex, choiceDataIdHash, out mono) == false)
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
