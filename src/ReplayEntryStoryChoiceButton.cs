/*
 * Records and replays a click on a story event choice button by index. An entry built for a deck
 * reward lists every deck-screen choice entry type as its required next entry types. Other entries
 * return null from GetRequiredNextEntryTypes, including every entry restored by Deserialize.
 * Playback waits half a second, clicks the button at buttonIndex, then waits for the response.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class ReplayEntryStoryChoiceButton : ReplayEntry
{
	byte buttonIndex;
	/// <summary>
	/// Not part of the text or binary form, equality or hash, so it survives only on entries built
	/// with isDeckReward true.
	/// </summary>
	List<ReplayEntryType> requiredNextEntryTypes;

	public ReplayEntryStoryChoiceButton() : this(0, false) { }

	public ReplayEntryStoryChoiceButton(int setButtonIndex, bool isDeckReward) : base(ReplayEntryType.StoryChoiceButton)
	{
		Log.Assert(setButtonIndex >= 0 && setButtonIndex <= byte.MaxValue, LogGroups.Engine);

		buttonIndex = (byte)setButtonIndex;

		if(isDeckReward)
		{
			// Keeps the value of each ReplayEntryTypes element for which IsDeckScreenChoice holds.
			requiredNextEntryTypes = new List<ReplayEntryType>(ReplayEntryTypeHelper.ReplayEntryTypes.Where((elem) => { return ReplayEntryTypeHelper.IsDeckScreenChoice(elem.value); }).Select((elem) => { return elem.value; }));
		}
	}

	public override IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes()
	{
		return requiredNextEntryTypes;
	}

   public override ScreenName GetRequiredScreen()
   {
      return ScreenName.StoryEvent;
   }

   public override ScreenName GetRequiredScreen2()
   {
      return ScreenName.Deck;
   }

   public override bool Equals(object obj)
   {
      ReplayEntryStoryChoiceButton other = obj as ReplayEntryStoryChoiceButton;
      if(other == null)
      {
         return false;
      }

      return base.Equals(obj) && buttonIndex == other.buttonIndex;
   }

   public override int GetHashCode()
   {
      return HashCode.Combine(base.GetHashCode(), buttonIndex);
   }

   public override string ToString()
   {
      return $"{entryType}-choice{buttonIndex}";
   }

   public override bool TryInitFromString(string text)
   {
      // \w matches only the last character of the type name, which is enough because the pattern
      // is not anchored. "StoryChoiceButton-choice2" yields 2.
      Match match = Regex.Match(text, @"\w-choice(\d+)");
		if(match.Success == false)
		{
			return false;
		}
		
		if(byte.TryParse(match.Groups[1].Value, out buttonIndex) == false)
		{
			return false;
		}

		return true;
   }

   public override void Serialize(BinaryWriter writer)
   {
      writer.Write(buttonIndex);
   }

   public override void Deserialize(BinaryReader reader)
   {
      buttonIndex = reader.ReadByte();
		// The binary form carries no deck-reward flag, so the list is cleared.
		requiredNextEntryTypes = null;
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		StoryEventScreen storyEventScreen;
		if(replayManager.TryGetOpenScreen(ScreenName.StoryEvent, out storyEventScreen) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(0.5f);

		// A button that cannot be found or clicked ends playback before the response wait.
		if(ReplayManager.TryClickButton(storyEventScreen.FindChoiceItemButton(buttonIndex)) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
