/// <summary>
/// Additive balance rule that changes how many characters each floor holds by the int parameter. A
/// positive change also advances an unlock-tracking counter.
/// </summary>
public sealed class RelicEffectChangeFloorCapacity : RelicEffectBase, IBalanceEditingRelicEffect
{
    public MutableRules.Type Type => MutableRules.Type.Additive;
    public MutableRules.Condition Condition => MutableRules.Condition.AdditionalCharactersPerFloor;
    public float Value { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions {
            [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] = new PropDescription ("Additional Floor Capacity")
            };
        return propDescriptions;
    }

    public override void RegisterUpdateTrackedValuesForUnlocks(RelicState relicState, SaveManager saveManager)
    {
        // Base registration runs first, whatever Value is.
        base.RegisterUpdateTrackedValuesForUnlocks(relicState, saveManager);
        // Only a capacity increase counts toward the unlock tracking; zero or negative values
        // record nothing. The increase applies to each of the three floors.
        if (saveManager != null && this.Value > 0)
        {
            saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.RoomCapacityIncreasedAfterCrewUnlocked, 3 * (int)this.Value);
        }
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // The int parameter is kept as a float Value. For example, 2 adds 2 to
        // AdditionalCharactersPerFloor and adds 3 * 2 = 6 to the unlock counter.
        Value = relicEffectData.GetParamInt();
    }
}
