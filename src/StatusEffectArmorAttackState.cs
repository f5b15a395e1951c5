/// <summary>
/// Status effect state type that adds only the status id "armorattack".
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectArmorAttackState : StatusEffectState
{
    public const string StatusId = "armorattack";
}
