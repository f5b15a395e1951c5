/// <summary>
/// Holds only the piercing status id and overrides no base behavior.
/// </summary>
public class StatusEffectPiercingState : StatusEffectState
{
    public const string StatusId = "piercing";
}
