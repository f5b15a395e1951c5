/*
 * Raises starting hand size by a configured amount when tower HP equals max tower HP. The check
 * runs at start of battle and at the player-turn timing. Both tests refresh Value and return
 * false, and both apply methods are empty. Value is the effect's only output.
 */
using LansaLix;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectAdditionalDrawOnTowerFullHealth
  : RelicEffectBase, IBalanceEditingRelicEffect, IRelicEffect, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, ITurnPhaseStartOfBattleRelicEffect
{
    private int _numCardsToDraw;

    public MutableRules.Type Type { get { return MutableRules.Type.Additive; } }

    public MutableRules.Condition Condition { get { return MutableRules.Condition.ChangeStartingHandSize; } }

    public float Value { get; private set; }
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        string fieldName = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt);
        PropDescription propDescription = new PropDescription("Additional Cards to Draw");
        propDescriptions[fieldName] = propDescription;
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _numCardsToDraw = relicEffectData.GetParamInt();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        // Exact equality: with max HP 50, tower HP 49 gives no bonus.
        bool fullTowerHP = saveManager.GetTowerHP() == saveManager.GetMaxTowerHP();
        // Value stays as set here until the next test call.
        Value = fullTowerHP ? _numCardsToDraw : 0;
        return false;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        bool fullTowerHP = saveManager.GetTowerHP() == saveManager.GetMaxTowerHP();
        Value = fullTowerHP ? _numCardsToDraw : 0;
        return false;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
}
