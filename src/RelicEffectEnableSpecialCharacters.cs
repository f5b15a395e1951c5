/// <summary>
/// Relic effect that only carries a SpecialCharacterType, read from its effect data on Initialize
/// after the base setup, and whose editor inspector describes just that one parameter.
/// </summary>
public sealed class RelicEffectEnableSpecialCharacters : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSpecialCharacterType)] = new PropDescription("Special Character Type")
        };
    }

    public SpecialCharacterType SpecialCharacterType { get; private set; }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        this.SpecialCharacterType = relicEffectData.GetParamSpecialCharacterType();
    }
}
