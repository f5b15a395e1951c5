/*
 * Marker effect that implements INoRespiteRelicEffect, has no parameters and hides every inspector
 * field.
 */
using UnityEngine;

public sealed class RelicEffectNoRespiteWaves : RelicEffectBase, INoRespiteRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
