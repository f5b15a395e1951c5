/// <summary>
/// Supplies a fixed integer, read from the int parameter, that the exhaust logic can read through
/// GetModifier. The value is not checked, so zero or negative amounts are returned as configured.
/// </summary>
public sealed class RelicEffectModifyPlayCountForExhaust : RelicEffectBase,
	IExhaustRelicEffect
{
	private int modifierAmount;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Play Count For Exhaust Modifier", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        modifierAmount = relicEffectData.GetParamInt();
	}

	// IExhaustRelicEffect
    public int GetModifier()
	{
		return modifierAmount;
	}
}
