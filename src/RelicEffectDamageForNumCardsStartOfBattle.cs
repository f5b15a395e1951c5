/*
 * At the start of battle, damages the player's tower for each card by which the deck falls short
 * of a configured threshold. Both the test and the apply compute the amount through
 * GetDamageAmount. That method reads both parameters from the source effect data on every call
 * rather than caching them in Initialize.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class RelicEffectDamageForNumCardsStartOfBattle : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num cards", "You will take damage for each card under this many cards in your deck at the start of battle.");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Damage amount", "You will take this much damage for each card under Num Cards in your deck at the start of battle.");
        return propDescriptions;
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return GetDamageAmount(coreGameManagers) > 0;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        PlayerManager playerManager = coreGameManagers.GetPlayerManager();

        int damageAmount = GetDamageAmount(coreGameManagers);
        // Rechecked here, so a zero amount neither notifies the relic manager nor changes tower
        // HP.
        if (damageAmount > 0)
        {
            NotifyRelicTriggered(relicManager);
            playerManager.AdjustTowerHP(-damageAmount);
        }

        yield break;
    }

    private int GetDamageAmount(ICoreGameManagers coreGameManagers)
    {
        int numCardsInDeck = coreGameManagers.GetCardManager().GetNumCardsInDeck();
        int threshold = SourceRelicEffectData.GetParamInt();
        int damagePerCard = SourceRelicEffectData.GetParamInt2();

        // Example: a threshold of 10, 7 cards and 3 damage per card give 3 * 3 = 9. With 12 cards,
        // the shortfall is clamped to 0 and no damage is dealt.
        return Math.Max(0, threshold - numCardsInDeck) * damagePerCard;
    }
}
