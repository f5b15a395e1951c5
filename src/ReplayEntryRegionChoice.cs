/*
 * Records and replays picking a region by index on the region selection screen. Playback waits
 * half a second, clicks the choice UI for regionIndex, clicks continue, then waits for the game to
 * respond. Only the index identifies the region; no hash checks that the option is unchanged.
 */
using LansaLix;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class ReplayEntryRegionChoice : ReplayEntry
{
	int regionIndex;

	public ReplayEntryRegionChoice() : base(ReplayEntryType.RegionChoice) { }

	public ReplayEntryRegionChoice(int setRegionIndex) : base(ReplayEntryType.RegionChoice)
	{
		regionIndex = setRegionIndex;
	}

   public override ScreenName GetRequiredScreen()
   {
      return ScreenName.RegionSelection;
   }

   public override bool Equals(object obj)
   {
      ReplayEntryRegionChoice other = obj as ReplayEntryRegionChoice;
      if(other == null)
      {
         return false;
      }

      return base.Equals(obj) && regionIndex == other.regionIndex;
   }

   public override int GetHashCode()
   {
      return HashCode.Combine(base.GetHashCode(), regionIndex);
   }

   public override string ToString()
   {
      // For example, index 3 gives "RegionChoice-regionIndex3" if entryType prints as its enum
      // name.
      return $"{entryType}-regionIndex{regionIndex}";
   }

   public override bool TryInitFromString(string text)
   {
      // A minus sign is not a word character, so a negative index written by ToString does not
      // match. Letters match the regex but fail int.TryParse.
      Match match = Regex.Match(text, @"\w+-regionIndex(\w+)");
		if(match.Success == false)
		{
			return false;
		}
		
		if(int.TryParse(match.Groups[1].Value, out regionIndex) == false)
		{
			return false;
		}

		return true;
   }

   public override void Serialize(BinaryWriter writer)
   {
      // Written as a four-byte int, matching ReadInt32 in Deserialize.
      writer.Write(regionIndex);
   }

   public override void Deserialize(BinaryReader reader)
   {
      regionIndex = reader.ReadInt32();
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		RegionSelectionScreen regionSelectionScreen;
		if(replayManager.TryGetOpenScreen(ScreenName.RegionSelection, out regionSelectionScreen) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(0.5f);

		MonoBehaviour mono;
		if(regionSelectionScreen.TryGetDraftChoiceUI(regionIndex, out mono) == false)
		{
			yield break;
		}

		// Any failed click ends playback. If this click succeeds but continue fails, the region
		// stays selected without moving on.
		if(ReplayManager.TryClickButton(mono) == false)
		{
			yield break;
		}

		if(ReplayManager.TryClickButton(regionSelectionScreen.GetContinueButton()) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
