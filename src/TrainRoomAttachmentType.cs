/// <summary>
/// How a train room attachment sits in its room: the one primary attachment, a primary one
/// embedded under a newer primary, or hidden.
/// </summary>
public enum TrainRoomAttachmentType
{
    Primary,
    Primary_Embedded,
    Hidden
}
