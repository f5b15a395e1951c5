/*
 * Adds to the tower's outgoing damage an amount that scales with the player's gold, never letting
 * the result fall below zero. It reports that the relic triggered only when asked to and when the
 * damage actually changed.
 */
using UnityEngine;

public sealed class RelicEffectTowerDamageDealtGoldScaling : RelicEffectBase, ITowerDamageDealtModifiedRelicEffect {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Gold Per Damage", "Pyre will add gold divided by this amount to its attack.") }
        };
    }

    public int ApplyModifiedDamageDealt( int previousDamage, RelicEffectParams relicEffectParams, bool notifyTriggered, CharacterState targetCharacter = null ) {
        // The bonus is added and then clamped at zero, e.g. a damage of 3 with a bonus of 2
        // becomes 5.
        int adjustedDamage = Mathf.Max(0, previousDamage + GetDamageIncreaseAmount(relicEffectParams));
        if (notifyTriggered && adjustedDamage != previousDamage) {
            NotifyRelicTriggered(relicEffectParams.relicManager, targetCharacter);
        }
        return adjustedDamage;
    }

    public override void Initialize( RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData ) {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        _relicEffectData = relicEffectData;
    }

    private int GetDamageIncreaseAmount(RelicEffectParams relicEffectParams) {
        // Before Initialize no data is stored, so no bonus is added.
        if (_relicEffectData == null) { return 0; }
        // Gold is divided by the configured amount with integer division, e.g. 250 gold at 100 per
        // point adds 2.
        return Mathf.FloorToInt(relicEffectParams.saveManager.GetGold() / _relicEffectData.GetParamInt());
    }

    private RelicEffectData _relicEffectData = null;
}
