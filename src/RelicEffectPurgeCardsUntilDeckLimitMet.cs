/*
 * Counts card purges made outside combat and turns that count into an additive bonus to starting
 * hand size, exposed through Value. Each out-of-combat purge adds one to a counter in the relic
 * persistent state. The in-combat hook does nothing. GetCardDrawCount divides the counter by the
 * purge threshold and caps the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectPurgeCardsUntilDeckLimitMet : RelicEffectBase, IOnPurgeRelicEffect, IBalanceEditingRelicEffect
{
    public MutableRules.Type Type => MutableRules.Type.Additive;

    public MutableRules.Condition Condition => MutableRules.Condition.ChangeStartingHandSize;

    /// <summary>
    /// Recomputed on every read through the global game managers, so it always reflects the latest
    /// saved purge count.
    /// </summary>
    public float Value => GetCardDrawCount(AllGameManagers.Instance.GetGameRunManagers());

    private int _purgeCountForBonus;
    private int _repeatBonusCount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Grant Bonus After Purge Count", "") },
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2), new PropDescription("Repeat Bonus Count", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _purgeCountForBonus = relicEffectData.GetParamInt();
        _repeatBonusCount = relicEffectData.GetParamInt2();
    }

    public IEnumerator OnCardPurgedInCombat(CardPurgedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Ends at once, so purges during combat are never counted.
        yield break;
    }

    public IEnumerator OnCardPurgedNotInCombat(CardPurgedRelicEffectParams relicEffectParams, RelicManager relicManager)
    {
        SaveManager saveManager = AllGameManagers.Instance.GetSaveManager();
        OnCardPurgedImpl(saveManager);
        yield break;
    }

    private void OnCardPurgedImpl(SaveManager saveManager)
    {
        RelicPersistentState relicPersistentState = saveManager.GetRelicPersistentState();
        // A read-increment-write on the persistent state, so each call adds exactly one purge.
        int countCardPurgesThisRun = relicPersistentState.GetCountCardPurgesThisRun() + 1;
        relicPersistentState.SetCountCardPurgesThisRun(countCardPurgesThisRun);
    }

    private int GetCardDrawCount(IGameRunManagers gameRunManagers)
    {
        RelicPersistentState relicPersistentState = gameRunManagers.GetSaveManager().GetRelicPersistentState();
        int countCardPurgesThisRun = relicPersistentState.GetCountCardPurgesThisRun();
        int number = 0;
        // A threshold of zero or less yields 0, which also avoids dividing by zero.
        if (_purgeCountForBonus > 0)
        {
            // Integer division floors, and the cap is the repeat count plus one. Example:
            // threshold 3, repeat 2 and 7 purges give 7 / 3 = 2. With 12 purges, 12 / 3 = 4 is
            // capped to 3.
            number = Math.Clamp(countCardPurgesThisRun / _purgeCountForBonus, 0, _repeatBonusCount + 1);
        }

        return number;
    }
}
