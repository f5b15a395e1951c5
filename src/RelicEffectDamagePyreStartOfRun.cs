/*
 * At the start of a run, lowers tower HP by a flat amount or, when the bool param is set, by that
 * percentage of the current tower HP.
 */
using UnityEngine;

public class RelicEffectDamagePyreStartOfRun : RelicEffectBase, ITurnPhaseStartOfRunRelicEffect, IRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
            {
                { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Damage Amount") },
                { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Percent") }
            };
    }

    public void ApplyEffect(RelicEffectParams relicEffectParams)
    {
        bool isPercent = _srcRelicEffectData.GetParamBool();
        int damageAmount = _srcRelicEffectData.GetParamInt();
        if (isPercent)
        {
            // The integer product is taken before the float division. For example, with HP 55 and
            // a param of 10: 550 / 100 = 5.5, which floors to 5.
            damageAmount = Mathf.FloorToInt(relicEffectParams.saveManager.GetTowerHP() * damageAmount / 100.0f);
        }
        // Negated so that a positive param reduces HP.
        relicEffectParams.saveManager.AdjustTowerHP(-damageAmount);
    }
}
