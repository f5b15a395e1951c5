/// <summary>
/// Carries no behaviour of its own beyond the base effect state.
/// </summary>
[SearchWindowPath("True Final Boss")]
public class StatusEffectPyreBoundState : StatusEffectState
{
    public const string StatusId = "pyrebound";
}
