using System.Collections.Generic;

/// <summary>
/// Keeps the character list from the relic effect data and offers its first entry for tooltip
/// display.
/// </summary>
public sealed class RelicEffectOnlyTooltips : RelicEffectBase, ICharacterGeneratingRelicEffect
{
    private List<CharacterData> paramCharacters;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacters), new PropDescription("Tooltip Character", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        paramCharacters = relicEffectData.GetParamCharacters();
    }

    public CharacterData GetGeneratedCharacterDataForTooltip()
    {
        // Index 0 is the first listed character; later entries in the list are not used here.
        return paramCharacters.GetValueOrDefault(0);
    }
}
