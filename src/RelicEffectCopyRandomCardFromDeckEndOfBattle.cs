/*
 * At the end of a battle, picks one random card from the saved deck and adds a permanent copy of
 * it to the run through RelicEffectCardDuplicator. Initialize reads the optional card filter once.
 * ApplyEffectEndOfBattle narrows the deck with that filter, draws an index from the Rewards random
 * stream and copies the chosen card.
 */
using LansaLix;
using UnityEngine;
using Log = LansaLix.Logging.Log;
using LogGroups = LansaLix.Logging.LogGroups;

public sealed class RelicEffectCopyRandomCardFromDeckEndOfBattle : RelicEffectBase, ITurnPhaseEndOfBattleRelicEffect
{
    /// <summary>
    /// Null means no filter was configured, and then every deck card is a candidate.
    /// </summary>
    CardUpgradeMaskData _cardFilter = null;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilter)] = new PropDescription(name: "Card Filter");
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);

        _cardFilter = relicEffectData.GetParamCardFilter();
    }

    public void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        AllGameData gameData = saveManager.GetAllGameData();

        var deck = saveManager.GetDeckState();

        // Pool the lists so we don't create garbage every time.  
        using (GenericPools.GetList<CardState>(out var validCards))
        {
            // Reserves room for the whole deck up front, which is the most the filtered list can
            // hold.
            validCards.EnsureCapacity(deck.Count);

            if (_cardFilter != null)
            {
                foreach (CardState cardState in deck)
                {
                    if (_cardFilter.FilterCard(cardState, relicManager))
                    {
                        validCards.Add(cardState);
                    }
                }
            }
            else
            {
                validCards.AddRange(deck);
            }
            
            // Returns false for an empty candidate list, such as an empty deck or a filter that
            // matches nothing, and then no card is copied.
            if (validCards.TryGetRandomIndex(RngId.Rewards, out int index))
            {
                CardState randomCard = validCards[index];
                // Passes an empty callback, so this relic does no extra handling of the copied
                // card.
                RelicEffectCardDuplicator.CopyExistingCardPermanently(saveManager, gameData, randomCard, (cardState) => {});
            }
        }
    }
}
