/*
 * Reports train room attachments as always embedded through a constant true, with no inspector
 * fields.
 */
using UnityEngine;
using UnityEngine.Serialization;

public sealed class RelicEffectTrainRoomAttachmentsAlwaysEmbedded : RelicEffectBase, ITrainRoomAttachmentModifierRelicEffect
{
    public bool GetIsAlwaysEmbedded() => true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
