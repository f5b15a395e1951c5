/*
 * Adds the configured status to each target, with the count set to the self target's attack damage
 * divided by ParamInt. A missing self target counts as 0 attack. ParamBool2, labelled "Ignore
 * Dualism", is passed to AddStatusEffect inverted, together with a pooled AddStatusEffectParams
 * shared by all targets.
 */
using System.Collections;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectPerSelfAttack : CardEffectAddStatusEffect
{
    private int buffAmount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions result = new PropDescriptions();

        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)]
            = new PropDescription("Statuses");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2)]
            = new PropDescription("Ignore Dualism");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)]
            = new PropDescription("Divisor", "How much to divide the attack value by before applying the status effect.");

        return result;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        //use params optained with triggering
        StatusEffectStackData statusEffectStackData = GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(),
            cardEffectState, cardEffectParams.targets, cardEffectParams.selfTarget,
            coreGameManagers, false);

        // If no status resolves, the coroutine ends without changing any target.
        if (statusEffectStackData == null)
        {
            yield break;
        }

        // True means dualism is ignored, which is why the call below passes its inverse.
        bool dualism = cardEffectState.GetParamBool2();
        // A divisor of 0 becomes 1, so the division never divides by zero.
        int divisor = cardEffectState.GetParamInt() != 0 ? cardEffectState.GetParamInt() : 1;
        // Integer division truncates: 13 attack with a divisor of 4 gives 3 stacks, and a null
        // self target gives 0.
        int attackValue = (cardEffectParams.selfTarget?.GetAttackDamage() ?? 0)/divisor;

        using (LansaLix.GenericPools.Get(out CharacterState.AddStatusEffectParams addParams))
        {
            // The params are filled once and then reused for every target.
            addParams.ApplyEffectParams(cardEffectState, cardEffectParams);

            foreach (CharacterState target in cardEffectParams.targets)
            {
                // Null is passed where the sibling effects pass the self target, so these
                // additions carry no source character.
                target.AddStatusEffect(statusEffectStackData.statusId, attackValue,
                    addParams, null, true, cardEffectParams.isFromHiddenTrigger,
                    !dualism, false, false);
            }
        }
    }
}
