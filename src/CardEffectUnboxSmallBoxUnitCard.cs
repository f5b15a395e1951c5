/*
 * Adds fresh copies of the cards boxed inside the played card to the hand, limited by free hand
 * space. The boxed states are copied into a pooled list and shuffled, and the first N are used.
 * Each copy is a new CardState built from the card data, carrying the boxed card's permanent and
 * temporary upgrades plus relic modifiers. The tooltip method adds one added-card tooltip per
 * boxed card it can resolve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Misc")]
public sealed class CardEffectUnboxSmallBoxUnitCard : CardEffectBase
{
    public override bool CanPlayAfterBossDead => false;
    
    public override bool CanApplyInPreviewMode => false;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState,
        CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var cardManager = coreGameManagers.GetCardManager();
        var allGameData = coreGameManagers.GetAllGameData();
        var saveManager = coreGameManagers.GetSaveManager();
        var relicManager = coreGameManagers.GetRelicManager();

        var cardStateModifiers = cardEffectParams.playedCard?.GetCardStateModifiers();
        if (cardStateModifiers != null)
        {
            using (LansaLix.GenericPools.GetList<CardState>(out var boxedCardStates, cardStateModifiers.BoxedCardStates))
            {
                // Example: five boxed cards, a maximum hand size of 10 and 8 cards in hand gives
                // min(5, 2) = 2; a full hand gives 0, and the loop does not run.
                var numDrawCards = Math.Min(boxedCardStates.Count, cardManager.GetMaxHandSize() - cardManager.GetNumCardsInHand());
                // Shuffling after the count only changes which cards fill the free slots, not how
                // many are taken.
                boxedCardStates.Shuffle(RngId.Battle);
                for (var boxedCardIndex = 0; boxedCardIndex < numDrawCards; boxedCardIndex++)
                {
                    var boxedCardState = boxedCardStates[boxedCardIndex];
                    
                    var cardData = allGameData.FindCardData(boxedCardState.GetCardDataID());
                    // Unknown card data is skipped with a warning but still uses one of the
                    // numDrawCards slots, so fewer cards may arrive.
                    if (cardData == null)
                    {
                        Log.Warning(LogGroups.Gameplay, $"Failed to add boxed card to hand: {boxedCardState.GetAssetName()} - index: {boxedCardIndex}");
                        continue;
                    }
                    
                    // A new state is built instead of moving the boxed state itself, and its
                    // upgrades are then copied over.
                    var cardState = new CardState(cardData, saveManager);
                    
                    cardState.CopyPermanentUpgrades(boxedCardState.GetCardStateModifiers(), allGameData, saveManager);
                    cardState.CopyTemporaryUpgrades(boxedCardState.GetTemporaryCardStateModifiers(), allGameData, saveManager);
                    relicManager.ApplyCardStateModifiers(cardState);
                    
                    // A failed add is only logged, and the loop continues with the next card.
                    if (!cardManager.TryAddCachedTemporaryCardToHand(cardState, boxedCardIndex, numDrawCards))
                    {
                        Log.Warning(LogGroups.Gameplay, $"Failed to add boxed card to hand: {boxedCardState.GetAssetName()} - index: {boxedCardIndex}");
                    }
                }
            }
        }
        // The effect completes in a single step and never waits.
        yield break;
    }

    public override bool CreateAdditionalTooltips(CardEffectData cardEffectData, List<TooltipContent> content, SaveManager saveManager, CardState sourceCardState = null)
    {
        if (sourceCardState == null)
        {
            // Without a card instance there are no boxed cards to describe.
            return false;
        }
        var cardStateModifiers = sourceCardState.GetCardStateModifiers();
        if (cardStateModifiers != null)
        {
            using (LansaLix.GenericPools.GetList<CardState>(out var boxedCardStates, cardStateModifiers.BoxedCardStates))
            {
                foreach (var boxedCardState in boxedCardStates)
                {
                    if (CardTooltipHelper.TryGetAddedCardTooltipContent(saveManager.GetAllGameData().FindCardData(boxedCardState.GetCardDataID()), out var tooltip, boxedCardState, saveManager))
                    {
                        content.Add(tooltip);
                    }
                }
            }
        }
        
        // Entries already in the list before the call also make this true.
        return content.Count > 0;
    }
}
