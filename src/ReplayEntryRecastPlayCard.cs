/*
 * Represents a RecastPlayCard entry that requires the game screen but carries no data. Its binary
 * form is empty, its text form is whatever ToString gives, and its playback ends at once.
 */
using System;
using System.Collections;
using System.IO;

public sealed class ReplayEntryRecastPlayCard : ReplayEntry
{
   public ReplayEntryRecastPlayCard() : base(ReplayEntryType.RecastPlayCard) { }

   public override ScreenName GetRequiredScreen()
   {
      return ScreenName.Game;
   }

   public override bool Equals(object obj)
   {
      return obj is ReplayEntryRecastPlayCard && base.Equals(obj);
   }

   public override int GetHashCode()
   {
      return HashCode.Combine(base.GetHashCode());
   }

   public override bool TryInitFromString(string text)
   {
      // No params, just accept the text as a match
      return text.Equals(ToString());
   }

   public override void Serialize(BinaryWriter writer)
   {
      // No params
   }

   public override void Deserialize(BinaryReader reader)
   {
      // No params
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		yield break;
	}
}
