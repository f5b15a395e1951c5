/*
 * Gives the configured status effect stacks to each other living character that spawns in the
 * room; the modifier's own spawn adds nothing.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RoomStateStatusEffectOnSpawnModifier : RoomStateModifierBase, IRoomStateSpawnModifier
{
    private List<StatusEffectStackData> statusEffects = new List<StatusEffectStackData>();

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        foreach (StatusEffectStackData statusEffectStack in roomModifierData.GetParamStatusEffects())
        {
            // Each entry is stored as a new object, so changes to the room data's entries after
            // Initialize don't alter what is applied.
            StatusEffectStackData localStackCopy = new StatusEffectStackData();
            localStackCopy.statusId = statusEffectStack.statusId;
            localStackCopy.count = statusEffectStack.count;
            statusEffects.Add(localStackCopy);
        }
    }

    public IEnumerator OnThisCharacterSpawned(CharacterState spawnedChar, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public IEnumerator OnOtherCharacterSpawned(CharacterState spawnedChar, ICoreGameManagers coreGameManagers)
    {
        // Characters that are not alive when spawned receive no effects.
        if (!spawnedChar.IsAlive)
            yield break;
        
        foreach (var statusEffectEntry in statusEffects)
        {
            spawnedChar.AddStatusEffect(statusEffectEntry.statusId, statusEffectEntry.count);
        }
    }
}
