/// <summary>
/// Lowers a character's max HP and damage for each malaise stack, and gives the same amounts back
/// when stacks are removed. The amount per stack is the int parameter plus the relic manager's
/// per-stack modifier for the associated character's team. It is computed at the moment of each add
/// or remove, so a change in that modifier between the two makes them differ. A null character is
/// logged at debug level and ignored.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectReduceMaxHpAndAttackState : StatusEffectState
{
    public const string StatusId = "malaise";

    private int DebuffValue(int stacks)
    {
        // With 2 per stack and 3 stacks, the debuff is 6.
        return GetMagnitudePerStack() * stacks;
    }

    public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (character == null)
        {
            LansaLix.Logging.Log.Debug(LansaLix.Logging.LogGroups.Gameplay, "StatusEffectReduceMaxHpAndAttackState.OnStackAdded() could not add malaise because a NULL character was provided.");
            return;
        }
        
        if (numStacksAdded > 0)
        {
            // Adding 3 stacks at 2 per stack takes 6 from max HP, using the no-sacrifice variant,
            // and 6 from damage.
            character.DebuffMaxHPNoSacrifice(DebuffValue(numStacksAdded));
            character.DebuffDamage(DebuffValue(numStacksAdded));
        }
    }

    public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
    {
        if (character == null)
        {
            LansaLix.Logging.Log.Debug(LansaLix.Logging.LogGroups.Gameplay, "StatusEffectReduceMaxHpAndAttackState.OnStackRemoved() could not remove malaise because a NULL character was provided.");
            return;
        }
        
        if (numStacksRemoved > 0)
        {
            // Restores max HP without healing, so current HP does not rise along with it.
            character.BuffMaxHPNoHeal(DebuffValue(numStacksRemoved));
            character.BuffDamage(DebuffValue(numStacksRemoved));
        }
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return DebuffValue(stacks);
    }

    /// <summary>
    /// The per-stack amount depends on the current relic modifiers, so it can differ between calls.
    /// </summary>
    public override int GetMagnitudePerStack()
    {
        return GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType());
    }
}
