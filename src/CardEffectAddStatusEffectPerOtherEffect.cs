/*
 * Adds the first configured status to every target. The count is the total stacks of the second
 * status across the characters in the first target's room, multiplied by ParamInt. When ParamBool
 * is set, only characters that are also in the target list are counted. TestEffect checks for two
 * statuses and at least one target. ApplyEffect checks these again and also needs a room and
 * non-null status entries.
 */
using System.Collections;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectPerOtherEffect : CardEffectAddStatusEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions result = new PropDescriptions();

        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)]
            = new PropDescription("Two Status Effects", "First: Effect to add. Second: Effect to count. Add the first effect the count of the second effect * mult");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)]
            = new PropDescription("Multiplier", "Multiply the num stacks of the second effect");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)]
            = new PropDescription("Only Use Effects on Target", "When adding the effects together, don't consider the entire room, just the target.");

        return result;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Two entries are needed: index 0 is the status to add and index 1 is the status to count.
        if (cardEffectState.GetSourceCardEffectData().GetParamStatusEffects().Length < 2)
        {
            return false;
        }
        if (cardEffectParams.targets == null ||
           cardEffectParams.targets.Count == 0)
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
        if (cardEffectParams.targets == null || cardEffectParams.targets.Count == 0)
            yield break;

        // The room comes from the first target only, so characters are counted in that room alone.
        RoomState room = cardEffectParams.targets[0].GetCurrentRoom();
        if (room == null)
            yield break;

        StatusEffectStackData effectToCount = statuses[1];
        if (effectToCount == null)
            yield break;

        StatusEffectStackData effectToAdd = statuses[0];
        if (effectToAdd == null)
            yield break;

        // Unlike the divisor in the attack-based variants, 0 is not replaced here, so a multiplier
        // of 0 adds 0 stacks.
        int multiplier = cardEffectState.GetParamInt();
        bool onlyCountOnTarget = cardEffectState.GetParamBool();

        using (LansaLix.GenericPools.GetList(out System.Collections.Generic.List<CharacterState> roomAllies))
        {
            // Characters from both the Monsters and Heroes teams are gathered, so the count covers
            // both sides of the room.
            room.AddCharactersToList(roomAllies, Team.Type.Monsters | Team.Type.Heroes, false, true);
            // Example: three characters holding 2, 0 and 4 stacks give 6; with a multiplier of 3,
            // each target gets 18.
            int foundStacks = 0;
            foreach (CharacterState ally in roomAllies)
            {
                // Contains does a reference check against the target list, so a character counts
                // only if it is itself a target.
                if (onlyCountOnTarget && !cardEffectParams.targets.Contains(ally))
                    continue; // Don't consider effects on allies if we are only supposed to consider effects on the target.

                int foundAlly = ally.GetStatusEffectStacks(effectToCount.statusId);
                foundStacks += foundAlly;
            }
            using (LansaLix.GenericPools.Get(out CharacterState.AddStatusEffectParams addParams))
            {
                // The params are filled once and then shared by every target.
                addParams.ApplyEffectParams<CardEffectAddStatusEffectPerOtherEffect>(cardEffectState, cardEffectParams);
                // The amount is worked out once before this loop, so every target, walked from the
                // last to the first, gets the same count.
                for (int i = cardEffectParams.targets.Count - 1; i >= 0; --i)
                {
                    cardEffectParams.targets[i].AddStatusEffect(effectToAdd.statusId, foundStacks * multiplier,
                        addParams, cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger, true, false, false);
                }
            }
        }
    }
}
