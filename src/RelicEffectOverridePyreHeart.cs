/*
 * Reads a replacement pyre heart from the first entry of the relic effect's character list at
 * Initialize. TryGetCharacterData reports that character, or returns false with a null value when
 * the list was empty.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectOverridePyreHeart : RelicEffectBase
{
    private CharacterData _pyreHeartCharacterData;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacters), new PropDescription("Replacement pyre heart", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        List<CharacterData> paramCharacters = relicEffectData.GetParamCharacters();
        // Only the first character counts, and the Count check keeps an empty list from throwing.
        _pyreHeartCharacterData = paramCharacters.Count > 0 ? paramCharacters[0] : null;
    }

    public bool TryGetCharacterData(out CharacterData value)
    {
        bool hasValue = _pyreHeartCharacterData != null;
        value = _pyreHeartCharacterData;
        return hasValue;
    }
}
