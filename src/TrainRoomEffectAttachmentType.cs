/// <summary>
/// How the inspector names the attachment types that relic effects set: a value is read as the
/// TrainRoomAttachmentType with the same number (Default is Primary, Embedded is
/// Primary_Embedded, Unused is Hidden).
/// </summary>
public enum TrainRoomEffectAttachmentType
{
    Default = TrainRoomAttachmentType.Primary,
    Embedded = TrainRoomAttachmentType.Primary_Embedded,
    Unused = TrainRoomAttachmentType.Hidden
}
