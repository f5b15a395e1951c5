/*
 * Replay entry for using a monster unit's ability, naming the source by room and slot and the
 * target by room, team and slot. The five values are written as five bytes in a fixed order and as
 * a dash-separated text form. Playback checks numTries to tell the first try from later ones; it
 * acts only when no card is playing, the trigger queue is idle, the game screen is open and the
 * end-turn button is shown, and a cardPlayed flag set by HandUI's callback stops a repeat.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix;
using LansaLix.Logging;

public sealed class ReplayEntryPlayAbility : ReplayEntry
{
    private byte unitRoomIndex = 0;
    private byte unitIndexInRoom = 0;
    private byte targetRoomIndex = 0;
    /// <summary>
    /// None means the ability has no target spawn point; playback then passes null to PlayAbility.
    /// </summary>
    private Team.Type targetTeam;
    /// <summary>
    /// Signed so that a negative value can select the room's outer train spawn point instead of a
    /// slot.
    /// </summary>
    private sbyte targetIndexInRoom = 0;

    /// <summary>
    /// Set by the PlayAbility callback and cleared only when numTries is 0, so a later try after a
    /// successful play returns without acting.
    /// </summary>
    private bool cardPlayed = false;

    public ReplayEntryPlayAbility() : base(ReplayEntryType.PlayAbility)
    {
    }

    public ReplayEntryPlayAbility(int setUnitRoomIndex, int setUnitIndexInRoom, int setTargetRoomIndex, Team.Type setTargetTeam, int setTargetIndexInRoom) : base(ReplayEntryType.PlayAbility)
    {
        Log.Assert((setUnitRoomIndex >= default(byte)) && (setUnitRoomIndex <= byte.MaxValue), LogGroups.Engine, "", LogOptions.None);
        Log.Assert((setUnitIndexInRoom >= default(byte)) && (setUnitIndexInRoom <= byte.MaxValue), LogGroups.Engine, "", LogOptions.None);
        Log.Assert((setTargetRoomIndex >= default(byte)) && (setTargetRoomIndex <= byte.MaxValue), LogGroups.Engine, "", LogOptions.None);
        // Each cast keeps the low byte, e.g. a target index of 130 becomes -126; the asserts are
        // what flag out-of-range values.
        Log.Assert((setTargetIndexInRoom >= sbyte.MinValue) && (setTargetIndexInRoom <= sbyte.MaxValue), LogGroups.Engine, "", LogOptions.None);
        this.unitRoomIndex = (byte)setUnitRoomIndex;
        this.unitIndexInRoom = (byte)setUnitIndexInRoom;
        this.targetRoomIndex = (byte)setTargetRoomIndex;
        this.targetTeam = setTargetTeam;
        this.targetIndexInRoom = (sbyte)setTargetIndexInRoom;
    }

    public override ScreenName GetRequiredScreen() => ScreenName.Game;

    public override bool Equals(object obj) => (obj is ReplayEntryPlayAbility other) && (base.Equals(obj)) && (unitRoomIndex == other.unitRoomIndex) && (unitIndexInRoom == other.unitIndexInRoom) && (targetRoomIndex == other.targetRoomIndex) && (targetTeam == other.targetTeam) && (targetIndexInRoom == other.targetIndexInRoom);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), unitRoomIndex, unitIndexInRoom, targetRoomIndex, targetTeam, targetIndexInRoom);

    /// <summary>
    /// E.g. "PlayAbility-unitRoom1-unit2-targetRoom1-targetTeamNone-target-1"; the team prints as
    /// its enum name.
    /// </summary>
    public override string ToString() => string.Format("{0}-unitRoom{1}-unit{2}-targetRoom{3}-targetTeam{4}-target{5}", entryType, unitRoomIndex, unitIndexInRoom, targetRoomIndex, targetTeam, targetIndexInRoom);

    public override bool TryInitFromString(string text)
    {
        // The pattern starts with the literal "PlayAbility", so it relies on entryType printing
        // under that name; only the last group allows a sign.
        Match match = Regex.Match(text, @"PlayAbility-unitRoom(\d+)-unit(\d+)-targetRoom(\d+)-targetTeam(\w+)-target([-0-9]+)");
        if (!match.Success)
            return false;

        if (!byte.TryParse(match.Groups[1].Value, out unitRoomIndex))
            return false;

        if (!byte.TryParse(match.Groups[2].Value, out unitIndexInRoom))
            return false;

        if (!byte.TryParse(match.Groups[3].Value, out targetRoomIndex))
            return false;

        // The generic Enum.TryParse is case-sensitive, so the team name must match the casing
        // ToString wrote.
        if (!Enum.TryParse(match.Groups[4].Value, out targetTeam))
            return false;

        if (!sbyte.TryParse(match.Groups[5].Value, out targetIndexInRoom))
            return false;

        return true;
    }

    public override void Serialize(BinaryWriter writer)
    {
        writer.Write(unitRoomIndex);
        writer.Write(unitIndexInRoom);
        writer.Write(targetRoomIndex);
        // The team is stored as one byte and Deserialize restores it by casting that byte back.
        writer.Write((byte)targetTeam);
        writer.Write(targetIndexInRoom);
    }

    public override void Deserialize(BinaryReader reader)
    {
        unitRoomIndex = reader.ReadByte();
        unitIndexInRoom = reader.ReadByte();
        targetRoomIndex = reader.ReadByte();
        targetTeam = (Team.Type)reader.ReadByte();
        targetIndexInRoom = reader.ReadSByte();
    }

    /// <summary>
    /// Each yield break ends this try without playing the ability; a missing CombatManager counts
    /// as a hidden end-turn button through ?? false.
    /// </summary>
    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        // Wait until prior actions are processed
        if (numTries == 0)
            cardPlayed = false;

        // While a card is still playing or triggers are running, the try ends before anything else
        // is checked.
        if (replayManager.IsCardPlaying() || replayManager.IsTriggerQueueRunning())
            yield break;

        // Check if card has already been played
        if (cardPlayed)
            yield break;

        if (!replayManager.TryGetOpenScreen(ScreenName.Game, out GameScreen gameScreen))
            yield break;

        // Verify card has not already been played
        if (!(replayManager.GetCombatManager()?.ShouldShowEndTurnButton() ?? false))
            yield break;

        // Wait for cards to finish adding
        yield return ManualCoroutine.WaitForSecondsOrBreak(0.5f);

        // Get RoomManager to find input target - wait until all cards are done adding
        RoomManager roomManager = replayManager.GetRoomManager();
        if (roomManager == null)
            yield break;

        // Get HandUI to play the ability
        HandUI handUI = replayManager.GetHandUI();
        if (handUI == null)
            yield break;

        // Find source SpawnPointUI after confirming that all cards are added
        SpawnPointUI unitUI = null;
        // The source slot is always looked up on the Monsters team, whatever targetTeam holds.
        unitUI = roomManager.GetRoom(unitRoomIndex).GetSpawnPointUIAtIndex(unitIndexInRoom, Team.Type.Monsters);
        // Without a source unit there is nothing to play, so the try ends.
        if (unitUI == null)
            yield break;

        // Find target SpawnPointUI
        SpawnPoint targetSpawnPoint = null; // Valid to be have no entry for some targeting settings, so don't verify against null
        if (targetTeam != Team.Type.None)
        {
            RoomState targetRoom = roomManager.GetRoom(targetRoomIndex);

            // Use no index to indicate targeting trains, so find trains first
            if (targetIndexInRoom < 0)
            {
                // E.g. targetIndexInRoom -1 selects the room's outer train spawn point that holds
                // a character.
                targetSpawnPoint = targetRoom.GetOuterTrainSpawnPointWithCharacter();
            }
            else
            {
                // E.g. 2 selects slot 2 of targetTeam and takes its parent SpawnPoint; a missing
                // UI slot gives null through ?.
                targetSpawnPoint = targetRoom.GetSpawnPointUIAtIndex(targetIndexInRoom, targetTeam)?.GetParentSpawnPoint();
            }

            // A target that was asked for but not found ends the try, so the ability is not played
            // on this path without its target.
            if (targetSpawnPoint == null) 
                yield break;
        }

        // Play ability for both cases
        yield return handUI.PlayAbility(unitUI, targetSpawnPoint,
            () => { cardPlayed = true; });

        // Wait for cards to finish before progressing replay
        yield return ManualCoroutine.WaitForSecondsOrBreak(ReplayManager.WaitForResponseSecs);
    }
}
