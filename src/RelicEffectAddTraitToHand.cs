/*
 * Adds temporary traits to cards of one configured card type, in two ways: to a single card as it
 * enters the hand, and to every card in hand at the start of the player's turn after drawing. Both
 * ways use TraitDataShouldBeApplied to decide, per trait and card, whether the trait is added, and
 * both notify the relic manager for each trait added. Initialize must run first, because it fills
 * the type and the trait lists. The card-modifier hook changes nothing, and the tooltip describes
 * only the first configured trait.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RelicEffectAddTraitToHand : RelicEffectBase, IOnCardAddedToHandRelicEffect, ICardModifierRelicEffect, ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect
{
    /// <summary>
    /// Editor labels for the four settings that Initialize later reads from the effect data.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions specificTraitParams = new PropDescriptions();
        specificTraitParams[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Card Type");
        specificTraitParams[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team");
        specificTraitParams[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits)] = new PropDescription("Traits");
        specificTraitParams[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ExcludedTraits)] = new PropDescription("Excluded Traits");
        return specificTraitParams;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // The trait lists may stay null; every reader checks for that before looping.
        _cardType = relicEffectData.GetParamCardType();
        _sourceTeam = relicEffectData.GetParamSourceTeam();
        _traits = relicEffectData.GetTraits();
        _excludedTraits = relicEffectData.GetExcludedTraits();
    }

    // IOnCardAddedToHandRelicEffect Interface
    public bool OnCardAdded(CardAddedToHandRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Reports to the caller whether at least one trait was added to the card.
        var modified = false;
        
        if (_traits != null)
        {
            var cardState = relicEffectParams.cardState;
            // Check each trait.
            foreach(var traitData in _traits)
            {
                // Each trait is judged on its own, so one rejected trait does not stop the others.
                if (!TraitDataShouldBeApplied(traitData, cardState)) 
                {
                    continue;
                }
                // Same call as the turn-start sweep except that the final argument is false here.
                coreGameManagers.GetCardManager().AddTemporaryTraitToCard(cardState, traitData, true, true, false);
                // Fires once per trait added, so a card that gains two traits notifies twice.
                NotifyRelicTriggered(relicEffectParams.relicManager);
                
                modified = true;
            }
        }

        return modified;
    }

    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
    {
        // No card-state modification is made through this hook.
        return false;
    }

    public bool GetTooltip(out string title, out string body)
    {
        // Only the first trait supplies the tooltip title and body, each localized from that
        // trait's state name.
        if (_traits != null && _traits.IsNullOrEmpty() == false)
        {
            title = CardTraitData.GetTraitCardTextLocalizationKey(_traits[0].traitStateName).Localize();
            body = CardTraitData.GetTraitTooltipTextLocalizationKey(_traits[0].traitStateName).Localize();
            return true;
        }

        // With no traits, both outputs are empty strings and false is returned.
        title = string.Empty;
        body = string.Empty;
        return false;
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // No condition: the sweep runs every time this turn phase fires.
        return true;
    }
    
    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Early out if no traits set.
        if (_traits != null)
        {
            // Check each trait.
            foreach(var traitData in _traits)
            {
                // The hand is fetched again for each trait, and each trait sweeps the whole hand;
                // with 2 traits and 3 qualifying cards that is 6 additions and 6 notifications.
                var hand = coreGameManagers.GetCardManager().GetHand(false);
                foreach (var cardState in hand)
                {
                    if (!TraitDataShouldBeApplied(traitData, cardState)) 
                    {
                        continue;
                    }
                    coreGameManagers.GetCardManager().AddTemporaryTraitToCard(cardState, traitData, true, true, true);
                    NotifyRelicTriggered(coreGameManagers.GetRelicManager());
                }
            }
        }
        // Nothing is awaited, so the coroutine ends in the frame it starts.
        yield break;
    }

    bool TraitDataShouldBeApplied(CardTraitData traitData, CardState cardState)
    {
        // Excluded traits are checked first; a card holding any of them is rejected for every
        // trait.
        if (_excludedTraits != null)
        {
            foreach (var excludedTraitData in _excludedTraits)
            {
                if (cardState.HasTrait(TypeNameCache.GetType(excludedTraitData.GetTraitStateName())))
                {
                    return false;
                }
            }
        }
        // A card qualifies only if it is not a champion, matches the configured card type and does
        // not already have this trait, which keeps a trait from being added twice.
        return cardState != null 
               && traitData != null 
               && !cardState.IsChampionCard() 
               && cardState.GetCardType() == _cardType
               && !cardState.HasTrait(TypeNameCache.GetType(traitData.GetTraitStateName()));
    }
    
    CardType _cardType;
    Team.Type _sourceTeam;
    List<CardTraitData> _traits;
    List<CardTraitData> _excludedTraits;
}
