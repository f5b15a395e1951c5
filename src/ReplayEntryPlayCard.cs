/*
 * Records one card played from the hand into a room, with an optional target, and replays it
 * during combat. An entry is built from live values or restored from text by TryInitFromString or
 * from binary by Deserialize; the text and binary forms carry the same five recorded fields.
 * Playback is a coroutine that returns early whenever combat is not ready for input. cardPlayed is
 * cleared only when numTries is zero, so it carries over between attempts. The card is matched by
 * its hand position and also by a one-byte hash of its data id, so a hand that differs from the
 * recording stops playback instead of playing another card.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class ReplayEntryPlayCard : ReplayEntry
{
	/// <summary>
	/// These bound targetIndexInRoom to the sbyte range; a negative index means the outer boss of
	/// the room rather than a slot.
	/// </summary>
	const int minValue = sbyte.MinValue;
	const int maxValue = sbyte.MaxValue;

	byte cardIndex;
	byte roomIndex;

	Team.Type targetTeam;
	sbyte targetIndexInRoom;

	/// <summary>
	/// One-byte hash of the card's data id from ReplayManager.HashString. It has only 256 values,
	/// so distinct ids can collide: it is a cheap match check, not an identity.
	/// </summary>
	byte cardDataIdHash;

	/// <summary>
	/// Set only by the completion callback passed to HandUI.PlayCard; it is not recorded, compared
	/// or serialized.
	/// </summary>
	bool cardPlayed;

   public ReplayEntryPlayCard() : base(ReplayEntryType.PlayCard) { }

   public ReplayEntryPlayCard(int setCardIndex, int setRoomIndex, Team.Type setTargetTeam, int setTargetIndexInRoom, string cardDataId) : base(ReplayEntryType.PlayCard)
   {
		// The asserts state that each value must fit the narrow field it is cast into below.
		Log.Assert(setCardIndex >= 0 && setCardIndex <= byte.MaxValue, LogGroups.Engine);
		Log.Assert(setRoomIndex >= 0 && setRoomIndex <= byte.MaxValue, LogGroups.Engine);
		Log.Assert(setTargetIndexInRoom >= minValue && setTargetIndexInRoom <= maxValue, LogGroups.Engine);

		cardIndex = (byte)setCardIndex;
		roomIndex = (byte)setRoomIndex;

		targetTeam = setTargetTeam;
		targetIndexInRoom = (sbyte)setTargetIndexInRoom;

		// Only the hash is kept, so the data id string cannot be recovered from the entry.
		cardDataIdHash = ReplayManager.HashString(cardDataId);
   }

   public override ScreenName GetRequiredScreen()
   {
      return ScreenName.Game;
   }

   public override bool Equals(object obj)
   {
      ReplayEntryPlayCard other = obj as ReplayEntryPlayCard;
      if(other == null)
      {
         return false;
      }

      // cardPlayed is runtime state and is left out of equality and GetHashCode.
      return base.Equals(obj) && cardIndex == other.cardIndex && roomIndex == other.roomIndex && targetTeam == other.targetTeam && targetIndexInRoom == other.targetIndexInRoom && cardDataIdHash == other.cardDataIdHash;
   }

   public override int GetHashCode()
   {
      return HashCode.Combine(base.GetHashCode(), cardIndex, roomIndex, targetTeam, targetIndexInRoom, cardDataIdHash);
   }

   public override string ToString()
   {
      // This format must stay in step with the regex in TryInitFromString. For example, card 2,
      // room 1 and target -1 produce "...-card2-room1-...-target-1-hash...".
      return $"{entryType}-card{cardIndex}-room{roomIndex}-targetTeam{targetTeam}-target{targetIndexInRoom}-hash{cardDataIdHash}";
   }

   public override bool TryInitFromString(string text)
   {
      // The target group accepts a minus sign because outer boss targets are stored as negative
      // indices. The pattern is not anchored, so text around a match is ignored.
      Match match = Regex.Match(text, @"PlayCard-card(\d+)-room(\d+)-targetTeam(\w+)-target([-0-9]+)-hash(\d+)");
      if(match.Success == false)
      {
         return false;
      }

      // TryParse also enforces each field's range; "card300" fails because 300 does not fit a
      // byte. On a false return, groups parsed earlier have already overwritten their fields.
      if(byte.TryParse(match.Groups[1].Value, out cardIndex) == false)
      {
         return false;
      }

      if(byte.TryParse(match.Groups[2].Value, out roomIndex) == false)
      {
         return false;
      }

      if(Enum.TryParse(match.Groups[3].Value, out targetTeam) == false)
      {
         return false;
      }

      if(sbyte.TryParse(match.Groups[4].Value, out targetIndexInRoom) == false)
      {
         return false;
      }

      if(byte.TryParse(match.Groups[5].Value, out cardDataIdHash) == false)
      {
         return false;
      }

      return true;
   }

   public override void Serialize(BinaryWriter writer)
   {
      // The write order must match Deserialize exactly: five bytes, with the team enum narrowed to
      // one byte.
      writer.Write(cardIndex);
      writer.Write(roomIndex);

      writer.Write((byte)targetTeam);
      writer.Write(targetIndexInRoom);

      writer.Write(cardDataIdHash);
   }

   public override void Deserialize(BinaryReader reader)
   {
      cardIndex = reader.ReadByte();
      roomIndex = reader.ReadByte();

      targetTeam = (Team.Type)reader.ReadByte();
      targetIndexInRoom = reader.ReadSByte();

      cardDataIdHash = reader.ReadByte();
   }

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		if(numTries == 0)
		{
			cardPlayed = false;
		}

		// Returning lets a later attempt retry once card resolution and trigger processing are
		// idle.
		if(replayManager.IsCardPlaying() || replayManager.IsTriggerQueueRunning())
		{
			yield break;
		}

		if(cardPlayed)
		{
			yield break;
		}

		GameScreen gameScreen;
		if(replayManager.TryGetOpenScreen(ScreenName.Game, out gameScreen) == false)
		{
			yield break;
		}

		// The visible end-turn button is the sign that the player can act. A null combat manager
		// also counts as not ready.
		if(replayManager.GetCombatManager()?.ShouldShowEndTurnButton() != true)
		{
			yield break;
		}

		yield return ManualCoroutine.WaitForSecondsOrBreak(0.5f);

		RoomManager roomManager = replayManager.GetRoomManager();
		if(roomManager == null)
		{
			yield break;
		}

		HeroManager heroManager = replayManager.GetHeroManager();
		if(heroManager == null)
		{
			yield break;
		}

		CardManager cardManager = replayManager.GetCardManager();
		if(cardManager == null)
		{
			yield break;
		}

		int numCardsInHand = cardManager.GetNumCardsInHand();
		if(numCardsInHand == 0)
		{
			yield break;
		}

		// cardIndex is a byte, so this single check covers both ends of the hand range.
		if(cardIndex >= numCardsInHand)
		{
			yield break;
		}

		// Rehashes the card now at cardIndex; a null card hashes the empty string. A mismatch
		// means the hand differs from the recording, so nothing is played.
		byte cardDataIdHash = ReplayManager.HashString(cardManager.GetHandCard(cardIndex)?.GetCardDataID() ?? "");
		if(this.cardDataIdHash != cardDataIdHash)
		{
			yield break;
		}

		HandUI handUI = replayManager.GetHandUI();
		if(handUI == null)
		{
			yield break;
		}

		SpawnPoint targetSpawnPoint = null;

		// Team.Type.None marks an untargeted play, and a null spawn point is passed through.
		if(targetTeam != Team.Type.None)
		{
			RoomState roomState = roomManager.GetRoom(roomIndex);

			// A negative index looks up the outer boss of roomIndex through the hero manager
			// instead of a room slot. A missing boss is logged.
			if(targetIndexInRoom < 0)
			{
				targetSpawnPoint = heroManager.GetOuterTrainBossCharacterAtRoom(roomIndex)?.GetSpawnPoint();
				if(targetSpawnPoint == null)
				{
					Log.Info(LogGroups.Engine, $"Outer boss spawn point at room {roomIndex} not found");
				}
			}
			else
			{
				targetSpawnPoint = roomState.GetSpawnPointUIAtIndex(targetIndexInRoom, targetTeam)?.GetParentSpawnPoint();
			}

			// A target was recorded but cannot be found, so the card is not played.
			if(targetSpawnPoint == null)
			{
				yield break;
			}
		}

		// The callback marks the card as played. The entry then waits WaitForResponseSecs for the
		// game to react.
		yield return handUI.PlayCard(cardIndex, roomIndex, targetSpawnPoint, 
			() => 
			{
				cardPlayed = true;
			});

		yield return ManualCoroutine.WaitForSecondsOrBreak(ReplayManager.WaitForResponseSecs);
	}
}
