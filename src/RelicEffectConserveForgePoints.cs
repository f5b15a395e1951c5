/*
 * Computes how many forge points are kept, using either a flat cap or a percentage of the current
 * points. Initialize clamps the stored value according to the mode. GetConservedForgePoints reads
 * the current forge points from the save manager each time it is called.
 */
using UnityEngine;

public sealed class RelicEffectConserveForgePoints : RelicEffectBase
{
    public enum ConserveMode
    {
        FlatMaxAmount,
        PercentOfCurrent,
    }

    private ConserveMode _conserveMode;
    private int _value;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Conserved Amount", "FlatMaxAmount - value used as cap\n\nPercentOfCurrent - value [0 - 100]%") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2), new PropDescription("ConserveMode", "", typeof(ConserveMode)) },
        };
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _conserveMode = (ConserveMode)relicEffectData.GetParamInt2();
        // In FlatMaxAmount mode, negatives become 0. Any other mode value is clamped to 0 to 100,
        // so 120 becomes 100.
        _value = _conserveMode == ConserveMode.FlatMaxAmount ? Mathf.Max(relicEffectData.GetParamInt(), 0) : (Mathf.Clamp(relicEffectData.GetParamInt(), 0,100));
    }

    public int GetConservedForgePoints(ICoreGameManagers coreGameManagers)
    {
        int availableForgePoints = coreGameManagers.GetSaveManager().GetForgePoints();
        // A mode value outside the two cases below leaves this at 0.
        int toReturnValue = 0;
        switch (_conserveMode)
        {
            case ConserveMode.FlatMaxAmount:
                // With a cap of 5, having 7 points keeps 5 and having 3 keeps 3.
                toReturnValue = Mathf.Min(availableForgePoints, _value);
                break;
            case ConserveMode.PercentOfCurrent:
                // Integer division rounds down: 7 points at 50 percent gives 350 / 100 = 3.
                toReturnValue = availableForgePoints * _value / 100;
                break;
        }
        
        return toReturnValue;
    }
}
