/*
 * Sets every target's health to the fixed ParamInt value and passes each target's current maximum
 * HP along with it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix;

public class CardEffectSetHealth : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Health", "") }
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var health = cardEffectState.GetParamInt();
        // An empty target list changes nothing.
        foreach (var target in cardEffectParams.targets)
        {
            target.SetHealth(health, target.GetMaxHP());
        }
        yield break;
    }
}
