using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Sentries collect targets from OnSentry triggers and then take a single batched unit turn against
/// them once the unit order may have changed.
/// </summary>
public sealed class RoomStateSentryAttackModifier : RoomStateModifierBase, IRoomStateUnitOrderPossiblyChangedModifier, IRoomStateOnCharacterTriggerModifier
{
    private SubtypeData targetSubtype = SubtypeData.None;
    
    private WeakRef<CharacterState> modOwnerCharacter;
    private List<CharacterState> cachedSentryTargets = new List<CharacterState>();
    private bool isAttacking;
    /// <summary>
    /// Declared as allowed in preview mode, so preview runs the same attack logic.
    /// </summary>
    public bool CanApplyInPreviewMode => true;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        targetSubtype = roomModifierData.GetParamSubtype();
    }

    public override void OnRoomModifierAttachedToOwner(CharacterState ownerCharacterState)
    {
        // this modifier is only on the sentry
        modOwnerCharacter = ownerCharacterState;
    }

    public override IEnumerator OnRoomModifierOwnerKilled(CharacterState ownerCharacterState, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger,
        CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData,
        ICoreGameManagers coreGameManagers)
    {
        if (affectedCharacter.IsPyreHeart())
        {
            yield break;
        }
        
        if (modOwnerCharacter == null)
        {
            yield break;
        }
        
        // Triggers on any character other than the owning sentry are ignored.
        if (affectedCharacter == null || affectedCharacter != modOwnerCharacter.Ref)
        {
            yield break;
        }
        
        if (trigger == CharacterTriggerData.Trigger.OnSentry && fireTriggersData != null &&
            fireTriggersData.overrideTargetCharacter != null)
        {
            // this is fired up to 2 times per card; so some batching or checking for existing target seems necessary
            if (!cachedSentryTargets.Contains(fireTriggersData.overrideTargetCharacter))
            {
                cachedSentryTargets.Add(fireTriggersData.overrideTargetCharacter);
            }
        }
    }

    /// <summary>
    /// Scans both teams, so sentries on either side can block this one.
    /// </summary>
    private bool AreOtherSentriesAttacking(RoomState room)
    {
        using var pooled = LansaLix.GenericPools.GetList<CharacterState>(out var heroCharacters);
        room.AddCharactersToList(heroCharacters, Team.Type.Heroes | Team.Type.Monsters);
        foreach (var heroCharacter in heroCharacters)
        {
            // usually there should only be a single sentry; but just in case multiple are in play make sure for every sentry
            var sentryMods = heroCharacter.GetRoomStateModifiers<RoomStateSentryAttackModifier>();
            foreach (var sentryMod in sentryMods)
            {
                if (sentryMod == this)
                {
                    continue;
                }

                if (sentryMod.isAttacking)
                {
                    return true;
                }
            }
        }
        
        return false;
    }

    public IEnumerator OnUnitOrderPossiblyChanged(RoomState room, ICoreGameManagers coreGameManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();
        var monsterManager = coreGameManagers.GetMonsterManager();
        var heroManager = coreGameManagers.GetHeroManager();
        
        if (modOwnerCharacter == null || modOwnerCharacter.Ref.IsDead || modOwnerCharacter.Ref.IsDestroyed)
        {
            yield break;
        }

        // The isAttacking flag stops re-entry, because the unit turn itself can change unit order
        // and call this again.
        if (isAttacking)
        {
            yield break;
        }

        if (AreOtherSentriesAttacking(room))
        {
            yield break;
        }

        // make sure it's not the middle of a card trigger, except if mod is called from card trigger
        if (combatManager.IsRunningTriggerQueue)
        {
            yield break;
        }
        
        if (cachedSentryTargets.Count > 0)
        {
            // Set before the turn and cleared after it, so other sentries wait until this one has
            // finished.
            isAttacking = true;
            var inertCount = modOwnerCharacter.Ref.GetStatusEffectStacks("inert");
            if (inertCount > 0)
            {
                // RunUnitTurn has a bug where it won't give any actions (move or attack) to disabled character turns
                // so temporarily remove disabled status effects here
                modOwnerCharacter.Ref.RemoveStatusEffect("inert", inertCount, true);
            }
            yield return combatManager.RunUnitTurn(modOwnerCharacter.Ref, monsterManager, heroManager, room.GetRoomIndex(), false, overrideTargets: cachedSentryTargets);
            if (inertCount > 0)
            {
                // Restores exactly the inert stacks that were removed, so the owner's status is
                // the same after the attack.
                modOwnerCharacter.Ref.AddStatusEffect("inert", inertCount, null, true);
            }
            // Targets are cleared even when the turn hit nobody, so they do not carry over to the
            // next batch.
            cachedSentryTargets.Clear();
            isAttacking = false;
            if (!coreGameManagers.GetSaveManager().PreviewMode)
            {
                // combat uses a move animation but doesn't move the characters; need to snap them back to their original pos
                var attackInfo = new TargetHelper.AttackInfo();
                room.AddCharactersToList(attackInfo.othersInRoom, Team.Type.Heroes | Team.Type.Monsters);
                yield return combatManager.DoForegroundMoveAnimations(attackInfo);
            }
        }
    }
}
