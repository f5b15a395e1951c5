/*
 * Adds a fixed amount of smelt ember on each smelt. It can also run in preview mode.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.Assertions;

public sealed class RelicEffectAdditionalSmeltEmber : RelicEffectBase, IRelicEffectModifySmeltEmber
{
    int _additionalSmeltEmber;

    public override bool CanApplyInPreviewMode
    {
        get { return true; }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Additional Smelt Ember"),
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        _additionalSmeltEmber = relicEffectData.GetParamInt();
    }

    public int GetAdditionalSmeltEmber(int baseAmount, CardState cardStateSmelted)
    {
        // A zero or negative configured amount returns 0, so the result is never negative.
        if (_additionalSmeltEmber <= 0)
        {
            return 0;
        }

        return _additionalSmeltEmber;
    }
}
