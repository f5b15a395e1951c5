/*
 * Adds energy for the player's next turn by an amount rolled from the effect state, passing it to
 * the combat manager. An amount of zero or less changes nothing. The effect is not allowed after
 * the boss dies and is not applied in preview mode.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Ember")]
public sealed class CardEffectGainEnergyNextTurn : CardEffectBase
{
    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Energy Amount", "Must be positive") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Energy Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Energy Amount", "Must be positive") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Energy Amount", "Must be positive") }, 
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier") },
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // The amount is rolled once per application, so every target and every use of the effect
        // in a single play share the same value.
        int addEnergyNextTurn = cardEffectState.GetIntInRange();
        if (addEnergyNextTurn > 0)
        {
            coreGameManagers.GetCombatManager().ModifyEnergyForNextTurn(addEnergyNextTurn);
        }

        yield break;
    }
}
