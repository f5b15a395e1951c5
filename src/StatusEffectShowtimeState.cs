/// <summary>
/// A "showtime" status effect whose display name is always an empty string.
/// </summary>
public class StatusEffectShowtimeState : StatusEffectState
{
    public const string StatusId = "showtime";

    public override string GetDisplayName(bool inBold = false)
    {
        return string.Empty;
    }
}
