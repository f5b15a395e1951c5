/*
 * Heals each target and converts the part of the heal that would exceed max HP into lasting buffs.
 * The overheal is computed before the heal, from the old HP, the old max HP and the requested
 * amount. It then scales an attack buff, a max HP buff and each configured status effect. Targets
 * with heal immunity stacks are skipped entirely and receive neither the heal nor the buffs.
 */
using System.Collections;
using System;
using UnityEngine;

[SearchWindowPath("Damage")]
public sealed class CardEffectHealAndOverheal : CardEffectHeal
{
    public override bool CanRandomizeTargetMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Heal Amount") }, 
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects), new PropDescription("Overheal Status Effects") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt), new PropDescription("Overheal Bonus Attack Multiplier") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1), new PropDescription("Overheal Bonus Max Health Multiplier") },
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return cardEffectParams.targets.Count > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        int healAmount = GetHealAmount(cardEffectState);
        foreach (CharacterState target in cardEffectParams.targets)
        {
            if(target.GetStatusEffectStacks("heal immunity") > 0)
            {
                continue;
            }
            
            int oldHp = target.GetHP();
            int oldMaxHp = target.GetMaxHP();

            // Example: HP 18 of 20 with a heal of 5 gives 3 overheal. A heal that stays at or
            // under max gives 0, and no buffs are applied.
            int overhealAmount = Math.Max((oldHp + healAmount) - oldMaxHp, 0);

            yield return target.ApplyHeal(healAmount, true, cardEffectParams.playedCard);

            if(overhealAmount > 0)
            {
                // Example: 3 overheal with AdditionalParamInt 2 and AdditionalParamInt1 1 gives +6
                // attack and +3 max HP.
                int damageBuffAmount = overhealAmount * cardEffectState.GetAdditionalParamInt();
                int maxHpBuffAmount = overhealAmount * cardEffectState.GetAdditionalParamInt1();

                target.BuffDamage(damageBuffAmount);
                yield return target.BuffMaxHP(maxHpBuffAmount, true, null, true);

                foreach(StatusEffectStackData currentEffect in cardEffectState.GetParamStatusEffectStackData())
                {
                    // Each status effect's stack count is scaled by the overheal, with the self
                    // target as the source. For example, a count of 2 with 3 overheal adds 6
                    // stacks.
                    int overhealStatusEffectAmount = overhealAmount * currentEffect.count;
                    target.AddStatusEffect(currentEffect.statusId, overhealStatusEffectAmount, cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger);
                }
            }
        }
    }
}
