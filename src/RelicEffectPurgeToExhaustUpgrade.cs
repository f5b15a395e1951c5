using UnityEngine;

/// <summary>
/// Hides all inspector fields and adds nothing else to its base class.
/// </summary>
public class RelicEffectPurgeToExhaustUpgrade : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
