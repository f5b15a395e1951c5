/*
 * Replays a soul pick on the soul choice screen. The pick is identified by choice index, data-id
 * hash and the number of rerolls left when it was made. The base draft choice's text and binary
 * forms are replaced to append rerollsRemaining after the index and hash. Playback passes all
 * three values to the screen lookup before clicking. The deck screen is reported as a second
 * required screen.
 */
using LansaLix;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class ReplayEntrySoulDraftChoice : ReplayEntryDraftChoice
{
	/// <summary>
	/// Kept as an sbyte; the constructor narrows its int argument without a range check.
	/// </summary>
	sbyte rerollsRemaining;

	public ReplayEntrySoulDraftChoice() : this(0, "", 0) { }

	public ReplayEntrySoulDraftChoice(int choiceIndex, string choiceDataId, int rerollsRemaining) : base(ReplayEntryType.SoulDraftChoice, choiceIndex, choiceDataId)
	{
		this.rerollsRemaining = (sbyte)rerollsRemaining;
	}

   public override ScreenName GetRequiredScreen()
   {
      return ScreenName.SoulChoice;
   }

   public override ScreenName GetRequiredScreen2()
   {
      return ScreenName.Deck;
   }

   public override bool Equals(object obj)
   {
      ReplayEntrySoulDraftChoice other = obj as ReplayEntrySoulDraftChoice;
      if(other == null)
      {
         return false;
      }

      // Compares the base draft fields explicitly, together with rerollsRemaining.
      return base.Equals(obj) && choiceIndex == other.choiceIndex && choiceDataIdHash == other.choiceDataIdHash && rerollsRemaining == other.rerollsRemaining;
   }

   public override int GetHashCode()
   {
      return HashCode.Combine(base.GetHashCode(), rerollsRemaining);
   }

   public override string ToString()
   {
      // For example, index 1, hash 200 and 2 rerolls give "...-index1-hash200-rerollsRemaining2".
      return $"{entryType}-index{choiceIndex}-hash{choiceDataIdHash}-rerollsRemaining{rerollsRemaining}";
   }

   public override bool TryInitFromString(string text)
   {
      // The rerolls group takes only digits, so a negative count written by ToString cannot be
      // read back. The index group allows a sign.
      Match match = Regex.Match(text, @"\w+-index([-0-9]+)-hash(\d+)-rerollsRemaining(\d+)");
      if(match.Success == false)
      {
         return false;
      }

      if(sbyte.TryParse(match.Groups[1].Value, out choiceIndex) == false)
      {
         return false;
      }

      if(byte.TryParse(match.Groups[2].Value, out choiceDataIdHash) == false)
      {
         return false;
      }

      if(sbyte.TryParse(match.Groups[3].Value, out rerollsRemaining) == false)
      {
         return false;
      }

      return true;
   }

   public override void Serialize(BinaryWriter writer)
   {
		// Three single bytes in total: sbyte index, byte hash and sbyte rerolls. Deserialize reads
		// them in the same order.
		writer.Write(choiceIndex);
		writer.Write(choiceDataIdHash);
      writer.Write(rerollsRemaining);
   }

   public override void Deserialize(BinaryReader reader)
   {
		choiceIndex = reader.ReadSByte();
		choiceDataIdHash = reader.ReadByte();
      rerollsRemaining = reader.ReadSByte();
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		SoulDraftScreen soulDraftScreen;
		if(replayManager.TryGetOpenScreen(ScreenName.SoulChoice, out soulDraftScreen) == false)
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds(0.5f);

		MonoBehaviour mono;
		// The reroll count takes part in the lookup, so a screen at a different reroll count does
		// not yield the choice.
		if(soulDraftScreen.TryGetDraftChoiceUI(choiceIndex, choiceDataIdHash, rerollsRemaining, out mono) == false)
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
