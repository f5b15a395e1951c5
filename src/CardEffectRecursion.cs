/*
 * Returns cards that the effect targets in the discard, exhaust, eaten or draw pile back into
 * play. A card can go into the hand or the deck, or a monster card can be spawned into a room.
 * TestEffect stores the selection mode and the room-in-hand flag on the instance, and it may
 * reject the play early. ApplyEffect later reads that stored mode, so TestEffect must run on the
 * same instance before it. ApplyEffect first uses card statistics to confirm that at least one
 * matching card exists, then dispatches to a handler. The choose modes either take a lone matching
 * card directly or open the deck screen and wait for a pick; the random modes draw from a
 * filtered, shuffled candidate list built by PickRandomCards. Most handlers restore each card from
 * its pile, apply the configured upgrade through ApplyCardUpgrade, and then draw, animate or spawn
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Cards")]
public sealed class CardEffectRecursion : CardEffectBase, ICardTargetingCardEffect, ICardEffectStatuslessTooltip,
    ICardEffectUiDialog, ICardEffectDrawsCards
{
    /// <summary>
    /// Starts as InvalidTarget. TestEffect replaces it only when the room-in-hand check fails,
    /// using either the configured error or NoCardsDrawn. The new value stays on the instance for
    /// later plays.
    /// </summary>
    private CommonSelectionBehavior.SelectionError failedEffectErrorMessage =
        CommonSelectionBehavior.SelectionError.InvalidTarget;
        
    /// <summary>
    /// Written by every TestEffect call. ApplyEffect and CanApplyInPreviewMode read this cached
    /// copy instead of querying the state, so they reflect the most recent TestEffect call.
    /// </summary>
    private CardEffectData.CardSelectionMode cardSelectionMode;
    /// <summary>
    /// Read from ParamBool in TestEffect. When true, the random-to-hand modes reject the play if
    /// either the draw count or the number of cards in the exhaust and eaten piles is zero.
    /// </summary>
    private bool requiresRoomInHand;
    /// <summary>
    /// Read from ParamBool2 at the start of each HandleRandomCard run. When true, that draw loop
    /// stops as soon as the hand is no longer below its size limit.
    /// </summary>
    private bool disallowOverflowToDrawPile;
    
    public override bool CanPlayAfterBossDead => false;
    /// <summary>
    /// Only the RandomToRoom mode may run during preview. This relies on an earlier TestEffect
    /// having stored cardSelectionMode.
    /// </summary>
    public override bool CanApplyInPreviewMode => this.cardSelectionMode == CardEffectData.CardSelectionMode.RandomToRoom;
    
    public override CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey => this.failedEffectErrorMessage;

    /// <summary>
    /// Maps each generic parameter slot to its meaning for this effect in the editor. For example,
    /// ParamInt is the draw or spawn count, and AdditionalParamInt is cast to a SelectionError at
    /// runtime.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions() =>
        new()
        {
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData)] =
                new PropDescription("Upgrade Data"),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStr)] = new PropDescription(
                "Instructions Loc Key (Optional)",
                "For card selection mode ChooseToHand or ChooseToDeck, instructions for the choose card screen. If empty, ScreenDeck_Select_CardEffectRecursion is used."),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription(
                "Num Cards To Draw",
                "For card selection mode RandomToHand or RandomToDeck, the number of cards to draw.  For RandomToRoom, the number of monsters to spawn."),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter)] =
                new PropDescription("Card Filter"),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] =
                new PropDescription("Requires Room In Hand"),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2)] =
                new PropDescription("Disallow Overflow To Draw Pile"),
	        [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt)] = new PropDescription("No Cards Error Message",
		        "The error message to use when no cards are available to draw", typeof(CommonSelectionBehavior.SelectionError))
        };

    /// <summary>
    /// Counts how many cards match the effect's target pile, card type, subtype and card filter,
    /// using card statistics for this battle. The target pile selects the tracked statistic, and a
    /// real subtype switches to the subtype variant. For example, Exhaust with a subtype set gives
    /// SubtypeInExhaustPile. Any target mode not listed keeps the TypeInDeck default. ApplyEffect
    /// proceeds only when this count is above zero.
    /// </summary>
    public int GetNumCardTargets(CardState cardState, CardEffectState cardEffectState, CardStatistics cardStatistics)
    {
        SubtypeData subtypeData = cardEffectState.GetTargetCharacterSubtype();
        // A subtype narrows the count only when it is non-null and not None. Both checks are
        // needed because either case means there is no subtype filter.
        bool isSubtypeTarget = subtypeData != null && !subtypeData.IsNone;

        CardStatistics.TrackedValueType trackedValueType = CardStatistics.TrackedValueType.TypeInDeck;

        TargetMode targetMode = cardEffectState.GetTargetMode();
        switch (targetMode)
        {
            case TargetMode.DrawPile:
                trackedValueType = isSubtypeTarget
                    ? CardStatistics.TrackedValueType.SubtypeInDeck
                    : CardStatistics.TrackedValueType.TypeInDeck;
                break;
            case TargetMode.Discard:
                trackedValueType = isSubtypeTarget
                    ? CardStatistics.TrackedValueType.SubtypeInDiscardPile
                    : CardStatistics.TrackedValueType.TypeInDiscardPile;
                break;
            case TargetMode.Exhaust:
                trackedValueType = isSubtypeTarget
                    ? CardStatistics.TrackedValueType.SubtypeInExhaustPile
                    : CardStatistics.TrackedValueType.TypeInExhaustPile;
                break;
            case TargetMode.Eaten:
                trackedValueType = isSubtypeTarget
                    ? CardStatistics.TrackedValueType.SubtypeInEatenPile
                    : CardStatistics.TrackedValueType.TypeInEatenPile;
                break;
        }

        CardType cardType = cardEffectState.GetTargetCardType();
        CardStatistics.StatValueData statValueData = new CardStatistics.StatValueData
        {
            cardState = cardState,
            trackedValue = trackedValueType,
            entryDuration = CardStatistics.EntryDuration.ThisBattle,
            cardTypeTarget = cardType == CardType.Invalid ? CardStatistics.CardTypeTarget.Any : cardStatistics.ConvertCardTypeToCardTargetType(cardType),
            paramSubtype = cardEffectState.GetTargetCharacterSubtype(),
            cardFilter = cardEffectState.GetParamCardFilter()
        };

        return cardStatistics.GetStatValue(statValueData);
    }

    /// <summary>
    /// Records the selection mode for ApplyEffect, then runs two early rejections before deferring
    /// to the base test. The room modes fail when the selected room is the pyre room. When
    /// requiresRoomInHand is set, the random-to-hand modes also fail if the draw count or the
    /// number of available cards is zero.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        this.cardSelectionMode = cardEffectState.GetTargetCardSelectionMode();
        
        if (this.cardSelectionMode is CardEffectData.CardSelectionMode.RandomToRoom or CardEffectData.CardSelectionMode.RandomToRoomUntilCapacityFull)
        {
            RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
            // A null selected room does not fail here; only a pyre room does.
            if (selectedRoom != null && selectedRoom.GetIsPyreRoom())
            {
                return false;
            }
        }
        
        this.requiresRoomInHand = cardEffectState.GetParamBool();
        if (this.requiresRoomInHand)
        {
            if (cardSelectionMode is CardEffectData.CardSelectionMode.RandomToHand
                or CardEffectData.CardSelectionMode.RandomToHandWithUpgrades)
            {
                var cardManager = coreGameManagers.GetCardManager();
                // The draw count is ParamInt plus any per-pile draw-count bonus from the parent
                // card's traits.
                var numCardsMaybeDrawn = cardEffectState.GetParamInt() +
                                         CardPileHelper.GetCardTraitModifierPerPileFromCardState<
                                             ICardTraitCardDrawCountPerPile>(cardEffectState.GetParentCardState(),
                                             cardManager, coreGameManagers.GetSaveManager());

                // Only the exhaust and eaten piles are counted here, whatever the effect's target
                // mode. Example: ParamInt 2, a bonus of 0 and 0 cards in both piles gives Min(2,
                // 0) = 0, so the play fails.
                int numAvailable = cardManager.GetNumCardsInExhaustPile() + cardManager.GetNumCardsInEatenPile();
                if (Mathf.Min(numCardsMaybeDrawn, numAvailable) == 0)
                {
                    // AdditionalParamInt holds a SelectionError value. None falls back to
                    // NoCardsDrawn so that the rejection carries a specific message.
                    var selectionError = (CommonSelectionBehavior.SelectionError)cardEffectState.GetAdditionalParamInt();
                    if (selectionError == CommonSelectionBehavior.SelectionError.None)
                    {
                        selectionError = CommonSelectionBehavior.SelectionError.NoCardsDrawn;
                    }

                    this.failedEffectErrorMessage = selectionError;
                    return false;
                }
            }
        }

        return base.TestEffect(cardEffectState, cardEffectParams, coreGameManagers);
    }

    /// <summary>
    /// Needs playedCard, because the statistics count, the candidate filtering and the draw
    /// animations all use it. The dispatch switches on this.cardSelectionMode as stored by
    /// TestEffect, not on a fresh query of the state. Nothing follows the switch, so break and
    /// yield break end the coroutine the same way.
    /// </summary>
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (cardEffectParams.playedCard == null)
        {
            Log.Warning(LogGroups.Engine, $"[{nameof(CardEffectAddUpgradedCopy)}] Expected cardEffectParams.playedCard to be valid");
            yield break;
        }

        var cardManager = coreGameManagers.GetCardManager();
        var statisticsManager = coreGameManagers.GetCardStatistics();

        // Both conditions must hold: the targetCards list supplied by the caller is non-empty, and
        // the battle statistics report at least one matching card.
        if (cardEffectParams.targetCards.Count > 0 &&
            GetNumCardTargets(cardEffectParams.playedCard, cardEffectState, statisticsManager) > 0)
        {
            switch (this.cardSelectionMode)
            {
                case CardEffectData.CardSelectionMode.ChooseToHand:
                case CardEffectData.CardSelectionMode.ChooseToDeck:
                    // When exactly one target passes the filter and matches the type, it is
                    // handled directly and the deck screen is not opened.
                    var checkForSingleCardTarget = CheckForSingleCardTarget(cardEffectState, cardEffectParams, coreGameManagers);
                    if (checkForSingleCardTarget != null)
                    {
                        yield return HandleSingleCard(checkForSingleCardTarget, cardEffectState, cardEffectParams, coreGameManagers);
                        yield break;
                    }
                    else
                    {
                        yield return HandleChooseCard(cardEffectState, cardEffectParams, coreGameManagers, sysManagers);
                        yield break;
                    }
                    
                case CardEffectData.CardSelectionMode.RandomToHand:
                case CardEffectData.CardSelectionMode.RandomToDeck:
                    // Also runs the RandomToDeck mode; HandleRandomCard checks the mode itself to
                    // choose between drawing and the deck animation.
                    yield return HandleRandomCard(cardEffectState, cardEffectParams, coreGameManagers);
                    break;
                case CardEffectData.CardSelectionMode.RandomToRoom:
                    yield return HandleRandomToRoom(cardEffectState, cardEffectParams, coreGameManagers);
                    yield break;
                case CardEffectData.CardSelectionMode.RandomToRoomUntilCapacityFull:
                    yield return HandleRandomToRoomUntilCapacityFull(cardEffectState, cardEffectParams, coreGameManagers);
                    break;
                case CardEffectData.CardSelectionMode.RandomToHandWithUpgrades:
                    yield return HandleRandomCardWithUpgrades(cardEffectState, cardEffectParams, coreGameManagers);
                    break;
                // Any other selection mode does nothing.
                default:
                    break;
            }
        }
        else if (!coreGameManagers.GetSaveManager().PreviewMode)
        {
            var selectionError = (CommonSelectionBehavior.SelectionError)cardEffectState.GetAdditionalParamInt();
            if (selectionError == CommonSelectionBehavior.SelectionError.None)
            {
                selectionError = CommonSelectionBehavior.SelectionError.NoCardsDrawn;
            }

            cardManager.ShowCardsDrawnErrorMessage(selectionError);
        }
    }

    /// <summary>
    /// Scans the targets for cards that pass the filter and match the target card type exactly. It
    /// returns null when none match, and also as soon as a second match appears. For example, two
    /// matching cards give null, and the caller then opens the choose screen. Subtype and the
    /// played card are not considered here.
    /// </summary>
    private CardState CheckForSingleCardTarget(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        var cardFilter = cardEffectState.GetParamCardFilter();
        CardState target = null;
        foreach (var cardState in cardEffectParams.targetCards)
        {
            if (cardFilter == null || cardFilter.FilterCard(cardState, coreGameManagers.GetRelicManager()))
            {
                if (cardState.GetCardType() == cardEffectState.GetTargetCardType())
                {
                    if (target != null)
                    {
                        return null;
                    }

                    target = cardState;
                }
            }
        }
    
        return target;
    }
    
    /// <summary>
    /// After the guard, restores the card, applies the upgrade, and then either draws it into hand
    /// or animates it into the deck, depending on the choose mode.
    /// </summary>
    private IEnumerator HandleSingleCard(CardState targetCard, CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (targetCard == null || (cardEffectState.GetTargetCardSelectionMode() != CardEffectData.CardSelectionMode.ChooseToHand &&
                                   cardEffectState.GetTargetCardSelectionMode() != CardEffectData.CardSelectionMode.ChooseToDeck))
        {
            Log.Warning(LogGroups.Gameplay, $"HandleSingleCard called with invalid arguments - targetCards count: {cardEffectParams.targetCards.Count}, selection mode: {cardEffectState.GetTargetCardSelectionMode()}");
            yield break;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        // Restore the selected card and mark as played
        cardManager.RestoreExhaustedOrEatenCard(targetCard, true);
        
        // Apply any upgrades
        ApplyCardUpgrade(cardEffectState, targetCard, coreGameManagers);

        // Immediately draw/animate the selected card
        if (cardEffectState.GetTargetCardSelectionMode() == CardEffectData.CardSelectionMode.ChooseToHand)
        {
            // GetDrawSource turns the target pile into the origin of the hand animation. The card
            // is position 1 of 1 because only this one card is drawn.
            cardManager.DrawSpecificCard(targetCard, 
                false, 
                GetDrawSource(cardEffectState.GetTargetMode()), 
                cardEffectParams.playedCard, 
                1, 1);
        }
        else if (cardEffectState.GetTargetCardSelectionMode() == CardEffectData.CardSelectionMode.ChooseToDeck)
        {
            // Index 0 of a total of 1 for the single restored card.
            cardManager.AnimateRestoreExhaustedCard(targetCard, 0, 1);
        }
    }
    
    /// <summary>
    /// Opens the deck screen in card-selection mode with cancel hidden, limited to the target pile,
    /// type and filter. The coroutine then polls every frame and finishes only after the
    /// chosen-card callback runs. That callback restores, upgrades and places the card, then closes
    /// the screen.
    /// </summary>
    private IEnumerator HandleChooseCard(
        CardEffectState cardEffectState,
        CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers,
        ISystemManagers uiManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        ScreenManager screenManager = uiManagers.GetScreenManager();

        // Captured by the callback below; it is the only thing that ends the wait loop.
        bool cardChosen = false;

        // The setup lambda receives the screen. If the screen is not a DeckScreen, no setup
        // happens and no callback is registered.
        screenManager.SetScreenActive(ScreenName.Deck, true, screen =>
        {
            var deckScreen = screen as DeckScreen;
            if (deckScreen != null)
            {
                // An empty ParamStr falls back to the default instructions key.
                string instructionsKey = cardEffectState.GetParamStr() != string.Empty
                    ? cardEffectState.GetParamStr()
                    : "ScreenDeck_Select_CardEffectRecursion";
                deckScreen.Setup(new DeckScreen.Params
                {
                    mode = DeckScreen.Mode.CardEffectSelection,
                    targetMode = cardEffectState.GetTargetMode(),
                    cardTypeFilter = cardEffectState.GetTargetCardType(),
                    showCancel = false,
                    titleKey = cardEffectState.GetParentCardState()?.GetTitleKey() ?? string.Empty,
                    instructionsKey = instructionsKey,
                    cardUpgradeData = cardEffectState.GetParamCardUpgradeData(),
                    cardUpgradeMaskData = cardEffectState.GetParamCardFilter(),
                    excludeFilteredOutCards = true
                });

                // Each pick runs the same restore, upgrade and place sequence as HandleSingleCard,
                // then closes the screen.
                deckScreen.AddDeckScreenCardStateChosenDelegate(chosenCardState =>
                {
                    cardChosen = true;

                    // Restore the selected card and mark as played
                    cardManager.RestoreExhaustedOrEatenCard(chosenCardState, true);
                    
                    // Apply any upgrades
                    ApplyCardUpgrade(cardEffectState, chosenCardState, coreGameManagers);

                    if (cardEffectState.GetTargetCardSelectionMode() ==
                        CardEffectData.CardSelectionMode.ChooseToHand)
                    {
                        cardManager.DrawSpecificCard(chosenCardState, 
                            false, 
                            GetDrawSource(cardEffectState.GetTargetMode()), 
                            cardEffectParams.playedCard, 
                            1, 1);
                    }
                    else if (cardEffectState.GetTargetCardSelectionMode() ==
                             CardEffectData.CardSelectionMode.ChooseToDeck)
                    {
                        cardManager.AnimateRestoreExhaustedCard(chosenCardState, 0, 1);
                    }

                    screenManager.SetScreenActive(ScreenName.Deck, false, null);
                });
            }
        });

        // Wait until the player has selected a card
        while (!cardChosen)
        {
            // Yields one frame at a time until the callback sets cardChosen.
            yield return null;
        }

        yield break;
    }

    /// <summary>
    /// Builds the candidate list. A card is kept if it passes the filter (when one is set), matches
    /// filterToCardType exactly, is not the played card, and carries the subtype. The subtype is
    /// checked only when the card has spawn character data and a real subtype is set, so cards
    /// without character data skip the subtype check. The list is shuffled so callers can take
    /// cards by index.
    /// </summary>
    private List<CardState> PickRandomCards(List<CardState> allCards, CardUpgradeMaskData cardFilter, CardType filterToCardType, CardState playedCard, SubtypeData subtypeData, RelicManager relicManager)
    {
        var result = new List<CardState>(allCards.Count);
        foreach (var cardState in allCards)
        {
            if (cardFilter == null || cardFilter.FilterCard(cardState, relicManager))
            {
                bool matchesSubtype = true;
                var cardCharacter = cardState.GetSpawnCharacterData();
                if (cardCharacter != null && subtypeData != null && !subtypeData.IsNone)
                {
                    // A null subtype list counts as no match.
                    matchesSubtype = cardCharacter.GetSubtypes()?.Contains(subtypeData) ?? false;
                }

                if (cardState.GetCardType() == filterToCardType && matchesSubtype && cardState != playedCard)
                {
                    result.Add(cardState);
                }
            }
        }

        // Shuffles with the battle RNG stream.
        result.Shuffle(RngId.Battle);
        return result;
    }
    
    /// <summary>
    /// The draw count is ParamInt plus the trait bonus, capped at the number of candidates.
    /// Example: ParamInt 2, bonus 1 and 5 candidates give 3, so allCards[2], [1] and [0] are taken
    /// in that order. Each card is restored, upgraded, and then drawn to hand as position i of the
    /// total, or animated back into the deck.
    /// </summary>
    private IEnumerator HandleRandomCard(
        CardEffectState cardEffectState,
        CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        if (cardEffectParams.playedCard == null)
        {
            Log.Warning(LogGroups.Engine, $"[{nameof(CardEffectRecursion)}] Expected cardEffectParams.playedCard to be valid");
            yield break;
        }

        var cardManager = coreGameManagers.GetCardManager();
        var relicManager = coreGameManagers.GetRelicManager();
        var saveManager = coreGameManagers.GetSaveManager();

        List<CardState> allCards = this.PickRandomCards(cardEffectParams.targetCards, cardEffectState.GetParamCardFilter(), cardEffectState.GetTargetCardType(), cardEffectParams.playedCard, cardEffectState.GetTargetCharacterSubtype(), relicManager);
        
        var numCardsToDraw = cardEffectState.GetParamInt();
        
        numCardsToDraw += CardPileHelper.GetCardTraitModifierPerPileFromCardState<ICardTraitCardDrawCountPerPile>(cardEffectState.GetParentCardState(), cardManager, saveManager);
        // The cap keeps the indexing within allCards. A total of zero or less means the loop does
        // not run.
        numCardsToDraw = Mathf.Min(allCards.Count, numCardsToDraw);

        // The animation total for RandomToDeck is the larger of the draw count and the
        // exhaust-plus-eaten total. Example: 2 to draw and 7 cards in those piles gives 7.
        var numAvailable = cardManager.GetNumCardsInExhaustPile() + cardManager.GetNumCardsInEatenPile();
        numAvailable = Mathf.Max(numCardsToDraw, numAvailable);

        this.disallowOverflowToDrawPile = cardEffectState.GetParamBool2();

        int numDrawn = 0;
        // Walks from the highest index down, and that index is passed to the hand draw as the
        // card's position.
        for (int i = numCardsToDraw - 1; i >= 0; i--)
        {
            CardState drawnCard = allCards[i];
            // Checked before each card. With overflow disallowed, the loop ends the moment the
            // hand is no longer below its size, and the remaining candidates stay in their piles.
            if (this.disallowOverflowToDrawPile && !cardManager.GetBelowHandSize())
            {
                yield break;
            }
            
            // Restore the selected card and mark as played
            if (cardManager.RestoreExhaustedOrEatenCard(drawnCard, true))
            {
                // Counts only restores that succeed. The upgrade and placement below still run for
                // a card whose restore returned false.
                numDrawn++;
            }

            // Apply any upgrades
            ApplyCardUpgrade(cardEffectState, drawnCard, coreGameManagers);
                        
            if (cardEffectState.GetTargetCardSelectionMode() == CardEffectData.CardSelectionMode.RandomToHand)
            {
                cardManager.DrawSpecificCard(drawnCard, 
                    false, 
                    GetDrawSource(cardEffectState.GetTargetMode()), 
                    cardEffectParams.playedCard, 
                    i, numCardsToDraw);
            }
            else if (cardEffectState.GetTargetCardSelectionMode() == CardEffectData.CardSelectionMode.RandomToDeck)
            {
                // numDrawn - 1 is the zero-based count of successful restores so far, used as this
                // card's index within numAvailable.
                cardManager.AnimateRestoreExhaustedCard(drawnCard, numDrawn - 1, numAvailable);
            }
        }
        yield break;
    }

    /// <summary>
    /// Works like HandleRandomCard but draws only into hand and skips the hand-size check. It also
    /// copies the played card's upgrades onto each drawn card through CopyCardUpgrades. ParamInt is
    /// capped by the candidate count both before and after the trait bonus is added. Example: 2
    /// candidates, ParamInt 5 and bonus 1 give Min(2, 5) = 2, then 3, then Min(2, 3) = 2.
    /// </summary>
    IEnumerator HandleRandomCardWithUpgrades(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardEffectParams.playedCard == null)
        {
            Log.Warning(LogGroups.Engine, $"[{nameof(CardEffectRecursion)}] Expected cardEffectParams.playedCard to be valid");
            yield break;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        var saveManager = coreGameManagers.GetSaveManager();

        // Pick a random card of the target type
        var upgradeFilter = cardEffectState.GetParamCardFilter();
        List<CardState> allCards = this.PickRandomCards(cardEffectParams.targetCards, upgradeFilter, cardEffectState.GetTargetCardType(), cardEffectParams.playedCard, cardEffectState.GetTargetCharacterSubtype(), relicManager);
        
        var numCardsToDraw = Mathf.Min(allCards.Count, cardEffectState.GetParamInt());
        numCardsToDraw += CardPileHelper.GetCardTraitModifierPerPileFromCardState<ICardTraitCardDrawCountPerPile>(cardEffectState.GetParentCardState(), cardManager, saveManager);
        numCardsToDraw = Mathf.Min(allCards.Count, numCardsToDraw);

        for (int i = numCardsToDraw - 1; i >= 0; i--)
        {
            CardState c = allCards[i];
            
            // Restore the selected card and mark as played
            cardManager.RestoreExhaustedOrEatenCard(c, true);

            // Apply any upgrades
            ApplyCardUpgrade(cardEffectState, c, coreGameManagers);
            
            // Copy over the temp card modifier
            CopyCardUpgrades(cardEffectParams.playedCard, c);

            if (cardEffectState.GetTargetCardSelectionMode() ==
                CardEffectData.CardSelectionMode.RandomToHandWithUpgrades)
            {
                // Position i of numCardsToDraw for the hand draw animation.
                cardManager.DrawSpecificCard(c, 
                    false, 
                    GetDrawSource(cardEffectState.GetTargetMode()), 
                    cardEffectParams.playedCard, 
                    i, numCardsToDraw);
            }
        }

        yield break;
    }

    /// <summary>
    /// Spawns up to ParamInt monster cards from the shuffled candidates by running each card's own
    /// effects against the selected room, taking cards from index 0 upward. Cards are not restored
    /// from their pile or upgraded here, and this method does no capacity check of its own.
    /// </summary>
    private IEnumerator HandleRandomToRoom(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardEffectParams.playedCard == null)
        {
            Log.Warning(LogGroups.Engine, $"[{nameof(CardEffectRecursion)}] Expected cardEffectParams.playedCard to be valid");
            yield break;
        }

        var relicManager = coreGameManagers.GetRelicManager();

        var cardFilter = cardEffectState.GetParamCardFilter();
        // The card type is forced to Monster, whatever target type is configured.
        List<CardState> allCards = this.PickRandomCards(cardEffectParams.targetCards, cardFilter, CardType.Monster, cardEffectParams.playedCard, cardEffectState.GetTargetCharacterSubtype(), relicManager);
        
        var numMonstersToSpawn = Mathf.Min(allCards.Count, cardEffectState.GetParamInt());

        for (int i = 0; i < numMonstersToSpawn; i++)
        {
            var chosenCard = allCards[i];
            // Each card's effects finish before the next card starts, so the spawns happen in list
            // order.
            yield return coreGameManagers.GetCombatManager().ApplyEffects(
                chosenCard.GetEffectStates(), 
                cardEffectParams.selectedRoom,
                chosenCard);
        }
    }
    
    
    /// <summary>
    /// Spawns monster cards one at a time into the selected room until it has no empty spawn point
    /// or reaches capacity. Each card then goes to the standby pile, tied to its monster.
    /// </summary>
    private IEnumerator HandleRandomToRoomUntilCapacityFull(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardEffectParams.playedCard == null)
        {
            Log.Warning(LogGroups.Engine, $"[{nameof(CardEffectRecursion)}] Expected cardEffectParams.playedCard to be valid");
            yield break;
        }
        
        var cardManager = coreGameManagers.GetCardManager();
        var combatManager = coreGameManagers.GetCombatManager();
        var relicManager = coreGameManagers.GetRelicManager();
        var monsterManager = coreGameManagers.GetMonsterManager();
        var roomManager = coreGameManagers.GetRoomManager();

        var cardFilter = cardEffectState.GetParamCardFilter();
        // The candidate list is built once; the room and its capacity are checked again for every
        // card.
        List<CardState> allCards = this.PickRandomCards(cardEffectParams.targetCards, cardFilter, CardType.Monster, cardEffectParams.playedCard, cardEffectState.GetTargetCharacterSubtype(), relicManager);

        foreach (CardState card in allCards)
        {
            // Looked up again for each card. A null room skips only that card and does not end the
            // loop.
            RoomState room = cardEffectParams.GetSelectedRoom(roomManager);
            
            if (room == null)
            {
                continue;
            }
            
            var capacityInfo = room.GetCapacityInfo(Team.Type.Monsters);
            // The spawn below ignores capacity, so the loop stops once count reaches max.
            if (capacityInfo.count >= capacityInfo.max)
            {
                // if we've reached capacity for this room, bail out.
                break;
            }
            
            SpawnPoint spawnPoint = room.GetFirstEmptyMonsterPoint();
            if (spawnPoint == null)
            {
                // We filled this room
                break;
            }

            // While we summon we need to cheat capacity to allow the monster to actually spawn without failing. 
            // But we then check capacity once we're done. 
            bool wasRestoredExhaustedOrEaten = cardManager.RestoreExhaustedOrEatenCard(card);
            // The upgrade is applied before the spawn, so the monster is created from the upgraded
            // card. The restore result above is kept so the standby move can be told whether the
            // card came back from the exhaust or eaten pile.
            ApplyCardUpgrade(cardEffectState, card, coreGameManagers);

            CharacterState monster = null;
            try
            {
                // The capacity override is on only for the spawn and the hooks. The finally clears
                // it on every exit from the try, including the continue below.
                monsterManager.SetOverrideIgnoreCapacity(true);
                // Spawns into the chosen empty point of this room.
                yield return combatManager.ApplyEffects(
                    card.GetEffectStates(), 
                    room.GetRoomIndex(),
                    card, 
                    false, 
                    null, 
                    null, 
                    spawnPoint, 
                    true);

                // Prefers the monster recorded by the card's spawn effect and falls back to
                // whatever now occupies the spawn point.
                if (card.TryGetCardEffect(out CardEffectSpawnMonster spawnMonsterEffect))
                {
                    monster = spawnMonsterEffect.GetSpawnedMonster();
                }

                monster = monster == null ? spawnPoint.GetCharacterState() : monster;
                if (monster == null)
                {
                    Log.Warning(LogGroups.Engine, $"Reforming monster from card {card} was somehow null. Skipping iteration.");
                    // Skipping here also skips the trait hooks, the relic hooks and the standby
                    // move for this card, even though it was already restored and upgraded.
                    continue;
                }
                
                // Runs the card's trait play hooks and the relics' discard hooks as if the card
                // had been played, passing the spawned monster as the summoned character.
                foreach (CardTraitState cardTraitState in card.GetTraitStates())
                {
                    yield return cardTraitState.OnCardPlayed(card, coreGameManagers);
                }

                yield return relicManager.ApplyOnDiscardRelicEffects(new CardManager.DiscardCardParams()
                {
                    discardCard = card,
                    wasPlayed = true,
                    characterSummoned = monster
                });
            }
            finally
            {
                monsterManager.SetOverrideIgnoreCapacity(false);
            }
            
            // Puts the card on standby with a removal condition tied to the spawned monster, which
            // is captured by the lambda. The discard animation is suppressed.
            cardManager.MoveToStandByPile(
                card,
                false,
                false,
                new RemoveFromStandByCondition(() => cardManager.CheckMonsterRemoveFromStandByCondition(monster), null),
                overrideDiscardEffect: HandUI.DiscardEffect.None,
                wasRestoredExhaustedOrEaten: wasRestoredExhaustedOrEaten);
        }
    }

    /// <summary>
    /// Does nothing when there is no upgrade data. When the configured upgrade applies, it
    /// dispatches an upgrade animation with no source pile and the top of the deck pile as target.
    /// It then rebuilds the body text and refreshes the card's hand display.
    /// </summary>
    private void ApplyCardUpgrade(CardEffectState cardEffectState, CardState toCardState, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();

        CardUpgradeData upgradeData = cardEffectState.GetParamCardUpgradeData();
        if (upgradeData != null)
        {
            if (CardUpgradeHelper.TryApplyUpgradeToCard(toCardState, null, upgradeData, true, false, coreGameManagers, out var upgrade))
            {
                var info = new CardAnimator.CardUpgradeAnimationInfo(
                    toCardState, 
                    upgrade, 
                    sourcePile: CardPile.None,
                    targetPile: CardPile.DeckPileTop,
                    1, 1);
                CardAnimator.DoAddRecentCardUpgrade.Dispatch(info);
                
                // This triggers the rebuild of the description text so the upgrade shows up
                toCardState.UpdateCardBodyText(null);
                cardManager.RefreshCardInHand(toCardState);
            }
        }
    }
    
    /// <summary>
    /// Copies every upgrade from both the temporary and the permanent modifier sets of the source
    /// card into the target's temporary modifiers. Each copy is a new CardUpgradeState set up from
    /// the original. A null source or target leaves the target unchanged.
    /// </summary>
    void CopyCardUpgrades(CardState fromCardState, CardState toCardState)
    {
       
        if (fromCardState == null)
        {
            return;
        }

        if (toCardState == null)
        {
            return;
        }
                            
        // The pooled list is disposed at the end of the method through using.
        using var disposableList = GenericPools.GetList<CardStateModifiers>(out List<CardStateModifiers> temporaryCardStateModifierList);
        if (fromCardState.GetTemporaryCardStateModifiers() != null)
        {
            temporaryCardStateModifierList.Add(fromCardState.GetTemporaryCardStateModifiers());
        }
    
        if (fromCardState.GetCardStateModifiers() != null)
        {
            temporaryCardStateModifierList.Add(fromCardState.GetCardStateModifiers());
        }
        
        foreach (var modifiers in temporaryCardStateModifierList)
        {
            foreach (CardUpgradeState upgrade in modifiers.GetCardUpgrades())
            {
                CardUpgradeState newUpgrade = new CardUpgradeState();
                newUpgrade.Setup(upgrade);
    
                toCardState.GetTemporaryCardStateModifiers().AddUpgrade(newUpgrade);
            }
        }
    }
    
    /// <summary>
    /// Returns true only when the configured upgrade includes a status effect upgrade whose
    /// statusId is "ephemeral". Missing upgrade data gives false.
    /// </summary>
    private bool HasBurnoutUpgrade(CardEffectState cardEffectState)
    {
        CardUpgradeData upgradeData = cardEffectState.GetParamCardUpgradeData();
        if (upgradeData is not null)
        {
            foreach (var upgradeEffect in upgradeData.GetStatusEffectUpgrades())
            {
                if (upgradeEffect.statusId == "ephemeral")
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a tooltip key only when that status upgrade is present. The choose modes get the
    /// _Choose variant, every other mode gets the base key, and without the upgrade the key is
    /// empty.
    /// </summary>
    public string GetTooltipBaseKey(CardEffectState cardEffectState)
    {
        if (HasBurnoutUpgrade(cardEffectState))
        {
            switch (cardEffectState.GetTargetCardSelectionMode())
            {
                case CardEffectData.CardSelectionMode.ChooseToHand:
                case CardEffectData.CardSelectionMode.ChooseToDeck:
                    return "CardEffectRecursion_Raise_Choose";
                default:
                    return "CardEffectRecursion_Raise";
            }
        }

        return string.Empty;
    }
    
    /// <summary>
    /// Exhaust maps to the Consume source. DrawPile and any mode not listed map to Deck.
    /// </summary>
    private HandUI.DrawSource GetDrawSource(TargetMode targetMode)
    {
        switch (targetMode)
        {
            case TargetMode.Discard:
                return HandUI.DrawSource.Discard;
            case TargetMode.Exhaust:
                return HandUI.DrawSource.Consume;
            case TargetMode.Eaten:
                return HandUI.DrawSource.Eaten;
            case TargetMode.DrawPile:
            default:
                return HandUI.DrawSource.Deck;
        }
    }

    /// <summary>
    /// Returns 0 whatever the inputs are.
    /// </summary>
    public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
    {
        return 0;
    }
}
