/*
 * Raises pyre max HP and attack by configured amounts for each card in the deck, and lowers them
 * when the deck shrinks. The same update runs when a soul is attached and whenever the deck
 * changes. Each update applies only the difference from the last known deck size, then stores the
 * new size. A run-level flag in relic persistent state records that the bonus has been applied, so
 * a fresh instance starts from the current deck size instead of counting the whole deck again.
 */
using LansaLix;
using UnityEngine;

public sealed class RelicEffectAddPyreAttackAndHealthPerCardInDeck : RelicEffectBase, IDeckChangedRelicEffect, IAttachSoulRelicEffect
{
    private int _pyreAttackBonus;
    private int _pyreHealthBonus;
    
    /// <summary>
    /// Null until the first update; it holds the deck size the current bonus was last applied for.
    /// </summary>
    private int? _lastKnownCardCount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var propDescriptions = new PropDescriptions();

        var pyreAttackField = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt);
        var pyreAttackDescription = new PropDescription("Pyre Attack Bonus");
        propDescriptions[pyreAttackField] = pyreAttackDescription;

        var pyreHealthField = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2);
        var pyreHealthDescription = new PropDescription("Pyre Health Bonus");
        propDescriptions[pyreHealthField] = pyreHealthDescription;

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        
        _pyreAttackBonus = relicEffectData.GetParamInt();
        _pyreHealthBonus = relicEffectData.GetParamInt2();

        _lastKnownCardCount = null;
    }

    public void OnSoulAttached(SoulState soulState, bool playerInitiated, RelicManager relicManager, SaveManager saveManager) {
        ApplyChanges(saveManager);
    }

    public void OnSoulDetached(SoulState soulState, SaveManager saveManager)
    {
    }

    public void ApplyDeckChanged(RelicEffectParams relicEffectParams)
    {
        ApplyChanges(relicEffectParams.saveManager);
    }

    private void ApplyChanges(SaveManager saveManager)
    {
        // Nothing runs without pyre character data, and the baseline stays unset until a later
        // call.
        if (saveManager.GetActiveSavePyreCharacterData() == null)
        {
            return;
        }

        int currentCardCount = saveManager.GetDeckState().Count;

        if (!_lastKnownCardCount.HasValue)
        {
            // First update: if the run flag is not set, the baseline is 0 and the whole deck
            // counts. With 10 cards, health bonus 2 and attack bonus 1, max HP and HP rise by 20
            // and attack by 10.
            _lastKnownCardCount = saveManager.GetRelicPersistentState().HasHealthBuffPerCardInDeckBeenAppliedThisRun() ? currentCardCount : 0;
        }

        int deckDelta = currentCardCount - _lastKnownCardCount.Value;
        if (deckDelta != 0)
        {
            int healthDelta = deckDelta * _pyreHealthBonus;
            if (healthDelta != 0)
            {
                saveManager.AdjustTowerMaxHP(healthDelta);
                if (healthDelta > 0)
                {
                    // Current HP rises only on gains. If the deck drops from 10 to 9, max HP falls
                    // by 2 but current HP is not lowered here.
                    saveManager.AdjustTowerHP(healthDelta);
                }
                saveManager.RefreshMaxHP();
            }

            int attackDelta = deckDelta * _pyreAttackBonus;
            if (attackDelta != 0)
            {
                saveManager.AdjustPyreAttack(attackDelta);
                saveManager.RefreshPyreAttack();
            }
        }

        // Stored even when the delta is zero, so the next update measures from this size.
        _lastKnownCardCount = currentCardCount;
        saveManager.GetRelicPersistentState().SetHealthBuffPerCardInDeckBeenAppliedThisRun();
    }
}
