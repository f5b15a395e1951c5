/// <summary>
/// Declares the "spark" status id; the class adds no overrides.
/// </summary>
[SearchWindowPath("Clan")]
public sealed class StatusEffectSparkState : StatusEffectState
{
    public const string StatusId = "spark";
}
