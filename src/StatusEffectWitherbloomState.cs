/*
 * Witherbloom deals poison damage to its carrier and to the nearest living unit on each side of
 * it, in a single line built from the room's monsters and heroes. TestTrigger caches the living
 * carrier and its stack count, and OnTriggered uses those stacks. It plays the poison damage sound
 * once, then damages each gathered unit in turn through the combat manager. Damage is the param
 * plus the team's relic per-stack modifier, multiplied by the stacks.
 */
using LansaLix;
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Core")]
public sealed class StatusEffectWitherbloomState : StatusEffectState, IDamageStatusEffect
{
    public const string StatusId = "witherbloom";

    private CharacterState associatedCharacter = null;
    private int stacks = 0;
    private int stacksBeforeClear = 0;

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        if (inputTriggerParams.associatedCharacter != null && inputTriggerParams.associatedCharacter.IsAlive)
        {
            associatedCharacter = inputTriggerParams.associatedCharacter;
        }
        else
        {
            associatedCharacter = null;
        }
        stacks = associatedCharacter?.GetStatusEffectStacks(GetStatusId()) ?? 0;
        return stacks > 0 && associatedCharacter != null;
    }

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        // Returns early when the base class reports no associated character; the damage amount
        // still uses the stacks cached by TestTrigger.
        if (GetAssociatedCharacter() == null)
        {
            yield break;
        }

        using (LansaLix.GenericPools.GetList(out List<CharacterState> neighbors))
        {
            GetNeighborsIncludingSelf(GetAssociatedCharacter(), neighbors);

            CoreSignals.DamageAppliedPlaySound.Dispatch(Damage.Type.Poison);
            foreach (CharacterState neighbor in neighbors)
            {
                // The alive check runs as the loop reaches each unit, so a unit killed by an
                // earlier hit in this loop is skipped.
                if (neighbor != null && neighbor.IsAlive)
                {
                    yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(GetDamageAmount(stacks), neighbor, new CombatManager.ApplyDamageToTargetParameters()
                    {
                        damageType = Damage.Type.Poison,
                        affectedVfx = GetSourceStatusEffectData()?.GetOnAffectedVFX(),
                        relicState = inputTriggerParams.suppressingRelic
                    });
                }
            }
        }
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetDamageAmount(stacks);
    }

    /// <summary>
    /// Without an associated character the relic modifier is zero, so param 3 with 2 stacks gives
    /// 6; with a +1 team modifier it gives 8.
    /// </summary>
    private int GetDamageAmount(int stacks)
    {
        CharacterState character = GetAssociatedCharacter();
        int relicModifier = character != null ? relicManager.GetModifiedStatusMagnitudePerStack(StatusId, character.GetTeamType()) : 0;
        return (GetParamInt() + relicModifier) * stacks;
    }

    /// <summary>
    /// Builds one line of monsters in reverse order followed by heroes, then adds the carrier and
    /// the nearest unit before and after it that is not dead and unrevivable. Nothing is added when
    /// there is no room or the carrier is not in the line. Monsters M1, M2 and heroes H1, H2 become
    /// M2, M1, H1, H2, so a carrier at M1 gets M2 and H1.
    /// </summary>
    private void GetNeighborsIncludingSelf(CharacterState associatedCharacter, List<CharacterState> results)
    {
        RoomState currentRoom = associatedCharacter.GetCurrentRoom(true);
        if (currentRoom == null)
        {
            return;
        }
        using (LansaLix.GenericPools.GetList(out List<CharacterState> characters))
        {
            using (LansaLix.GenericPools.GetList(out List<CharacterState> heroes))
            {
                using (LansaLix.GenericPools.GetList(out List<CharacterState> monsters))
                {
                    currentRoom.AddCharactersToList(monsters, Team.Type.Monsters, true, true);
                    monsters.Reverse();
                    currentRoom.AddCharactersToList(heroes, Team.Type.Heroes, true, true);
                    characters.AddRange(monsters);
                    characters.AddRange(heroes);
                    int currentIndex = characters.IndexOf(associatedCharacter);
                    if (currentIndex < 0)
                    {
                        return;
                    }
                    results.Add(associatedCharacter);

                    // Each scan stops at the first valid unit, so at most one neighbor is added on
                    // each side.
                    for (int i = currentIndex - 1; i >= 0; i--)
                    {
                        if (characters[i] != null && !characters[i].IsDeadAndUnrevivable && characters[i] != associatedCharacter)
                        {
                            results.Add(characters[i]);
                            break;
                        }
                    }
                    for (int i = currentIndex + 1; i < characters.Count; i++)
                    {
                        if (characters[i] != null && !characters[i].IsDeadAndUnrevivable && characters[i] != associatedCharacter)
                        {
                            results.Add(characters[i]);
                            break;
                        }
                    }
                }
            }
            
        }
    }

}
