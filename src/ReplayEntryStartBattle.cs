/*
 * Records and replays starting a battle from the battle intro screen, including whether the trial
 * option was on. Playback waits half a second, clicks the trial toggle only when its state differs
 * from the recording, clicks fight, then waits for the response.
 */
using LansaLix;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

public sealed class ReplayEntryStartBattle : ReplayEntry
{
	bool didChooseTrial;

	public ReplayEntryStartBattle() : this(false) { }

	public ReplayEntryStartBattle(bool setDidChooseTrial) : base(ReplayEntryType.StartBattle)
	{
		didChooseTrial = setDidChooseTrial;
	}

   public override ScreenName GetRequiredScreen()
   {
      return ScreenName.BattleIntro;
   }

   public override bool Equals(object obj)
   {
      ReplayEntryStartBattle other = obj as ReplayEntryStartBattle;
      if(other == null)
      {
         return false;
      }

      return base.Equals(obj) && didChooseTrial == other.didChooseTrial;
   }

   public override int GetHashCode()
   {
      return HashCode.Combine(base.GetHashCode(), didChooseTrial);
   }

   public override string ToString()
   {
      // For example, "StartBattle-True". bool.TryParse reads "True" and "False" regardless of
      // case.
      return $"{entryType}-{didChooseTrial}";
   }

   public override bool TryInitFromString(string text)
   {
      // \w* can match nothing, in which case bool.TryParse fails and the method returns false.
      Match match = Regex.Match(text, @"\w+-(\w*)");
      if(match.Success == false || bool.TryParse(match.Groups[1].Value, out didChooseTrial) == false)
      {
         return false;
      }

      return true;
   }

   public override void Serialize(BinaryWriter writer)
   {
      // Stored as a single byte by BinaryWriter.
      writer.Write(didChooseTrial);
   }

   public override void Deserialize(BinaryReader reader)
   {
      didChooseTrial = reader.ReadBoolean();
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		BattleIntroScreen battleIntroScreen;
		if(replayManager.TryGetOpenScreen(ScreenName.BattleIntro, out battleIntroScreen) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(0.5f);

		// The && means the toggle is clicked only when the states differ. A failed toggle click
		// stops before fight, and matching states go straight to fight.
		if(didChooseTrial != battleIntroScreen.GetTrialToggleButton().isOn &&
         ReplayManager.TryClickButton(battleIntroScreen.GetTrialToggleButton()) == false)
		{
			yield break;
		}

		if(ReplayManager.TryClickButton(battleIntroScreen.GetFightButton()) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
