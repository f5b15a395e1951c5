/*
 * Adds one random card from a configured pool to the hand at each turn-phase timing trigger,
 * limited to cards linked to the run's main or sub class. The random pick tests candidates in
 * shuffled order and stops at the first eligible card. The apply step then waits until the card
 * piles report a change, or until adding the card fails. GetAllPossibleCardsGivenByRelic lists
 * every eligible pool card in pool order, for display.
 */
using LansaLix;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectAddPrecachedBattleCardToHand : RelicEffectAddCardBase, ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect, IRelicGiveCardsEffect {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        PropDescriptions propDescriptions = new PropDescriptions();
        string fieldName = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardPool);
        PropDescription propDescription = new PropDescription("Card Pool", "Randomly choose one of the primary or allied clan cards in this pool.");
        propDescriptions[fieldName] = propDescription;
        return propDescriptions;
    }

    public List<CardData> GetAllPossibleCardsGivenByRelic(SaveManager saveManager) {
        // The list comes from a pool and goes back when the using block ends, so the result is
        // copied into a new list before returning.
        using (GenericPools.GetList(out List<CardData> cardList)) {
            if (cardPool != null) {
                ClassData mainClass = saveManager.GetMainClass();
                ClassData subClass = saveManager.GetSubClass();
                for (int i = 0; i < cardPool.GetNumCards(); i++) {
                    CardData cardAtIndex = cardPool.GetCardAtIndex(i);
                    if (IsPossibleCard(cardAtIndex, mainClass, subClass)) {
                        cardList.Add(cardAtIndex);
                    }
                }
            }
            return new List<CardData>(cardList);
        }
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
        // Always true, so the apply step runs at every trigger of this timing.
        return true;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
        CardData randomCardFromPlayerClans = GetRandomCardFromPlayerClans(coreGameManagers.GetSaveManager());
        if (randomCardFromPlayerClans != null) {
            CardManager cardManager = coreGameManagers.GetCardManager();
            bool pileUpdated = false;
			// The one-shot listener is registered before the add call so a pile change raised
			// during the add still sets the flag.
			cardManager.cardPilesChangedSignal.AddOnce(_ => pileUpdated = true);
            if (cardManager.AddNewCard(randomCardFromPlayerClans, CardPile.HandPile, true, false) == null)
            {
                // Without this, a failed add would raise no pile change and the wait below would
                // never end.
                pileUpdated = true; // Card failed to add
            }

			yield return new WaitUntil(() => pileUpdated);
        } else {
            LansaLix.Logging.Log.Warning(LansaLix.Logging.LogGroups.Gameplay, "RelicEffectAddRandomBattleCardToHand didn't find a random card in pool");
        }
    }

    private CardData GetRandomCardFromPlayerClans(SaveManager saveManager) {
        if (cardPool == null) {
            return null;
        }
        ClassData mainClass = saveManager.GetMainClass();
        ClassData subClass = saveManager.GetSubClass();
        using (GenericPools.GetList(out List<CardData> cardList)) {
            cardPool.GetAllChoices(cardList);
            for (int i = 0; i < cardList.Count; i++) {
                // Partial shuffle: at step i an index from i to the end is drawn, so each card is
                // tested at most once and every eligible card has an equal chance. With cards
                // [A,B,C] and only C eligible, drawing A first swaps it to the front and later
                // draws come from B and C.
                int num = RandomManager.Range(i, cardList.Count, RngId.Battle);
                if (IsPossibleCard(cardList[num], mainClass, subClass)) {
                    return cardList[num];
                }
                // A rejected card is moved into slot i, which later draws no longer reach.
                cardList.SwapValues(i, num);
            }
            // Reached only when no card in the pool matches either class.
            return null;
        }
    }

    /// <summary>
    /// A card qualifies when its linked class is the main class or the subclass.
    /// </summary>
    private static bool IsPossibleCard(CardData cardData, ClassData mainClass, ClassData subClass) {
        ClassData linkedClass = cardData.GetLinkedClass();
        if (linkedClass != mainClass) {
            return linkedClass == subClass;
        }
        return true;
    }
}
