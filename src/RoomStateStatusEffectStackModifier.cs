using System.Collections.Generic;

/// <summary>
/// This makes it so that the status increases on [statusId] get an additional [X paramInt]
/// Example:
/// statusGoldBonus paramInt add 3 :: gold bonus gets +3 status stacks instead of +1 because this room is +3
/// </summary>
public sealed class RoomStateStatusEffectStackModifier : RoomStateModifierBase, IRoomStateStatusEffectStackModifier
{
    private List<StatusEffectStackData> statusEffects = new List<StatusEffectStackData>();
    private int addStackCount = 0;
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);

        addStackCount = roomModifierData.GetParamInt();
        // The per-entry counts are copied but never read; only statusId matters for matching.
        foreach (StatusEffectStackData statusEffectStack in roomModifierData.GetParamStatusEffects())
        {
            StatusEffectStackData localStackCopy = new StatusEffectStackData();
            localStackCopy.statusId = statusEffectStack.statusId;
            localStackCopy.count = statusEffectStack.count;
            statusEffects.Add(localStackCopy);
        }
    }

    /// <summary>
    /// Returns the extra stack count for any status that is in the list, regardless of the count
    /// stored with each entry; unlisted statuses get 0.
    /// </summary>
    public int GetAdditionalStatusEffectStacks(CharacterState affectedCharacter, string statusId, ICoreGameManagers coreGameManagers)
    {
        foreach (var currentEntry in statusEffects)
        {
            if (currentEntry.statusId == statusId)
            {
                return addStackCount;
            }
        }

        return 0;
    }
}
