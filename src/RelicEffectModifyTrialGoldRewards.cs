/*
 * Scales trial gold rewards by a percentage read from the integer parameter.
 */
using UnityEngine;

public class RelicEffectModifyTrialGoldRewards : RelicEffectBase, IRelicEffectModifyTrialGoldRewards, IRelicEffect
{
    private int goldPercent;

    public int GetModifiedGoldAmount(int goldAmount)
    {
        // The bonus is truncated toward zero. 150 gold at 20% gives 150 + 30 = 180, and 15 gold at
        // 10% gives 15 + (int)1.5 = 16. A value of -50 halves the amount.
        return goldAmount + (int) (goldAmount * goldPercent / 100f);
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Additional Gold Percent", "", null, false)
        };
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        goldPercent = relicEffectData.GetParamInt();
    }
}
