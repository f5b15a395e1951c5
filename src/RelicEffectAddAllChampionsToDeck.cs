/*
 * Relic effect with every inspector field hidden and no behavior beyond RelicEffectBase.
 */
using UnityEngine;

public sealed class RelicEffectAddAllChampionsToDeck : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
