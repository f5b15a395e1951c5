/*
 * Marker effect implementing IDisableShardsRelicEffect, with no parameters in the inspector.
 */
using UnityEngine;

public sealed class RelicEffectDisableShards : RelicEffectBase, IDisableShardsRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
