/*
 * Holds one flag, read from the boolean parameter at initialization, that states whether this
 * relic forces the trial to be active; nothing in this class acts on it.
 */
using UnityEngine;

public sealed class RelicEffectModifyTrial : RelicEffectBase, IModifyTrialRelicEffect, IRelicEffect
{
    public bool ForceTrialActive { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Force Trial On", "", null, false)
        };
    }
    
	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
	    base.Initialize(relicState, relicData, relicEffectData);

		ForceTrialActive = relicEffectData.GetParamBool();
	}
}
