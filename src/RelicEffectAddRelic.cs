/*
 * When the holding relic is acquired and a save manager is present, adds the configured relic to
 * the save. The same relic is reported for tooltips.
 */
using LansaLix;

public sealed class RelicEffectAddRelic : RelicEffectBase, IRelicAcquireRelicEffect, IRelicGeneratingRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamRelic)] = new PropDescription("Relic"),
        };
    }

    public void OnRelicAcquired(RelicEffectParams relicEffectParams)
    {
        if (relicEffectParams.saveManager != null)
        {
            relicEffectParams.saveManager.AddRelic(_srcRelicEffectData.GetParamRelic());
        }
    }

    public void OnRelicRemoved(RelicEffectParams relicEffectParams)
    {
    }

    public RelicData GetGeneratedRelicDataForTooltip()
    {
        return _srcRelicEffectData.GetParamRelic();
    }
}
