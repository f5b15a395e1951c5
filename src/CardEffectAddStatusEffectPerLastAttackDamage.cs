/*
 * Adds the configured status to each target, with the count taken from the last attack damage
 * recorded by CardStatistics and divided by ParamInt. ParamBool2 is labelled "Ignore Dualism" in
 * the inspector, and its inverse is passed to AddStatusEffect. A pooled AddStatusEffectParams is
 * filled once from the effect state and params and shared by every target.
 */
using System.Collections;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectPerLastAttackDamage : CardEffectAddStatusEffect
{
    /// <summary>
    /// Only the tracked value is set; no other fields of this stat query are filled in this class.
    /// </summary>
    private CardStatistics.StatValueData statValueData = new CardStatistics.StatValueData()
    {
        trackedValue = CardStatistics.TrackedValueType.LastAttackDamageDealt,
    };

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

        // A divisor of 0 is replaced by 1, so the division below never divides by zero.
        int divisor = cardEffectState.GetParamInt() != 0 ? cardEffectState.GetParamInt() : 1;
        // Integer division truncates: 25 damage with a divisor of 10 gives 2 stacks, and 9 damage
        // gives 0.
        int attackValue = coreGameManagers.GetCardStatistics().GetStatValue(statValueData) / divisor;

        // The flag means "ignore", so it is passed inverted: true here sends false to
        // AddStatusEffect.
        bool dualism = cardEffectState.GetParamBool2();

        using (LansaLix.GenericPools.Get(out CharacterState.AddStatusEffectParams addParams))
        {
            // The params are filled once and then reused for every target in the loop.
            addParams.ApplyEffectParams(cardEffectState, cardEffectParams);

            foreach (CharacterState target in cardEffectParams.targets)
            {
                target.AddStatusEffect(statusEffectStackData.statusId, attackValue,
                    addParams,cardEffectParams.selfTarget, true,
                    cardEffectParams.isFromHiddenTrigger, !dualism, false, false );
            }
        }
    }
}
