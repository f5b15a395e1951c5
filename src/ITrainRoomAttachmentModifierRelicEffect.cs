/// <summary>
/// Relic effect that reports whether train room attachments are always embedded.
/// </summary>
public interface ITrainRoomAttachmentModifierRelicEffect : IRelicEffect
{
    bool GetIsAlwaysEmbedded();
}
