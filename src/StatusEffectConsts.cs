/// <summary>
/// The ids of status effects that game code checks by name.
/// </summary>
public static class StatusEffectConsts
{
    public const string cardless = StatusEffectCardlessState.StatusId;
    public const string cooldown = StatusEffectCooldownState.StatusId;
    public const string horde = StatusEffectHordeState.StatusId;
}
