/// <summary>
/// Declares the "sniper" status id; the class adds no overrides.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectSniperState : StatusEffectState
{
    public const string StatusId = "sniper";
}
