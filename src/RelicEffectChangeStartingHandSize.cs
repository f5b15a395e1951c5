/*
 * Additive balance rule that changes the starting hand size by the int parameter read at
 * Initialize.
 */
using UnityEngine.Serialization;

public sealed class RelicEffectChangeStartingHandSize : RelicEffectBase, IBalanceEditingRelicEffect
{
    public MutableRules.Type Type => MutableRules.Type.Additive;
    public MutableRules.Condition Condition => MutableRules.Condition.ChangeStartingHandSize;
    public float Value { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = 
            new PropDescriptions {
            [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] = new PropDescription ("Increase Or Decrease To Starting Hand Size")
            };
        return propDescriptions;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // A negative parameter shrinks the hand. For example, -1 becomes Value -1.0, which is
        // added to ChangeStartingHandSize.
        Value = relicEffectData.GetParamInt();
    }
}
