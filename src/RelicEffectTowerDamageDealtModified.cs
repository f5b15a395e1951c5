/*
 * Adds a fixed configured amount to the tower's outgoing damage, keeping the result at zero or
 * above, and reports the trigger when requested and the value changed.
 */
using UnityEngine;

/// <summary>
/// Relic giving class that adds a modifier to tower attacks.
/// </summary>
public sealed class RelicEffectTowerDamageDealtModified : RelicEffectBase, ITowerDamageDealtModifiedRelicEffect {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Damage Modifier", "Pyre will add this amount to the damage it's dealing.") }
        };
    }

    public int ApplyModifiedDamageDealt( int previousDamage, RelicEffectParams relicEffectParams, bool notifyTriggered, CharacterState targetCharacter = null ) {
        // With a modifier of -4, a previous damage of 3 becomes 0 rather than -1 because of the
        // clamp; a modifier of 2 turns 3 into 5.
        int adjustedDamage = _relicEffectData != null ? Mathf.Max(0, previousDamage + _relicEffectData.GetParamInt()) : 0;
        if (notifyTriggered && adjustedDamage != previousDamage) {
            NotifyRelicTriggered(relicEffectParams.relicManager, targetCharacter);
        }
        return adjustedDamage;
    }

    public override void Initialize( RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData ) {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        _relicEffectData = relicEffectData;
    }

    private RelicEffectData _relicEffectData;
}
