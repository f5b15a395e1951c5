/*
 * Rewrites a draft class-type bit mask. When the input shares any bit with the configured replace
 * mask, those bits are cleared and the override mask is set in their place; otherwise the input is
 * returned unchanged.
 */
using System;

public sealed class RelicEffectOverrideCardDraftClassType : RelicEffectBase, IOverrideDraftClassTypeRelicEffect
{
    /// <summary>
    /// Values are distinct powers of two so that they combine as flags; the inspector uses this
    /// enum to show the choices for both integer parameters.
    /// </summary>
    public enum ClassTypeWrapper : int
    {
        MainClass = 1,
        SubClass = 2,
        NonClass = 4
    }

    private int classTypeReplace;
    private int classTypeOverride;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Replace Type", "", typeof(ClassTypeWrapper)) },
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2), new PropDescription("Override With Type", "", typeof(ClassTypeWrapper)) }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        classTypeReplace = relicEffectData.GetParamInt();
        classTypeOverride = relicEffectData.GetParamInt2();
    }

    public RunState.ClassType ApplyClassTypeOverride(RunState.ClassType classType)
    {
        int i = (int)classType;
        // Example: input 3 with replace 2 and override 4 gives 3 & 2 = 2, which is nonzero. Then 3
        // & ~2 = 1, and 1 | 4 = 5.
        if ((i & classTypeReplace) != 0)
        {
            i &= ~classTypeReplace;
            i |= classTypeOverride;
        }
        return (RunState.ClassType)i;
    }
}
