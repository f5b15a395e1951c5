/*
 * Holds one character substitution, read from the relic effect data at Initialize, and exposes it
 * in two ways. TryGetSubstitution asks it for a replacement for a given character.
 * CollectCharacterSubstitutions adds it to a collection the caller supplies. Both treat a missing
 * substitution as no substitution.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectOnSpawnHeroSubstitution : RelicEffectBase
{
    private CharacterSubstitution _characterSubstitution;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubstitution), new PropDescription("Substitution", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _characterSubstitution = relicEffectData.GetParamCharacterSubstitution();
    }

    public bool TryGetSubstitution(CharacterData characterToSubstitute, out CharacterData value)
    {
        // The out value is set first so that it is assigned even when no substitution was
        // configured.
        value = null;
        // With a null substitution the null-conditional call yields null, which the ?? turns into
        // false.
        return _characterSubstitution?.TryGetSubstitution(characterToSubstitute, out value) ?? false;
    }

    public override void CollectCharacterSubstitutions(ICollection<CharacterSubstitution> collected)
    {        
        // Skipping null means the caller's collection only ever receives real substitutions.
        if (_characterSubstitution != null)
        {
            collected.Add(_characterSubstitution);
        }
    }
}
