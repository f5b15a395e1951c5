/// <summary>
/// Holds only the purify status id, with no behavior of its own.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectPurifyState : StatusEffectState
{
    public const string StatusId = "purify";
}
