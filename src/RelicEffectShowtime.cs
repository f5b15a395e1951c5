/*
 * At the start of the first player turn, before the draw, places a configured hidden train room
 * attachment on a random set of rooms. Initialize reads the room count and the attachment.
 * ApplyEffectTurnPhaseTiming fills the reused roomIndices list through PickRandomRooms, then
 * visits each chosen room with scrolling disabled. For each room it selects the room, attaches a
 * Monsters-team hidden attachment and pauses before the next.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using LansaLix.Logging;

public class RelicEffectShowtime : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect
{
    private int numRooms;
    private CardUpgradeData trainRoomAttachment;
    private List<int> roomIndices = new List<int>();
        
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
                new PropDescription("Num Rooms", "")
            },
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData),
                new PropDescription("Hidden Train Room", "")
            }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // Negative counts are clamped to zero, which leaves no rooms chosen.
        numRooms = Mathf.Max(0, relicEffectData.GetParamInt());
        trainRoomAttachment = relicEffectData.GetParamCardUpgradeData();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A turn count of zero limits this to the opening turn of combat.
        return coreGameManagers.GetCombatManager().GetTurnCount() == 0;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Returning here, before scrolling is disabled, leaves the room UI untouched when no
        // attachment is configured.
        if (trainRoomAttachment == null)
        {
            yield break;
        }
        
        PickRandomRooms(coreGameManagers);
        
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        RoomUI roomUI = roomManager.GetRoomUI();
        roomUI.DisableScrolling();
        
        foreach (var roomIndex in roomIndices)
        {
            var room = roomManager.GetRoom(roomIndex);
            yield return roomUI.SetSelectedRoom(roomIndex);
            // Each attachment gets a new GUID string as its id.
            var attachmentId = System.Guid.NewGuid().ToString();
            yield return room.AddTrainRoomAttachment(attachmentId, null, trainRoomAttachment, null, Team.Type.Monsters, TrainRoomAttachmentType.Hidden, coreGameManagers, true);
            NotifyRoomRelicTriggered(coreGameManagers);
            yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetSaveManager().GetActiveTiming().CharacterTriggerPostFire);
        }
        
        roomUI.EnableScrolling();
    }

    private void PickRandomRooms(ICoreGameManagers coreGameManagers)
    {
        roomIndices.Clear();
        
        // Candidates are indices 0 through GetNumRooms() − 2, so the highest-index room is never
        // chosen.
        for (int i = 0; i < coreGameManagers.GetRoomManager().GetNumRooms() - 1; i++)
        {
            roomIndices.Add(i);
        }
        
        roomIndices.Shuffle(RngId.Battle);

        // Trims from the front of the shuffled list until numRooms remain. Example: 4 rooms give
        // the candidates 0, 1 and 2; with numRooms 2, one is dropped. If numRooms is at least the
        // candidate count, all are kept.
        while (roomIndices.Count > numRooms)
        {
            roomIndices.RemoveAt(0);
        }
    }
}
