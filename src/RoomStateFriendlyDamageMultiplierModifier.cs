/// <summary>
/// Changes attack damage only for monsters. The value returned is the attacker's unmodified attack
/// damage, with true passed as the argument, times the integer parameter read in Initialize, e.g.
/// base attack 5 and parameter 2 return 10. Heroes get 0, and the magic power modification is
/// always 0.
/// </summary>
public sealed class RoomStateFriendlyDamageMultiplierModifier : RoomStateModifierBase, IRoomStateDamageModifier
{
    private int damageMultiplier;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        damageMultiplier = roomModifierData.GetParamInt();
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attackerState, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        if (attackerState.GetTeamType() == Team.Type.Monsters)
        {
            return attackerState.GetUnmodifiedAttackDamage(true) * damageMultiplier;
        }
        else
        {
            return 0;
        }
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
    }
}
