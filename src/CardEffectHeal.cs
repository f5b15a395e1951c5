/*
 * Heals each target by an amount rolled from the effect state, and serves as the base class for
 * the other heal effects, which reuse GetHealAmount. When the healer is a sacrifice character with
 * a sacrifice card, the amount is first passed through each trait of that card as if it were
 * damage, so traits that change damage also change this heal. TestEffect lets effects with no
 * target mode through and otherwise requires at least one target.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Damage")]
public class CardEffectHeal : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Heal Amount") }, 
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier") },
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // If there's no target mode then we always apply. This is for effects that have special code for applying
        // heals that aren't on targets (e.g. healing the train).
        if (cardEffectState.GetTargetMode() == TargetMode.None)
        {
            return true;
        }

        // When a target mode is set, an empty target list fails the test, so the effect cannot be
        // played with nothing to heal.
        return cardEffectParams.targets.Count > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        int healAmount = GetHealAmount(cardEffectState);

        // Heal traits
        CharacterState healer = cardEffectParams.selfTarget;
        if (healer != null && healer.IsSacrifice && healer.SacrificeCard != null)
        {
            CardState sacrificeCard = healer.SacrificeCard;
            var traitStates = sacrificeCard.GetTraitStates();
            if (traitStates != null)
            {
                // The parameters object is built once and reused. Only its damage field is
                // refreshed before each trait.
                CardTraitState.ApplyingDamageParameters applyingDamageParameters = new CardTraitState.ApplyingDamageParameters
                {
                    damage = healAmount,
                    damageType = Damage.Type.Default,
                    attacker = healer,
                    damageSourceCard = sacrificeCard
                };

                foreach (var trait in traitStates)
                {
                    // Each trait receives the previous trait's result, so traits chain. For
                    // example, 5 passed through a trait that adds 2 and then one that doubles
                    // gives 14.
                    applyingDamageParameters.damage = healAmount;
                    healAmount = trait.OnApplyingDamage(applyingDamageParameters, coreGameManagers);
                }
            }
        }

        foreach (CharacterState target in cardEffectParams.targets)
        {
            // Every target receives the same amount, already adjusted by traits. The heals run one
            // after another because each is yielded.
            yield return target.ApplyHeal(healAmount, true, cardEffectParams.playedCard, cardEffectParams.sourceRelic);
        }
    }

    /// <summary>
    /// Protected so that subclasses roll the heal amount the same way as this class.
    /// </summary>
    protected int GetHealAmount(CardEffectState cardEffectState)
    {
        return cardEffectState.GetIntInRange();
    }
}
