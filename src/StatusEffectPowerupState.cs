/// <summary>
/// Holds only the powerup status id, with no behavior of its own.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectPowerupState : StatusEffectState
{
    public const string StatusId = "powerup";
}
