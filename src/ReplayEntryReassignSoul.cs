/*
 * Records and replays reassigning a soul: its effect is detached and then, unless the entry is
 * unassigned, attached to the deck card with the recorded id. Both ids are kept as strings. An
 * empty card id is written as the cardUnassigned marker, so a deserialized unassigned entry holds
 * the marker and playback only detaches. Playback sets playbackSuccess only after the effect is
 * applied and the response wait ends.
 */
using LansaLix;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public class ReplayEntryReassignSoul : ReplayEntry
{
   /// <summary>
   /// Marker written in place of a null or empty card id. Playback compares against it to decide
   /// whether to attach.
   /// </summary>
   const string cardUnassigned = "<unassigned>";

   string soulStateId = string.Empty;
   string cardStateId = string.Empty;
   
   public ReplayEntryReassignSoul() : base(ReplayEntryType.ReassignSoul) { }

   public ReplayEntryReassignSoul(string setSoulStateId, string setCardStateId) : base(ReplayEntryType.ReassignSoul)
   {
      soulStateId = setSoulStateId;
      cardStateId = setCardStateId;
   }

   public override bool Equals(object obj)
   {
      ReplayEntryReassignSoul other = obj as ReplayEntryReassignSoul;
      if(other == null)
      {
         return false;
      }

      return base.Equals(obj) && soulStateId == other.soulStateId && cardStateId == other.cardStateId;
   }
   
   public override void Serialize(BinaryWriter writer)
   {
      writer.Write(soulStateId);
      // For example, an empty cardStateId is stored as "<unassigned>", and Deserialize reads back
      // that marker, not the empty string.
      writer.Write(string.IsNullOrEmpty(cardStateId) ? cardUnassigned : cardStateId);
   }

   public override void Deserialize(BinaryReader reader)
   {
      soulStateId = reader.ReadString();
      cardStateId = reader.ReadString();
   }

   public override int GetHashCode()
   {
      // The ids are combined through their one-byte hashes rather than the strings themselves.
      return HashCode.Combine(base.GetHashCode(), ReplayManager.HashString(soulStateId), ReplayManager.HashString(cardStateId));
   }

   public override string ToString()
   {
      return $"{entryType}-soulStateId{soulStateId}-cardStateId{cardStateId}";
   }

   public override bool TryInitFromString(string text)
   {
      // Both groups stop at whitespace, so ids containing spaces cannot be read back from text.
      Match match = Regex.Match(text, @"\w+-soulStateId(\S+)-cardStateId(\S+)");
      if(match.Success == false)
      {
         return false;
      }

      soulStateId = match.Groups[1].Value;
      cardStateId = match.Groups[2].Value;

      return true;
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
      // If the soul is not found among the selected souls, playback stops without reporting
      // success.
      if(replayManager.GetSaveManager().TryGetSelectedSoulState(soulStateId, out SoulState soulState) == false)
      { 
         yield break;
      }

      if(soulState.GetSoulData() == null)
      {
         yield break;
      }

      // Detaching happens before the card lookup. If the card is missing, the soul is left
      // detached.
      SoulHelper.DetachSoulEffect(soulState, replayManager.GetSaveManager());

      if(cardStateId != cardUnassigned)
      {
         CardState cardState = null;
         // Matches the deck card whose GetID equals the recorded id.
         cardState = replayManager.GetSaveManager().GetDeckState().Find((i) => { return i.GetID() == cardStateId; });
         if(cardState == null)
         {
            yield break;
         }

         SoulHelper.AttachSoulEffectToCard(soulState, cardState, replayManager.GetSaveManager());
      }
      
      yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
      
      // Only this path, after a completed reassignment, sets playbackSuccess.
      playbackSuccess = true;
	}
}
