/// <summary>
/// Supplies the card upgrade data of a generated train room attachment, for tooltip display.
/// </summary>
public interface ITrainRoomAttachmentGeneratingRelicEffect
{
    CardUpgradeData GetGeneratedTrainRoomAttachmentCardUpgradeDataForTooltip();
}
