/*
 * Removes the first primary train room attachment from the selected room. The test passes only
 * when that room exists and has an attachment of any kind. Applying looks specifically for a
 * primary attachment and does nothing if it finds none.
 */
using System.Collections;

public class CardEffectRemoveTrainRoomAttachment : CardEffectBase
{
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A missing room means the effect cannot apply.
        RoomState targetRoom = coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom);
        if(targetRoom == null)
        {
            return false;
        }

        return targetRoom.HasTrainRoomAttachment();
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        RoomState targetRoom = coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom);
        if (targetRoom == null)
        {
            yield break;
        }

        if (targetRoom.TryGetFirstTrainRoomAttachment(out TrainRoomAttachmentState attachment, TrainRoomAttachmentType.Primary))
        {
            yield return targetRoom.RemoveTrainRoomAttachment(attachment, coreGameManagers);
        }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions();
    }
}
