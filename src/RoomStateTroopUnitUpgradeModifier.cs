/*
 * While its owner unit lives, gives the room's status effects and a card upgrade to monster units
 * of the chosen subtype in the owner's room. OnUnitOrderPossiblyChanged compares the current
 * targets with a cache, takes the modifiers off units that left and adds them to new ones, and the
 * upgrade is applied once per horde stack. Troop added and removed triggers change upgrade counts
 * as the troop count changes, and the owner's death strips the modifiers from every current
 * target. In preview mode the modifiers are still applied, but the cache is left unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using LansaLix;

public sealed class RoomStateTroopUnitUpgradeModifier : RoomStateModifierBase, IRoomStateUnitOrderPossiblyChangedModifier,
    IRoomStateOnCharacterTriggerModifier
{
    public bool CanApplyInPreviewMode => true;

    /// <summary>
    /// A single upgrade state is used for every apply and remove, and it is set up only when
    /// upgrade data is present.
    /// </summary>
    private CardUpgradeState cardUpgradeState = new CardUpgradeState();
    private CardUpgradeData cardUpgradeData;
    private List<StatusEffectStackData> roomModstatusEffects = new List<StatusEffectStackData>();
    /// <summary>
    /// This targeting data is reused by every CollectTargets call and reset after each one.
    /// </summary>
    private TargetHelper.CollectTargetsData targetsData;
    private SubtypeData targetSubtype = SubtypeData.None;
    /// <summary>
    /// Stays null until the modifier is attached to an owner, and the handlers below return early
    /// while it is null.
    /// </summary>
    private WeakRef<CharacterState> modOwnerCharacter;
    private List<CharacterState> cachedAffectedTargets = new List<CharacterState>();
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        
        targetSubtype = roomModifierData.GetParamSubtype();
        cardUpgradeData = roomModifierData.GetParamCardUpgradeData();
        if (cardUpgradeData != null)
        {
            cardUpgradeState.Setup(cardUpgradeData);
        }

        foreach (StatusEffectStackData statusEffectStack in roomModifierData.GetParamStatusEffects())
        {
            StatusEffectStackData localStackCopy = new StatusEffectStackData();
            localStackCopy.statusId = statusEffectStack.statusId;
            localStackCopy.count = statusEffectStack.count;
            roomModstatusEffects.Add(localStackCopy);
        }
    }

    public override void OnRoomModifierAttachedToOwner(CharacterState ownerCharacterState)
    {
        // The owner is stored through the WeakRef's implicit conversion from CharacterState.
        modOwnerCharacter = ownerCharacterState;
    }

    public override IEnumerator OnRoomModifierOwnerKilled(CharacterState ownerCharacterState, ICoreGameManagers coreGameManagers)
    {
        // Only the death of this modifier's own owner triggers the removal.
        if (modOwnerCharacter != null && ownerCharacterState == modOwnerCharacter.Ref)
        {
            RoomState roomState = ownerCharacterState.GetCurrentRoom();
            if (roomState != null)
            {
                // Modifiers are taken off the targets collected in the room the owner was in when
                // it died.
                yield return RemoveAllModifiersFromTargets(roomState.GetRoomIndex(), coreGameManagers);
            }
        }
    }

    public IEnumerator OnUnitOrderPossiblyChanged(RoomState room, ICoreGameManagers coreGameManagers)
    {
        // With no owner, or an owner that is dead or destroyed, the current modifiers are left as
        // they are.
        if(modOwnerCharacter == null || modOwnerCharacter.Ref.IsDead || modOwnerCharacter.Ref.IsDestroyed)
            yield break;
        
        var saveManager = coreGameManagers.GetSaveManager();
        using (LansaLix.GenericPools.GetList<CharacterState>(out var newAffectedCharacters))
        {
            CollectTargets(room.GetRoomIndex(), coreGameManagers, ref newAffectedCharacters);
            
            //--
            //  Remove modifier for characters that were removed from the list
            //--
            for (var i = cachedAffectedTargets.Count - 1; i >= 0; --i)
            {
                // The loop runs from the end, so removing the current entry doesn't shift entries
                // not yet visited.
                var target = cachedAffectedTargets[i];
                // Dead or destroyed targets are only dropped from the cache; their modifiers are
                // not undone.
                if (target.IsDead || target.IsDestroyed)
                {
                    // In preview mode the cache is not touched, so a preview leaves the tracked
                    // target set unchanged.
                    if (!saveManager.PreviewMode)
                        cachedAffectedTargets.Remove(target);
                    continue;
                }

                // Units that are still valid targets keep their modifiers.
                if (newAffectedCharacters.Contains(target))
                    continue;
                
                yield return RemoveAllModifiersFromTarget(target, coreGameManagers);
                
                if (!saveManager.PreviewMode)
                    cachedAffectedTargets.Remove(target);
            }

            //--
            //  Add modifier for characters that are in the room
            //--
            foreach (var target in newAffectedCharacters)
            {
                // Only units missing from the cache receive the modifiers, which stops them being
                // applied twice.
                if (!cachedAffectedTargets.Contains(target))
                {
                    yield return AddAllModifiersToTarget(target, coreGameManagers);

                    if (!saveManager.PreviewMode)
                        cachedAffectedTargets.Add(target);
                }
            }
        }
    }
    
    public IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers)
    {
        // Pyre hearts, heroes, units outside the owner's room, and the case with no owner are all
        // skipped.
        if(affectedCharacter.IsPyreHeart() || affectedCharacter.GetTeamType() == Team.Type.Heroes)
            yield break;
        if (this.modOwnerCharacter == null)
            yield break;
        if (affectedCharacter.GetCurrentRoomIndex() != this.modOwnerCharacter.Ref.GetCurrentRoomIndex())
            yield break;
        
        switch (trigger)
        {
            case CharacterTriggerData.Trigger.OnTroopAdded:
            {
                if (affectedCharacter.GetCharacterManager().DoesCharacterPassSubtypeCheck(affectedCharacter, targetSubtype))
                {
                    // paramInt holds the previous troop count and paramInt2 the new one, and both
                    // default to 1 without trigger data. When the count changes, the upgrade is
                    // applied newCount times; with 2 before and 3 after, it is applied three
                    // times.
                    var previousCount = fireTriggersData != null ? fireTriggersData.paramInt : 1;
                    var newCount = fireTriggersData != null ? fireTriggersData.paramInt2 : 1;
                    if (newCount == previousCount)
                        yield break;
                    
                    yield return AddUpgradeToTarget(affectedCharacter, newCount);
                }
                break;
            }
            case CharacterTriggerData.Trigger.OnTroopRemoved:
            {
                if (affectedCharacter.GetCharacterManager().DoesCharacterPassSubtypeCheck(affectedCharacter, targetSubtype))
                {
                    // Removes the upgrade paramInt2 times, or once when there is no trigger data.
                    var count = fireTriggersData != null ? fireTriggersData.paramInt2 : 1;
                    yield return RemoveUpgradeFromTarget(affectedCharacter, count);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Each configured status is added with its stored count, and RemoveStatusModifiersFromTarget
    /// removes the same counts.
    /// </summary>
    private void AddStatusModifiersToTarget(CharacterState character)
    {
        foreach (var entry in roomModstatusEffects)
        {
            character.AddStatusEffect(entry.statusId, entry.count);
        } 
    }
    
    private void RemoveStatusModifiersFromTarget(CharacterState character)
    {
        foreach (var entry in roomModstatusEffects)
        {
            character.RemoveStatusEffect(entry.statusId, entry.count);
        } 
    }

    private IEnumerator AddUpgradeToTarget(CharacterState character, int count)
    {
        if (cardUpgradeData != null)
        {
            // A count of 0 or less, or missing upgrade data, applies nothing.
            for (int i = 0; i < count; i++)
                yield return character.ApplyCardUpgrade(cardUpgradeState);
        }
    }
    
    private IEnumerator RemoveUpgradeFromTarget(CharacterState character, int count)
    {
        if (cardUpgradeData != null)
        {
            for (int i = 0; i < count; i++)
                yield return character.RemoveCardUpgrade(cardUpgradeState);
        }
    }
    
    private IEnumerator AddAllModifiersToTarget(CharacterState character, ICoreGameManagers coreGameManagers)
    {
        AddStatusModifiersToTarget(character);
        
        //--
        // This guarantees each room that modifies the unit gets the correct template total (such as horde tracking)
        //--
        var upgradeCount = character.GetStatusEffectStacks("horde");
        // The upgrade count follows the unit's horde stacks; with none, the unit gets only the
        // status effects.
        if (upgradeCount > 0)
        {
            yield return AddUpgradeToTarget(character, upgradeCount);
        }
    }

    /// <summary>
    /// Mirrors AddAllModifiersToTarget, taking off one upgrade per current horde stack.
    /// </summary>
    private IEnumerator RemoveAllModifiersFromTarget(CharacterState character, ICoreGameManagers coreGameManagers)
    {
        RemoveStatusModifiersFromTarget(character);
        
        //--
        // This guarantees each room that modifies the unit gets the correct template total (such as horde tracking)
        //--
        var upgradeCount = character.GetStatusEffectStacks("horde");
        if (upgradeCount > 0)
        {
            yield return RemoveUpgradeFromTarget(character, upgradeCount);
        }
    }
    
    /// <summary>
    /// Works from freshly collected targets rather than the cache, and removes one upgrade for each
    /// stack in the unit's horde status effect entries.
    /// </summary>
    IEnumerator RemoveAllModifiersFromTargets(int roomIndex, ICoreGameManagers coreGameManagers)
    {
        using (LansaLix.GenericPools.GetList<CharacterState>(out var affectedTargets))
        {
            CollectTargets(roomIndex, coreGameManagers, ref affectedTargets);
            foreach (CharacterState target in affectedTargets)
            {
                RemoveStatusModifiersFromTarget(target);
                using (LansaLix.GenericPools.GetList<CharacterState.StatusEffectStack>(out var statusEffectStacks))
                {
                    target.GetStatusEffects(ref statusEffectStacks);
                    foreach (CharacterState.StatusEffectStack effectStack in statusEffectStacks)
                    {
                        if (effectStack.State.GetStatusId() != "horde")
                            continue;

                        yield return RemoveUpgradeFromTarget(target, effectStack.Count);
                    }
                }
            }
        }
    }

    void CollectTargets(int roomIndex, ICoreGameManagers coreGameManagers, ref List<CharacterState> targets)
    {
        // Targets are living monsters of the configured subtype anywhere in the given room, with
        // pyres excluded and both health states included.
        targetsData.targetTeamType = Team.Type.Monsters;
        targetsData.targetSubtype = targetSubtype;
        targetsData.targetMode = TargetMode.Room;
        targetsData.targetModeHealthFilter = CardEffectData.HealthFilter.Both;
        targetsData.ignorePyre = true;
        targetsData.ignoreDead = true;
        targetsData.roomIndex = roomIndex;
        TargetHelper.CollectTargets(targetsData, coreGameManagers, ref targets);
        // The shared targeting data is reset after each collection, so the next call starts from a
        // known state.
        targetsData.Reset(TargetMode.FrontInRoom);
    }
}
