/*
 * Adds a fixed number of forge points when a card grants some. It can also run in preview mode.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.Assertions;

public sealed class RelicEffectAdditionalForgePoints : RelicEffectBase, IRelicEffectModifyForgePoints
{
    int _additionalForgePoints;

    public override bool CanApplyInPreviewMode
    {
        get { return true; }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Additional Forge Points"),
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        _additionalForgePoints = relicEffectData.GetParamInt();
    }

    public int GetAdditionalForgePoints(int baseAmount, CardState cardStatePlayed)
    {
        // A card that grants no forge points gets no bonus: a base of 0 returns 0.
        if (baseAmount <= 0)
        {
            return 0;
        }

        // A zero or negative configured bonus returns 0, so this never lowers the total.
        if (_additionalForgePoints <= 0)
        {
            return 0;
        }

        return _additionalForgePoints;
    }
}
