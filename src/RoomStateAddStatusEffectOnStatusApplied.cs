/*
 * Room modifier that grants bonus stacks whenever a listed status effect is applied to a
 * character. On application it only queues an OnQueuedStatusEffectToAdd trigger carrying the
 * status id, the bonus count and this instance's tracking id. When that trigger fires,
 * ApplyCharacterTriggerModification adds the stacks if the tracking id is its own. Stacks it adds
 * are flagged as coming from a room modifier, and such applications are skipped, so a bonus never
 * triggers a further bonus.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RoomStateAddStatusEffectOnStatusApplied : RoomStateModifierBase, IRoomStateOnStatusEffectAppliedModifier, IRoomStateOnCharacterTriggerModifier
{
    /// <summary>
    /// Shared by all instances and only ever incremented, so each Initialize gets a distinct id,
    /// starting at 1.
    /// </summary>
    private static int trackingIdCounter;
    
    List<StatusEffectStackData> statusEffects = new List<StatusEffectStackData>();
    /// <summary>
    /// One params object is reused for every bonus add; the only field this class sets on it is
    /// fromRoomModifier.
    /// </summary>
    CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams();
    private int thisInstTrackingId;
    private int bonusStackCount;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        thisInstTrackingId = ++trackingIdCounter;
            
        // The bonus size comes from paramInt. Of each status entry, only its id is used to match
        // applications.
        bonusStackCount = roomModifierData.GetParamInt();
        // Entries are copied into new StatusEffectStackData objects rather than held by reference.
        foreach (var en in roomModifierData.GetParamStatusEffects())
        {
            var entry = new StatusEffectStackData();
            entry.statusId = en.statusId;
            entry.count = en.count;
            statusEffects.Add(entry);
        }
    }
    
    public void OnStatusEffectAppliedModification(CharacterState affectedCharacter, string statusId, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Ignore status effects that came from spawn effects or from a room modifier
        if (addStatusEffectParams.spawnEffect)
        {
            return;
        }

        if (addStatusEffectParams.fromRoomModifier)
        {
            return;
        } 
        
        var combatManager = coreGameManagers.GetCombatManager();
        foreach (var en in statusEffects)
        {
            // Each matching entry queues its own trigger, so a status id listed twice gives two
            // bonus adds.
            if (en.statusId == statusId)
            {
                combatManager.QueueTrigger(affectedCharacter, CharacterTriggerData.Trigger.OnQueuedStatusEffectToAdd, null, true, true, new CharacterState.FireTriggersData()
                {
                    paramString = statusId,
                    paramInt = bonusStackCount,
                    paramInt2 = thisInstTrackingId
                });
            }
        }
    }
    
    public IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers)
    {
        if (trigger != CharacterTriggerData.Trigger.OnQueuedStatusEffectToAdd)
        {
            yield break;
        }

        if (fireTriggersData == null)
        {
            yield break;        
        }
        
        // Every instance sees the same queued trigger, and the tracking id keeps each one from
        // applying another's bonus. Example: instances with ids 1 and 2 both receive a trigger
        // whose paramInt2 is 2; only instance 2 adds stacks.
        if (fireTriggersData.paramInt2 != thisInstTrackingId)
        {
            yield break;
        }
        
        addStatusEffectParams.fromRoomModifier = true;
        affectedCharacter.AddStatusEffect(fireTriggersData.paramString, fireTriggersData.paramInt, addStatusEffectParams);
    }
}
