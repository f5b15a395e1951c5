/*
 * At the start of a run, adds the configured relic to the save if one is set. The same relic is
 * reported for tooltips.
 */
using LansaLix;

public sealed class RelicEffectAddRelicStartOfRun : RelicEffectBase, ITurnPhaseStartOfRunRelicEffect, IRelicGeneratingRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamRelic)] = new PropDescription("Starting Relic"),
        };
    }

    public void ApplyEffect(RelicEffectParams relicEffectParams)
    {
        RelicData paramRelic = _srcRelicEffectData.GetParamRelic();
        // An unset relic parameter skips the add rather than passing null on.
        if (paramRelic != null)
        {
            relicEffectParams.saveManager.AddRelic(paramRelic);
        }
    }
    
    public RelicData GetGeneratedRelicDataForTooltip()
    {
        return _srcRelicEffectData.GetParamRelic();
    }
}
