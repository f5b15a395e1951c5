/*
 * Adds a status to each target, with the count set to the missing HP (max minus current) of the
 * first target in the list. Nothing is added when the effect has no parent card. The buffAmount
 * field holds the computed amount and is rewritten on each pass through the loop.
 */
using System.Collections;
using System.Collections.Generic;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectPerMissingHp : CardEffectAddStatusEffect
{
    private int buffAmount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions result = new PropDescriptions();

        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)]
            = new PropDescription("Statuses");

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
        
        foreach (CharacterState target in cardEffectParams.targets)
        {
            // A null parent card skips every target, since this check is inside the loop.
            if (cardEffectState.GetParentCardState() != null)
            {
                // This always reads targets[0], not the loop's target, so every target gets the
                // first target's missing HP. Example: a first target at 30 of 50 HP gives 20
                // stacks to each target.
                var targetState = cardEffectParams.targets[0];
                int currentHP = targetState.GetHP();
                int maxHP = targetState.GetMaxHP();
                // A target at full HP gives 0.
                int missingHP = maxHP - currentHP;
               
                buffAmount = missingHP;

                target.AddStatusEffect(statusEffectStackData.statusId, buffAmount,
                    cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger);
            }
        }
    }
}
