/*
 * Relic effect that, after the player's draw at turn start, puts a champion card into a hand that
 * is below hand size and holds no champion. TestEffectTurnPhaseTiming picks the champion and
 * stores it in championToAdd. ApplyEffectTurnPhaseTiming then adds that stored pick with its
 * upgrades, so the test must run first in the same phase. Champions already in the saved deck are
 * excluded, and the remaining choice is random using the battle RNG.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectAddChampionCardToHand : RelicEffectBase, ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect, IRelicGiveCardsEffect
{
    private RandomChampionPool cardPool;

    /// <summary>
    /// Written by the test and read by the apply step; null means there is nothing to add.
    /// </summary>
    private RandomChampionPool.GrantedChampionInfo championToAdd;
    
    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions()
    {
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamRandomChampionPool), new PropDescription("Champion Card Pool")
        }
    };

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        cardPool = relicEffectData.GetParamRandomChampionPool();
    }

    /// <summary>
    /// Logs an error and returns an empty list when no pool was set.
    /// </summary>
    public List<CardData> GetAllPossibleCardsGivenByRelic(SaveManager saveManager)
    {
        if (cardPool != null)
        {
            return cardPool.GetAllUniqueCards();
        }
        
        Log.Error(LogGroups.Engine, $"[RelicEffectAddChampionCardToHand] Internal initialization error, cardPool field is (null)");
        return new List<CardData>();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Reset on every test so a pick from an earlier turn never carries over.
        championToAdd = null;
        
        // Check if below hand size & no champion currently in hand
        if (coreGameManagers.GetCardManager().GetBelowHandSize() == true && !DoesHandHaveChampion(coreGameManagers.GetCardManager()))
        {
            championToAdd = GetChampionToAdd(coreGameManagers.GetSaveManager());
        }
        return championToAdd != null;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (championToAdd != null)
        {
            var cardManager = coreGameManagers.GetCardManager();
            
            bool pileUpdated = false;
            // Subscribed before AddNewCard, so the pile change that call signals sets the flag.
            cardManager.cardPilesChangedSignal.AddOnce((_) => pileUpdated = true);

            var addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo();
            // Every upgrade listed for the chosen champion is passed along with the card.
            foreach (CardUpgradeData upgrade in championToAdd.upgrades)
            {
                addCardUpgradingInfo.upgradeDatas.Add(upgrade);
            }
            
            var cardState = cardManager.AddNewCard(championToAdd.championCard, CardPile.HandPile, true, false, addCardUpgradingInfo);
            if (cardState == null)
            {
                pileUpdated = true; // no card was added, so do not wait for a pile change
            }
            // Resumes once the pile change is signalled, or at once if no card was added.
            yield return new WaitUntil(() => pileUpdated);
        }
    }

    private bool DoesHandHaveChampion(CardManager cardManager)
    {
        foreach (CardState cardState in cardManager.GetHand())
        {
            if (cardState.IsChampionCard())
            {
                return true;
            }
        }
        return false;
    }

    private List<CardData> GetCurrentChampionCards(SaveManager saveManager)
    {
        List<CardData> championCards = new List<CardData>();
        
        foreach (CardState cardState in saveManager.GetDeckState())
        {
            if (cardState.IsChampionCard())
            {
                // Deck entries are matched back to CardData by id, and ids with no data are
                // skipped.
                CardData cardData = saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
                
                if (cardData != null)
                {
                    championCards.Add(cardData);
                }
            }
        }

        return championCards;
    }

    private RandomChampionPool.GrantedChampionInfo GetChampionToAdd(SaveManager saveManager)
    {
        if (cardPool == null)
        {
            return null;
        }
        
        var championPool = cardPool.GetAllChampions();

        foreach (CardData championCard in GetCurrentChampionCards(saveManager))
        {
            // Drops every pool entry whose champion card is already in the deck; for example, a
            // pool of A, B, C with A in the deck leaves B and C.
            championPool.RemoveAll((championInfo) => championInfo.championCard == championCard);
        }

        // When nothing remains, null is returned and the test reports false.
        if (championPool.Count > 0)
        {
            championPool.Shuffle(RngId.Battle);
            return championPool[0];
        }

        return null;
    }
}
