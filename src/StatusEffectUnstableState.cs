/*
 * Tracks unstable stacks on a character, and when that character dies the stacks explode into
 * poison damage on other heroes in its room. TestTrigger caches the living carrier and its stack
 * count, and OnTriggered then acts on them: if the stacks reach the carrier's HP it is sacrificed,
 * otherwise relic growth rates add more stacks. OnStacksAdded registers a death callback once, and
 * that callback runs Explode. Blast resistance blocks the trigger, the sacrifice and explosion
 * damage to that unit.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Core")]
public sealed class StatusEffectUnstableState : StatusEffectState, IDamageStatusEffect
{
    public const string StatusId = "unstable";

    private CharacterState associatedCharacter = null;
    private int stacks = 0;

    /// <summary>
    /// True once OnCharacterDeath has been registered with the carrier's death signal.
    /// </summary>
    private bool trackingCharacterDeath = false;

    /// <summary>
    /// Copies the cached carrier, the stack count and the death-tracking flag, so a preview copy
    /// triggers the same way and does not register the death signal again.
    /// </summary>
    protected override void CopyStateForPreviewInternal(StatusEffectState dest, List<IRoomStateModifier> characterRoomStateModifiers)
    {
        Log.Assert(dest.GetType() == this.GetType(), LogGroups.Gameplay);
        if (dest is StatusEffectUnstableState destUnstableState)
        {        
            destUnstableState.associatedCharacter = this.associatedCharacter;
            destUnstableState.stacks = this.stacks;
            destUnstableState.trackingCharacterDeath = this.trackingCharacterDeath;
        }
    }

    public override int GetTriggerOrder() { return (int)TriggerOrder.Unstable; }

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        // A blast resistant carrier never triggers, whatever its unstable stacks.
        if(inputTriggerParams.associatedCharacter != null && inputTriggerParams.associatedCharacter.GetStatusEffectStacks("blastresistant") > 0)
        {
            return false;
        }

        // Only a living carrier is cached; a null or dead carrier clears the cache, so OnTriggered
        // does nothing.
        if (inputTriggerParams.associatedCharacter != null && inputTriggerParams.associatedCharacter.IsAlive)
        {
            associatedCharacter = inputTriggerParams.associatedCharacter;
        }
        else
        {
            associatedCharacter = null;
        }
        // With no carrier the stack count falls back to zero, so the trigger fails.
        stacks = associatedCharacter?.GetStatusEffectStacks(GetStatusId()) ?? 0;
        return stacks > 0 && associatedCharacter != null;
    }

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        // Checks the cached carrier and blast resistance again, because this step acts on the
        // fields that TestTrigger stored.
        if (associatedCharacter != null && associatedCharacter.GetStatusEffectStacks("blastresistant") > 0 == false)
        {
            // When the stacks meet or exceed HP, the affected VFX is shown and the carrier is then
            // sacrificed outright.
            if (ShouldUnstableStacksKillUnit(associatedCharacter, coreGameManagers))
            {
                associatedCharacter.GetCharacterUI().ShowStatusEffectAffectedVFX( associatedCharacter, GetSourceStatusEffectData().GetOnAffectedVFX());
                yield return associatedCharacter.Sacrifice(null, false, false, null);
            }
            else
            {
                // Otherwise the stacks grow by the sum of each relic's growth rate for the
                // carrier: two relics giving 1 and 2 add 3 unstable stacks, and a total of zero or
                // less adds none.
                int totalSelfDamage = 0;
                using (LansaLix.GenericPools.GetList(out List<IRebalanceUnstableRelicEffect> relicEffects))
                {
                    foreach (IRebalanceUnstableRelicEffect relicEffect in coreGameManagers.GetRelicManager().GetRelicEffects(relicEffects))
                    {
                        totalSelfDamage += relicEffect.GetAdditionalGrowthRate(associatedCharacter);
                    }

                    if (totalSelfDamage > 0)
                    {
                        associatedCharacter.AddStatusEffect(StatusId, totalSelfDamage);
                    }
                }
                
            }
        }
    }

    /// <summary>
    /// Returns true only when the unstable stacks are at least the current HP and no protection
    /// applies: blast resistance, untouchable, or a true final boss protected by life link. For
    /// example, 5 stacks kill a unit with 5 HP but not one with 6 HP.
    /// </summary>
    private bool ShouldUnstableStacksKillUnit(CharacterState characterState, ICoreGameManagers coreGameManagers)

    {
        if (characterState.GetStatusEffectStacks(StatusId) < characterState.GetHP())
        {
            return false;
        }
        if (characterState.HasStatusEffect("blastresistant"))
        {
            return false;
        }
        if (characterState.HasStatusEffect(StatusEffectUntouchableState.StatusId))
        {
            return false;
        }
        if (characterState.IsTrueFinalBoss() && StatusEffectLifeLinkState.ProtectedByLifeLink(characterState, coreGameManagers.GetHeroManager(), coreGameManagers.GetMonsterManager(), coreGameManagers.GetCombatManager()))
        {
            return false;
        }
        return true;

    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return GetDamageAmount(stacks);
    }

    /// <summary>
    /// Damage per stack is the param plus the relic manager's per-stack modifier for the carrier's
    /// team, plus each relic's proc bonus when a carrier is cached; the total is then multiplied by
    /// the stacks. Param 2, modifier 1, proc bonus 1 and 3 stacks give 12.
    /// </summary>
    private int GetDamageAmount(int stacks)
    {
        int baseDamage = GetParamInt() + (relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType()));
        if (associatedCharacter != null)
        {
            using (LansaLix.GenericPools.GetList(out List<IRebalanceUnstableRelicEffect> relicEffects))
            {
                foreach (IRebalanceUnstableRelicEffect relicEffect in relicManager.GetRelicEffects(relicEffects))
                {
                    baseDamage += relicEffect.GetAdditionalDamageForProc(associatedCharacter);
                }
            }
        }

        baseDamage *= stacks;
        return baseDamage;
    }

    /// <summary>
    /// Registers OnCharacterDeath only on the first addition of stacks; the flag stops later
    /// additions from registering it again.
    /// </summary>
    public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (!this.trackingCharacterDeath)
        {
            this.trackingCharacterDeath = true;
            character.AddDeathSignal(this.OnCharacterDeath, false);
        }
    }

    /// <summary>
    /// Explosion damage starts at the dying character's unstable stacks and adds each relic's
    /// explosion bonus times those stacks, so 4 stacks with a bonus of 1 deal 8. It stops early for
    /// a null character, one killed by being eaten, zero stacks, or no current room.
    /// </summary>
    private static IEnumerator Explode(CharacterState character, ICoreGameManagers coreGameManagers)
    {
        if (character == null)
        {
            yield break;
        }

        if (character.GetWasKilledFromEaten())
        {
            yield break;
        }

        int totalDamage = character.GetStatusEffectStacks(StatusEffectUnstableState.StatusId);
        if (totalDamage == 0)
        {
            yield break;
        }

        RoomState currentRoom = character.GetCurrentRoom(true);
        if (currentRoom == null)
        {
            yield break;
        }
        // Keeps the original stack count, so the relic bonuses scale with the stacks and not with
        // the growing total.
        int unstableStacks = totalDamage;
        using (LansaLix.GenericPools.GetList(out List<IRebalanceUnstableRelicEffect> relicEffects))
        {
            foreach (IRebalanceUnstableRelicEffect relicEffect in coreGameManagers.GetRelicManager().GetRelicEffects(relicEffects))
            {
                totalDamage += (relicEffect.GetAdditionalDamageForExplosion(character) * unstableStacks);
            }
            
        }
        using (LansaLix.GenericPools.GetList(out List<CharacterState> characters))
        {
            // Gathers only the heroes in the room. Each one that is not destroyed, not the pyre
            // heart, not the exploding character and not blast resistant takes the full damage as
            // poison, one unit after another.
            currentRoom.AddCharactersToList(characters, Team.Type.Heroes, false, true);
            using (List<CharacterState>.Enumerator enumerator = characters.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    CharacterState next = enumerator.Current;
                    if (!next.IsDestroyed
                        && !next.IsPyreHeart()
                        && next != character
                        && next.GetStatusEffectStacks("blastresistant") == 0)
                    {
                        CharacterState.ApplyDamageParams parameters = new CharacterState.ApplyDamageParams()
                        {
                            damageType = Damage.Type.Poison,
                        };

                        yield return next.ApplyDamage(totalDamage, parameters, coreGameManagers.GetPlayerManager(), coreGameManagers.GetCardStatistics());
                    }
                }
            }
        }
        
    }

    /// <summary>
    /// Callback registered in OnStacksAdded; it passes the dead character and the managers to
    /// Explode.
    /// </summary>
    private IEnumerator OnCharacterDeath(CharacterDeathParams characterDeathParams)
    {
        CharacterState dyingCharacter = characterDeathParams.deadCharacter;
        yield return Explode(dyingCharacter, characterDeathParams.coreGameManagers);
    }
}
