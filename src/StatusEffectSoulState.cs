/// <summary>
/// Declares the "soul" status id; the class adds no overrides.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectSoulState : StatusEffectState
{
    public const string StatusId = "soul";
}
