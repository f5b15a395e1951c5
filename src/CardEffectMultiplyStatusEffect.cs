/*
 * Multiplies one status effect's stacks on each target. It reuses the base add-status selection,
 * whose stack count serves as the multiplier. Before each target it rolls a percentage chance on
 * the battle random stream, then adds the difference between the multiplied and the current
 * stacks. A fresh add-params object is built for each target, recording the source relic, the
 * played card, whether the source team is Heroes, and this effect type.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectMultiplyStatusEffect : CardEffectAddStatusEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects), new PropDescription("Status Effect", "If more than one provided, chooses one of them at random")},
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseStatusEffectStackMultiplier), new PropDescription("Use Status Effect Stack Multiplier", "Multiply the number of stacks added by the number of this type of status effect the target already has.")},
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Chance To Apply Effect", "If 1-99, the chance to apply. If 0 or >= 100, always will apply")},
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Chance")},
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Chance To Apply Effect", "If 1-99, the chance to apply. If 0 or >= 100, always will apply")},
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Chance To Apply Effect", "If 1-99, the chance to apply. If 0 or >= 100, always will apply")},
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier")},
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // The base class picks the status and count; if it returns null, the coroutine ends
        // without touching any target.
        var statusEffectStackData = GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(), cardEffectState,
            cardEffectParams.targets, cardEffectParams.selfTarget, coreGameManagers);
        if (statusEffectStackData == null) yield break;
        
        var hundredPercent = 100;
        // A percentage chance, with 0 meaning always apply. Otherwise a target is skipped when the
        // roll from Range(0, 100) is at or above it, so with 30 only rolls below 30 apply.
        var willCardEffectApplyPercentage = cardEffectState.GetIntInRange();
        // The chance is rolled separately for each target. Targets are visited from last to first,
        // which fixes the order in which battle rolls are drawn.
        for (var i = cardEffectParams.targets.Count - 1; i >= 0; i--)
        {
            var target = cardEffectParams.targets[i];
            if (willCardEffectApplyPercentage != 0 &&
                RandomManager.Range(0, hundredPercent, RngId.Battle) >= willCardEffectApplyPercentage)
                continue;
            var statusEffectId = statusEffectStackData.statusId;
            // The selected count is used as the multiplier, not as an amount to add.
            var multiplyValue = statusEffectStackData.count;
            var stacksBefore = target.GetStatusEffectStacks(statusEffectId);
            // With 2 stacks and a multiplier of 3 the total is 6, so 4 are added. A target with no
            // stacks gives 0 and is skipped, so this never applies a status the target does not
            // already have.
            var newTotalStacks = stacksBefore * multiplyValue; // this does not guarantee an increase, so we'll check here
            if (newTotalStacks <= 0) continue;
            var stacksToAdd = newTotalStacks - stacksBefore;
            if (stacksToAdd <= 0) continue;
            var addStatusEffectParams = new CharacterState.AddStatusEffectParams
            {
                sourceRelicState = cardEffectParams.sourceRelic,
                sourceCardState = cardEffectParams.playedCard,
                sourceIsHero = cardEffectState.GetSourceTeamType() == Team.Type.Heroes,
                fromEffectType = typeof(CardEffectMultiplyStatusEffect),
            };

            target.AddStatusEffect(statusEffectId, stacksToAdd, addStatusEffectParams, isFromHiddenTrigger: cardEffectParams.isFromHiddenTrigger);
        }
    }
}
