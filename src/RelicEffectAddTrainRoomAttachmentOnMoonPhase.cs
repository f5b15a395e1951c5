/*
 * Keeps a hidden train room attachment carrying an upgrade on each room while the current moon
 * phase matches a configured phase mask, and removes it once the phase stops matching. For every
 * room, keyed by room index, the class remembers the phase recorded when the attachment was added
 * and the attachment's GUID. RoomHasAttachment reads both to decide whether a room still holds its
 * attachment. ApplyEffectMoonPhase adds or removes attachments on that basis, and the
 * start-of-battle handler can first force a configured moon phase.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectAddTrainRoomAttachmentOnMoonPhase : RelicEffectBase, IMoonPhaseRelicEffect, IRelicEffect, ITurnPhaseStartOfBattleRelicEffect
{
    /// <summary>
    /// Maps each room index to the moon phase value stored when its attachment was added; the value
    /// is reset to 0 when the attachment is removed.
    /// </summary>
    private readonly Dictionary<int, int> roomUpgradeAddedOnPhase = new Dictionary<int, int>();
    private readonly Dictionary<int, string> roomAttachmentGuidsOnPhase = new Dictionary<int, string>();
    private Team.Type targetTeam;
    private CardUpgradeData cardUpgradeData;
    private int upgradeActivePhasesMask;
    private int startingPhase;
    private bool allowedInPyreRoom;

    private bool RoomHasAttachment(int roomIndex, out string attachmentGuid)
    {
        // A room counts as attached only if both maps have an entry for it, the GUID is non-empty,
        // and the stored phase shares a bit with the active mask. For example, a stored 2 against
        // mask 6 gives 2 & 6 = 2, which is true; a reset entry of 0 always gives false.
        if (roomUpgradeAddedOnPhase.TryGetValue(roomIndex, out int phaseMask) && roomAttachmentGuidsOnPhase.TryGetValue(roomIndex, out attachmentGuid) && !string.IsNullOrEmpty(attachmentGuid) && (phaseMask & upgradeActivePhasesMask) != 0)
        {
            return true;
        }

        attachmentGuid = string.Empty;
        return false;
    }

    private void SetRoomAttachmentPhase(int roomIndex, int phase, string attachmentGuid)
    {
        roomUpgradeAddedOnPhase[roomIndex] = phase;
        roomAttachmentGuidsOnPhase[roomIndex] = attachmentGuid;
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions();
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Upgrade to Apply");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Starting Moon Phase", "Set Moon Phase on start of combat.", typeof(PlayerManager.MoonPhase));
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Active Moon Phases", "Phases when attachmemt is applied.", typeof(PlayerManager.MoonPhase));
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Allowed in Pyre Room");
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        // With no team configured, both teams are targeted.
        targetTeam = relicEffectData.GetParamSourceTeam() != Team.Type.None
                ? relicEffectData.GetParamSourceTeam()
                : Team.Type.Heroes | Team.Type.Monsters;
        startingPhase = relicEffectData.GetParamInt();
        upgradeActivePhasesMask = relicEffectData.GetParamInt2();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
        allowedInPyreRoom = relicEffectData.GetParamBool();
        // Only the phase map is cleared, and that alone makes RoomHasAttachment false for every
        // room until new entries are written.
        roomUpgradeAddedOnPhase.Clear();
    }

    public bool TestEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return cardUpgradeData != null;
    }

    public IEnumerator ApplyEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        var roomManager = coreGameManagers.GetRoomManager();
        // Rooms are visited from the highest index down; a pyre room is skipped unless allowed,
        // and its entries stay untouched.
        for (var roomIndex = roomManager.GetNumRooms() - 1; roomIndex >= 0; roomIndex--)
        {
            var roomState = roomManager.GetRoom(roomIndex);
            if (roomState.GetIsPyreRoom() && !allowedInPyreRoom)
            {
                continue;
            }

            // The phase check passes roomIndex -1 and the same arguments for every room, so the
            // result does not depend on which room is being visited.
            if (coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(upgradeActivePhasesMask, modifierMode: PlayerManager.MoonPhaseModifierMode.Ignore, roomIndex: -1, coreGameManagers: coreGameManagers))
            {
                // A room that already holds a current attachment is left alone, so this effect
                // never adds a second one while the phase keeps matching.
                if (!RoomHasAttachment(roomIndex, out string _))
                {
                    string attachmentGuid = Guid.NewGuid().ToString();
                    // The GUID is stored together with the current phase; the removal branch later
                    // uses it to find the attachment.
                    SetRoomAttachmentPhase(roomIndex, (int) coreGameManagers.GetPlayerManager().CurrentMoonPhase, attachmentGuid);

                    yield return roomState.AddTrainRoomAttachment(attachmentGuid, 
                                                      null, 
                                                      cardUpgradeData, 
                                                      null, 
                                                      targetTeam, 
                                                      TrainRoomAttachmentType.Hidden, 
                                                      coreGameManagers);
                }
            }
            else
            {
                // Removal needs both a recorded GUID and a matching attachment in the room; the
                // entry is reset to phase 0 and an empty GUID whether or not anything was removed.
                if (RoomHasAttachment(roomIndex, out string attachmentGuid) && roomState.TryFindTrainRoomAttachment(attachmentGuid, out TrainRoomAttachmentState attachmentState))
                {
                    yield return roomState.RemoveTrainRoomAttachment(attachmentState, coreGameManagers);
                }
                SetRoomAttachmentPhase(roomIndex, 0, string.Empty);
            }
        }
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Set Generator to a Moon Phase if asked
        if (startingPhase > 0)
        {
            // Only a positive starting phase is applied, cast directly to the moon phase enum; 0
            // or below leaves the current phase unchanged.
            yield return coreGameManagers.GetPlayerManager().SetMoonPhase((PlayerManager.MoonPhase) startingPhase, false);
        }
    }
}
