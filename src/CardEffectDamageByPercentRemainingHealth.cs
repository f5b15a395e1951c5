/*
 * Damages each target by a configured percentage of that target's current HP, rounded up or down.
 * Setup reads the percentage and the rounding flag into fields once. ApplyEffect then uses those
 * values for every target in turn, waiting for each damage coroutine to finish before moving on.
 * TestEffect only requires at least one target.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Damage")]
public sealed class CardEffectDamageByPercentRemainingHealth : CardEffectBase
{
    private int damageByPercent;
    private bool roundUp;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Damage By Percent", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange),
                new PropDescription("Use Range For Damage By Percent", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt),
                new PropDescription("Min Damage By Percent", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt),
                new PropDescription("Max Damage By Percent", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier),
                new PropDescription("Range Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Round Up", "")
            }
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);

        // The percentage comes from the single int or from the min/max range, depending on the
        // inspector fields. It is stored on the instance, so every later ApplyEffect reuses it
        // until Setup runs again.
        this.damageByPercent = cardEffectState.GetIntInRange();
        this.roundUp = cardEffectState.GetParamBool();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return (cardEffectParams.targets.Count > 0);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (CharacterState character in cardEffectParams.targets)
        {
            // Dividing by 100f keeps the math in float. For example, 25 percent of 10 HP gives
            // 2.5. The base is the target's HP at the moment of the hit.
            float damageAmount = (this.damageByPercent / 100f) * character.GetHP();
            // With the 2.5 example, rounding up gives 3 and rounding down gives 2. Rounding down
            // can reach 0 on low HP: 25 percent of 3 HP is 0.75, which floors to 0.
            int damageAmountCeilOrFloor = this.roundUp ? Mathf.CeilToInt(damageAmount) : Mathf.FloorToInt(damageAmount);
            // The yield waits for this hit to resolve before the next target's HP is read.
            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(damageAmountCeilOrFloor, character, new CombatManager.ApplyDamageToTargetParameters
            {
                appliedVfx = cardEffectState.GetAppliedVFX(),
                appliedVfxId = cardEffectParams.appliedVfxId
            });
        }
    }
}
