/// <summary>
/// The emotes of multiplayer; the values are set in data.
/// </summary>
public enum Emote
{
}
