/// <summary>
/// Static predicates on TrainRoomAttachmentType; each matches exactly one value, so Primary and
/// Primary_Embedded never satisfy each other's check.
/// </summary>
public static class TrainRoomAttachmentTypeExtensions
{
    public static bool IsPrimary(this TrainRoomAttachmentType type)
    {
        return type == TrainRoomAttachmentType.Primary;
    }

    public static bool IsPrimaryEmbedded(this TrainRoomAttachmentType type)
    {
        return type == TrainRoomAttachmentType.Primary_Embedded;
    }

    public static bool IsHidden(this TrainRoomAttachmentType type)
    {
        return type == TrainRoomAttachmentType.Hidden;
    }
}
