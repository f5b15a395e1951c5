/*
 * Holds a character substitution read from the effect data and exposes it for lookup and
 * collection; when none is configured, lookups report no match and nothing is collected.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectSubstituteTreasureUnitOnSpawn : RelicEffectBase {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubstitution), new PropDescription("Substitution", "") },
        };
    }

    public override void Initialize( RelicState relicState, RelicData relicData, RelicEffectData relicEffectData ) {
        base.Initialize(relicState, relicData, relicEffectData);
        _characterSubstitution = relicEffectData.GetParamCharacterSubstitution();
    }

    public bool TryGetSubstitution( CharacterData characterToSubstitute, out CharacterData value ) {
        value = null;
        // Without a substitution the null-conditional yields null, so the result falls back to
        // false and value stays null.
        return _characterSubstitution?.TryGetSubstitution( characterToSubstitute, out value ) ?? false;
    }

    public override void CollectCharacterSubstitutions( ICollection<CharacterSubstitution> collected ) {
        if ( _characterSubstitution != null ) {
            collected.Add( _characterSubstitution );
        }
    }

    private CharacterSubstitution _characterSubstitution;
}
