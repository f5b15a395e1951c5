/// <summary>
/// The kind of a card. Invalid stands for "no type", e.g. an unset card type filter.
/// </summary>
public enum CardType
{
    Spell,
    Monster,
    Blight,
    Junk,
    Equipment,
    TrainRoomAttachment,
    Invalid
}
