/*
 * Relic effect run at the start of the player's turn, after the draw. The test step picks a random
 * card from the inherited card pool using the battle RNG. The apply step adds that card to the
 * hand with an optional temporary upgrade, then waits for the card piles to report a change. The
 * pick is stored in a field, so the test step must run before the apply step.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectAddBattleCardToHand : RelicEffectAddCardBase
    , ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect
    , ITurnPhaseTimingRelicEffect
{
    private CardData cardToAdd;
    private CardUpgradeData cardUpgradeData;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
             { RelicEffectFieldNames.ParamCardPool.GetFieldName(), new PropDescription("Card To Add", "Randomly choose one of the cards in this pool.")},
             { RelicEffectFieldNames.ParamCardUpgradeData.GetFieldName(), new PropDescription("Card Upgrade")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        cardToAdd = null;
        // With no pool the pick stays null and the apply step does nothing, although the test
        // still returns true.
        if (cardPool != null)
        {
            cardToAdd = cardPool.GetRandomChoice(RngId.Battle);
        }
        
        return true;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardToAdd != null)
        {
            CardManager cardManager = coreGameManagers.GetCardManager();

            bool pileUpdated = false;
            // Subscribed before the add, so a signal raised during AddNewCard is still caught.
            cardManager.cardPilesChangedSignal.AddOnce(_ => pileUpdated = true);

            var addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo();

            // The upgrade is optional, but the info object is always built so that the temporary
            // flag below is passed either way.
            if (cardUpgradeData != null)
            {
                addCardUpgradingInfo.upgradeDatas.Add(cardUpgradeData);
            }
            addCardUpgradingInfo.tempCardUpgrade = true; // mark as a temp upgrade, so that we don't get double upgraded at the end of battle

            addCardUpgradingInfo.upgradingCardSource = null;
            var resultAddedCard = cardManager.AddNewCard(cardToAdd, CardPile.HandPile, true, false, addCardUpgradingInfo, true);

            if (resultAddedCard == null)
            {
                // deck was full, just end
                pileUpdated = true;
            }

            // Waits over frames until either the signal has fired or the add has returned null.
            yield return new WaitUntil(() => pileUpdated);
        }
    }
}
