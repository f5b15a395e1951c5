/*
 * At the start of each battle, adds a train room attachment carrying the configured upgrade to one
 * configured room. It skips a room that is missing, is the pyre room, or already has an embedded
 * attachment. Initialize reads the team, room index, upgrade and attachment type. The
 * start-of-battle test requires an upgrade and a room index other than -1. The apply step then
 * selects the room in the UI, adds the attachment and reports the trigger.
 */
using System;
using System.Collections;

public sealed class RelicEffectAddTrainRoomAttachmentOnStartOfCombat : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect, IRelicEffect, ITrainRoomAttachmentGeneratingRelicEffect
{
    private Team.Type targetTeam;
    private int targetRoomIndex = -1;
    private CardUpgradeData cardUpgradeData;
    private TrainRoomAttachmentType attachType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions();
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Upgrade to Apply");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Train Room Index", "Train room to apply upgrade to on start of combat.");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Attachment Type", "Default = 1 per Room, Swappable\nEmbedded = 1 per Room, not Swappable\nUnused = ?", typeof(TrainRoomEffectAttachmentType));
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        // Whichever branch runs, a team of None becomes both teams and any other configured value
        // is kept as is.
        if (relicEffectData.GetParamSourceTeam() == (Team.Type.Heroes | Team.Type.Monsters)) {
            targetTeam = Team.Type.Heroes | Team.Type.Monsters;
        }
        else {
		    targetTeam = relicEffectData.GetParamSourceTeam() != Team.Type.None
                ? relicEffectData.GetParamSourceTeam()
                : Team.Type.Heroes | Team.Type.Monsters;
        }
        targetRoomIndex = relicEffectData.GetParamInt();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
        // The second integer parameter is cast straight to the attachment type.
        attachType = (TrainRoomAttachmentType)relicEffectData.GetParamInt2();
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The field defaults to -1, which disables the effect; any other index is looked up in the
        // room manager only when the effect is applied.
        return cardUpgradeData != null && targetRoomIndex != -1;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        var roomManager = coreGameManagers.GetRoomManager();
        RoomState room = roomManager.GetRoom(targetRoomIndex);
        RoomUI roomUI = roomManager.GetRoomUI();

        // A missing room, the pyre room, or a room that already carries an embedded attachment is
        // skipped, and in that case the trigger is not reported either.
        if (room != null && !room.GetIsPyreRoom() && !room.HasEmbeddedTrainRoomAttachment())
        {
            if (roomUI != null)
            {
                // The room selection is awaited before the attachment is added.
                yield return roomUI.SetSelectedRoom(room.GetRoomIndex());
            }

            // A new GUID is generated for every battle, and the relic's additional tooltips go
            // with the attachment.
            yield return room.AddTrainRoomAttachment(Guid.NewGuid().ToString(), 
                                                     null, 
                                                     cardUpgradeData, 
                                                     GetAdditionalTooltips(), 
                                                     targetTeam, 
                                                     attachType, 
                                                     coreGameManagers);

            NotifyRoomRelicTriggered(coreGameManagers);
        }
    }

    public CardUpgradeData GetGeneratedTrainRoomAttachmentCardUpgradeDataForTooltip()
    {
        // Exposes the configured upgrade for tooltips, whether or not any attachment has been
        // added.
        return cardUpgradeData;
    }
}
