/*
 * Records and replays using a room's ability on a target room, optionally aimed at a spawn point.
 * It follows the card-play entry: the text and binary forms carry the same four fields, and
 * playback returns early until combat is idle and the end-turn button shows. No data-id hash is
 * kept, so playback checks nothing beyond the indices before acting. An outer-train target is
 * taken from the target room's own spawn points.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class ReplayEntryPlayRoomAbility : ReplayEntry
{
	const int minValue = sbyte.MinValue;
	const int maxValue = sbyte.MaxValue;

	/// <summary>
	/// abilityRoomIndex is the room whose ability is used. targetRoomIndex is the room where the
	/// target is looked up, and the two may differ.
	/// </summary>
	byte abilityRoomIndex;
	byte targetRoomIndex;

	Team.Type targetTeam;
	sbyte targetIndexInRoom;

	/// <summary>
	/// Set by the PlayRoomAbility completion callback; it keeps a later attempt from using the
	/// ability a second time.
	/// </summary>
	bool cardPlayed;

	public ReplayEntryPlayRoomAbility() : base(ReplayEntryType.PlayRoomAbility) { }

	public ReplayEntryPlayRoomAbility(int setAbilityRoomIndex, int setTargetRoomIndex, Team.Type setTargetTeam, int setTargetIndexInRoom) : base(ReplayEntryType.PlayRoomAbility)
	{
		// Each value must fit the byte or sbyte field it is cast into below.
		Log.Assert(setAbilityRoomIndex >= 0 && setAbilityRoomIndex <= byte.MaxValue, LogGroups.Engine);
		Log.Assert(setTargetRoomIndex >= 0 && setTargetRoomIndex <= byte.MaxValue, LogGroups.Engine);
		Log.Assert(setTargetIndexInRoom >= minValue && setTargetIndexInRoom <= maxValue, LogGroups.Engine);

		abilityRoomIndex = (byte)setAbilityRoomIndex;
		targetRoomIndex = (byte)setTargetRoomIndex;

		targetTeam = setTargetTeam;
		targetIndexInRoom = (sbyte)setTargetIndexInRoom;
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Game;
	}

	public override bool Equals(object obj)
	{
		ReplayEntryPlayRoomAbility other = obj as ReplayEntryPlayRoomAbility;
		if(other == null)
		{
			return false;
		}

		return base.Equals(obj) && abilityRoomIndex == other.abilityRoomIndex && targetRoomIndex == other.targetRoomIndex && targetTeam == other.targetTeam && targetIndexInRoom == other.targetIndexInRoom;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(base.GetHashCode(), abilityRoomIndex, targetRoomIndex, targetTeam, targetIndexInRoom);
	}

	public override string ToString()
	{
		// This format must match the regex in TryInitFromString. target may be negative, which is
		// why the regex target group accepts a minus sign.
		return $"{entryType}-abilityRoom{abilityRoomIndex}-targetRoom{targetRoomIndex}-targetTeam{targetTeam}-target{targetIndexInRoom}";
	}

	public override bool TryInitFromString(string text)
	{
		Match match = Regex.Match(text, @"PlayRoomAbility-abilityRoom(\d+)-targetRoom(\d+)-targetTeam(\w+)-target([-0-9]+)");
		if(match.Success == false)
		{
			return false;
		}

		// On a false return, fields parsed before the failing group already hold new values.
		if(byte.TryParse(match.Groups[1].Value, out abilityRoomIndex) == false)
		{
			return false;
		}

		if(byte.TryParse(match.Groups[2].Value, out targetRoomIndex) == false)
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

		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		// Four bytes, written in the order Deserialize reads them.
		writer.Write(abilityRoomIndex);
		writer.Write(targetRoomIndex);

		writer.Write((byte)targetTeam);
		writer.Write(targetIndexInRoom);
	}

	public override void Deserialize(BinaryReader reader)
	{
		abilityRoomIndex = reader.ReadByte();
		targetRoomIndex = reader.ReadByte();

		targetTeam = (Team.Type)reader.ReadByte();
		targetIndexInRoom = reader.ReadSByte();
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		// The flag resets only on the first attempt, so later retries see whether the ability was
		// already used.
		if(numTries == 0)
		{
			cardPlayed = false;
		}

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

		// Playback proceeds only when combat shows the end-turn button, meaning the player can
		// act.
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

		HandUI handUI = replayManager.GetHandUI();
		if(handUI == null)
		{
			yield break;
		}

		SpawnPoint targetSpawnPoint = null;

		if(targetTeam != Team.Type.None)
		{
			RoomState roomState = roomManager.GetRoom(targetRoomIndex);

			// A negative index selects the target room's outer-train spawn point that holds a
			// character.
			if(targetIndexInRoom < 0)
			{
				targetSpawnPoint = roomState.GetOuterTrainSpawnPointWithCharacter();
			}
			else
			{
				targetSpawnPoint = roomState.GetSpawnPointUIAtIndex(targetIndexInRoom, targetTeam)?.GetParentSpawnPoint();
			}

			if(targetSpawnPoint == null)
			{
				yield break;
			}
		}

		// The callback sets cardPlayed, and the wait gives the game time to respond.
		yield return handUI.PlayRoomAbility(abilityRoomIndex, targetRoomIndex, targetSpawnPoint,
			() =>
			{
				cardPlayed = true;
			});

		yield return ManualCoroutine.WaitForSecondsOrBreak(ReplayManager.WaitForResponseSecs);
	}
}
