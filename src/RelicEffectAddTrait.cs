/*
 * Adds temporary traits to cards of one configured card type, along one of two paths chosen by the
 * configured team. For Monsters, ApplyCardStateModifiers adds qualifying traits one card at a time
 * as a card modifier. For Heroes, the turn-phase test collects qualifying cards from the deck
 * state, and the apply step then adds their traits. Both paths use TraitDataShouldBeApplied, which
 * checks excluded traits, the card type and champion status, and skips traits the card already
 * has.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RelicEffectAddTrait : RelicEffectBase, ICardModifierRelicEffect, IRelicEffect, ITurnPhaseStartOfScenarioRelicEffect, ITurnPhaseTimingRelicEffect
{
    private CardType _cardType;
    private Team.Type _sourceTeam;
    private List<CardTraitData> _traits;
    private List<CardTraitData> _excludedTraits;

    private readonly List<CardState> cardsToApplyTraits = new List<CardState>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var descriptions = new PropDescriptions();
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Card Type");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Team");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits)] = new PropDescription("Traits");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ExcludedTraits)] = new PropDescription("Excluded Traits");
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _cardType = relicEffectData.GetParamCardType();
        _sourceTeam = relicEffectData.GetParamSourceTeam();
        _traits = relicEffectData.GetTraits();
        _excludedTraits = relicEffectData.GetExcludedTraits();
    }

    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager,
                    SaveManager saveManager, CardManager cardManager)
    {
        var success = false;
        // Any other team, or a missing trait list, leaves the card unchanged; with no card manager
        // nothing can be added, so the method returns false.
        if (_sourceTeam == Team.Type.Monsters && _traits != null)
        {
            if (cardManager == null)
            {
                return false;
            }
            foreach (var traitData in _traits)
            {
                if (TraitDataShouldBeApplied(traitData, cardState))
                {
                    cardManager.AddTemporaryTraitToCard(cardState, traitData);
                    // Becomes true as soon as at least one trait has been added.
                    success = true;
                }
            }
        }

        return success;
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The list is cleared first, so a failed test leaves nothing behind for a later apply.
        cardsToApplyTraits.Clear();
        
        if (_sourceTeam == Team.Type.Heroes && _traits != null)
        {
            foreach (var cardState in coreGameManagers.GetSaveManager().GetDeckState())
            {
                foreach (var traitData in _traits)
                {
                    if (TraitDataShouldBeApplied(traitData, cardState))
                    {
                        // Each card is recorded once; every trait that qualifies for it is added
                        // when the effect applies.
                        cardsToApplyTraits.Add(cardState);
                        break;
                    }
                }
            }
        }
        return cardsToApplyTraits.Count > 0;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Iterates over a copy, so changes to cardsToApplyTraits during the loop cannot break the
        // enumeration; every trait is checked again per card, since the test stopped at the first
        // one that qualified.
        foreach (CardState cardState in new List<CardState>(cardsToApplyTraits))
        {
            foreach (var traitData in _traits)
            {
                if (TraitDataShouldBeApplied(traitData, cardState))
                {
                    coreGameManagers.GetCardManager().AddTemporaryTraitToCard(cardState, traitData);
                }
            }
        }
        // The trigger is reported once per apply, after all cards have been handled.
        NotifyRelicTriggered(relicEffectParams.relicManager);
        yield break;
    }

    private bool TraitDataShouldBeApplied(CardTraitData traitData, CardState cardState)
    {
        if (_excludedTraits == null)
        {
            // With no excluded-trait list nothing qualifies, so that list must be set for either
            // path to add anything.
            return false;
        }
        foreach (var excludedTraitData in _excludedTraits)
        {
            // A card that holds any excluded trait rejects every trait.
            if (cardState.HasTrait(TypeNameCache.GetType(excludedTraitData.GetTraitStateName())))
            {
                return false;
            }
        }   
        
        // Otherwise the card must be present, must not be a champion card, must be of the
        // configured type, and must not already hold this trait.
        return cardState != null && traitData != null && !cardState.IsChampionCard() && cardState.GetCardType() == _cardType && !cardState.HasTrait(TypeNameCache.GetType(traitData.GetTraitStateName()));
    }

    public bool GetTooltip(out string title, out string body)
    {
        if (_traits != null && !_traits.IsNullOrEmpty())
        {
            // The title and body come only from the first configured trait's localized text.
            title = CardTraitData.GetTraitCardTextLocalizationKey(_traits[0].traitStateName).Localize();
            body = CardTraitData.GetTraitTooltipTextLocalizationKey(_traits[0].traitStateName).Localize();
            return true;
        }

        title = string.Empty;
        body = string.Empty;

        return false;
    }
}
