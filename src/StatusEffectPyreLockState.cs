/// <summary>
/// Carries no behaviour of its own beyond the base effect state.
/// </summary>
[SearchWindowPath("Clan")]
public sealed class StatusEffectPyreLockState : StatusEffectState 
{
    public const string StatusId = "pyrelock";
}
