/*
 * Adds the first configured status to each living target. The count is the stacks of the second
 * status held by the character that activated the ability, multiplied by ParamInt. TestEffect
 * checks for two statuses and at least one target. ApplyEffect also needs the activating
 * character, and it skips null, destroyed, and dead-and-unrevivable targets. A pooled
 * AddStatusEffectParams is filled once and shared by all targets.
 */
using System.Collections;
using System.Collections.Generic;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusToRoomScalingByCasterStatusCount : CardEffectAddStatusEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions result = new PropDescriptions();

        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)]
            = new PropDescription("Two Status Effects", "First: Effect to add. Second: Effect to count. Add the first effect the count of the second effect * mult");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)]
            = new PropDescription("Multiplier", "Multiply the num stacks of the second effect");

        return result;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Two entries are needed: index 0 is the status to add and index 1 is the status to count.
        if (cardEffectState.GetSourceCardEffectData().GetParamStatusEffects().Length < 2)
        {
            return false;
        }
        if (cardEffectParams.targets.Count == 0)
        {
            return false;
        }
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        StatusEffectStackData[] statuses = cardEffectState.GetSourceCardEffectData().GetParamStatusEffects();
        if (statuses.Length < 2)
            yield break;

        // Stacks are counted on the activating character only, not on the targets or the rest of
        // the room.
        StatusEffectStackData statusBeingCounted = statuses[1];
        // There is no default for 0, so a multiplier of 0 adds 0 stacks.
        int multiplier = cardEffectState.GetParamInt();

        StatusEffectStackData effectToAdd = statuses[0];
        // Without an activating character there is nothing to count, so no target changes.
        if (cardEffectParams.characterThatActivatedAbility == null)
        {
            yield break;
        }

        int bonusTotal = 0;

        // Example: an activator holding 4 stacks with a multiplier of 2 gives each living target
        // 8.
        bonusTotal = cardEffectParams.characterThatActivatedAbility.GetStatusEffectStacks(statusBeingCounted.statusId);

        using (LansaLix.GenericPools.Get(out CharacterState.AddStatusEffectParams addParams))
        {
            // The params are filled once and then reused for every target.
            addParams.ApplyEffectParams<CardEffectAddStatusToRoomScalingByCasterStatusCount>(cardEffectState, cardEffectParams);

            for (int i = cardEffectParams.targets.Count - 1; i >= 0; --i)
            {
                var target = cardEffectParams.targets[i];
                if (target == null)
                    continue;
                // Dead-and-unrevivable or destroyed targets are skipped and get nothing; the rest
                // all get the same amount.
                if (target.IsDeadAndUnrevivable || target.IsDestroyed)
                    continue;

                target.AddStatusEffect(effectToAdd.statusId, bonusTotal * multiplier,
                    addParams, cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger, true, false, false);
            }
        }
    }
}
