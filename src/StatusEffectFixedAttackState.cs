/// <summary>
/// Declares the "fixedattack" status id and overrides nothing from the base state.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectFixedAttackState : StatusEffectState
{
    public const string StatusId = "fixedattack";
}
