/*
 * A card effect that opens a hand-selection dialog and then, depending on its configured mode,
 * discards or consumes the chosen card or consumes every other card in hand. Setup copies the
 * mode, condition, flags and replacement pool from the effect state into fields that TestEffect,
 * ApplyEffect and the selection callbacks all read later, so Setup must run first. ApplyEffect
 * gives the card manager a filter, a focus callback that previews bonus ember and forge points,
 * and a choose callback that performs the removal. Ember and forge amounts start from the card's
 * unmodified cost plus any refine bonus and pass through the selected room's modifiers. After
 * removal, an optional card pool supplies a random replacement in hand, or a copy of the chosen
 * card when no pool entry qualifies.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Cards")]
public sealed class CardEffectChooseDiscard : CardEffectBase, ICardEffectUiDialog, ICardEffectDiscards
{
    /// <summary>
    /// Setup casts the integer param straight to this enum, so these numbers are what card data
    /// stores; ConsumeOthers consumes every card except the chosen one, which is why its dialog
    /// uses the keep text.
    /// </summary>
    public enum DiscardMode
    {
        Discard = 0,
        Consume = 1,
        ConsumeOthers = 2,
        ConsumeAndForge = 3,
    }

    /// <summary>
    /// Only MustHaveValidCardTargets gates TestEffect; None (5) or any other value lets the test
    /// pass, though ApplyEffect still stops when no card is selectable.
    /// </summary>
    public enum EffectCondition
    {
        MustHaveValidCardTargets = 0,
        None = 5,
    }

    /// <summary>
    /// Card that owns this effect: recorded as the triggering card in the discard params and
    /// matched by ID to find ephemeral copies of itself. May be null, and the filter checks for
    /// that.
    /// </summary>
    private CardState _sourceCardState;
    private CardEffectChooseDiscard.DiscardMode _discardMode;
    private CardEffectChooseDiscard.EffectCondition _condition;
    private bool _excludeEphemeralCopies;
    /// <summary>
    /// When false, TryGetSmeltedCardEmberAmount reports zero for every card, so no mode grants or
    /// previews ember.
    /// </summary>
    private bool _getEmberForCost;
    private bool _replacementMustBeSimilar;
    /// <summary>
    /// Null means no replacement card is added after the removal.
    /// </summary>
    private CardPool _poolForReplacementCard;

    public override bool CanPlayAfterBossDead
    {
        get
        {
            return false;
        }
    }

    public override bool CanApplyInPreviewMode
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Each label is bound to the param slot that Setup reads back (ParamInt mode,
    /// AdditionalParamInt condition, ParamBool, ParamBool2 and ParamBool3 flags, ParamCardPool
    /// pool), so the two methods must change together.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Discard Mode", string.Empty, typeof(CardEffectChooseDiscard.DiscardMode), false);
        propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt)] = new PropDescription("Effect Condition", "Requirement in order for this effect to trigger", typeof(CardEffectChooseDiscard.EffectCondition), false);
        propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription("Exclude Ephemeral Copies of this Card", "Optionally don't let the player choose to discard Ephemeral copies made via Upgrades, Artifacts, etc", null, false);
        propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2)] = new PropDescription("Get Ember For Cost", "Optionally gain ember equal to the cost of the card", null, false);
        propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardPool)] = new PropDescription("Pool For Replacement Card", string.Empty, null, false);
        propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool3)] = new PropDescription("Replacement Must Be Similar", string.Empty, null, false);
        return propDescriptions;
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        _sourceCardState = cardEffectState.GetParentCardState();
        _discardMode = (CardEffectChooseDiscard.DiscardMode)cardEffectState.GetParamInt();
        _condition = (CardEffectChooseDiscard.EffectCondition)cardEffectState.GetAdditionalParamInt();
        _excludeEphemeralCopies = cardEffectState.GetParamBool();
        _getEmberForCost = cardEffectState.GetParamBool2();
        _replacementMustBeSimilar = cardEffectState.GetParamBool3();
        _poolForReplacementCard = cardEffectState.GetParamCardPool();
    }

    /// <summary>
    /// With the default condition, a hand holding no selectable card other than the played one
    /// makes the card unplayable.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (_condition == CardEffectChooseDiscard.EffectCondition.MustHaveValidCardTargets)
        {
            if (GetNumCardTargets(cardEffectParams.playedCard, coreGameManagers) == 0)
            {
                return false;
            }
        }
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Checked again here because a None condition skips the TestEffect check, and the dialog
        // would have no card to offer.
        if (GetNumCardTargets(cardEffectParams.playedCard, coreGameManagers) == 0)
            yield break;

        (string handDescriptionKey, string actionKey) = GetDialogTextKeys(_discardMode);

        // The filter returns true for cards to exclude, so the same CardFilterFunc that
        // GetNumCardTargets counts with decides which cards are disabled in the dialog, keeping
        // the count and the dialog consistent.
        yield return coreGameManagers.GetCardManager().SelectCardFromHand(new HandSelectionUI.Params
        {
            descriptionKey = handDescriptionKey,
            overrideActionKey = actionKey,
            cardChosenCallback = delegate (CardState chosenCard, CardManager cardManager)
            {
                // Returns HandleChooseCard's coroutine, so the removal, rewards and replacement
                // run inside the selection flow.
                return HandleChooseCard(chosenCard, cardManager, coreGameManagers, sysManagers);
            },
            cardSelectedCallback = delegate (CardState focusedCard, HandSelectionUI handSelectionUI)
            {
                // Each focus change refreshes the bonus ember and forge preview for the focused
                // card.
                HandleSelectCard(focusedCard, handSelectionUI);
            },
            filterCallback = new HandSelectionUI.FilterCardStateDelegate(CardFilterFunc),
            instantApplyDelay = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().cardDrawAnimationDuration,
            disableIneligibleCards = true,
            selectionHandState = CardUI.CardUIState.HandDiscardCard,
        }, automaticallySelectLastCard: true);
    }

    /// <summary>
    /// Maps a mode to localization keys for the dialog description and action button;
    /// ConsumeAndForge reuses the Consume text. An unhandled mode logs an error and yields two
    /// empty keys instead of throwing.
    /// </summary>
    private static (string, string) GetDialogTextKeys(DiscardMode discardMode)
    {
        string handDescriptionKey = string.Empty;
        string actionKey = string.Empty;
        switch (discardMode)
        {
            case CardEffectChooseDiscard.DiscardMode.Discard:
                handDescriptionKey = "ScreenDeck_Select_CardEffectChooseDiscard";
                actionKey = "ScreenDeck_Discard_Action";
                break;
            case CardEffectChooseDiscard.DiscardMode.Consume:
                handDescriptionKey = "ScreenDeck_Select_CardEffectChooseConsume";
                actionKey = "ScreenDeck_Consume_Action";
                break;
            case CardEffectChooseDiscard.DiscardMode.ConsumeOthers:
                handDescriptionKey = "ScreenDeck_Select_CardEffectChooseKeepOne";
                actionKey = "ScreenDeck_Keep_Action";
                break;
            case CardEffectChooseDiscard.DiscardMode.ConsumeAndForge:
                handDescriptionKey = "ScreenDeck_Select_CardEffectChooseConsume";
                actionKey = "ScreenDeck_Consume_Action";
                break;
            default:
                Log.Error(LogGroups.Gameplay, $"Unhandled DiscardMode in CardEffectChooseDiscard: {discardMode}");
                break;
        }

        return (handDescriptionKey, actionKey);
    }

    /// <summary>
    /// Counts hand cards that are neither the played card nor excluded by CardFilterFunc. Example:
    /// a hand of four holding the played card and one Infusion card gives 2. The pooled list goes
    /// back to the pool when the using scope ends.
    /// </summary>
    private int GetNumCardTargets(CardState playedCard, ICoreGameManagers coreGameManagers)
    {
        var handCards = coreGameManagers.GetCardManager().GetHand(false);
        if (handCards.Count == 0)
        {
            return 0;
        }

        using var __check_pooledobj__ = LansaLix.GenericPools.GetList<CardState>(out List<CardState> validCards);

        foreach (CardState cardState in handCards)
        {
            if (cardState == playedCard)
            {
                continue;
            }

            if (CardFilterFunc(cardState))
            {
                continue;
            }

            validCards.Add(cardState);
        }
        return validCards.Count;
    }

    /// <summary>
    /// True means the card cannot be chosen. Infusion cards are excluded in every mode, Persistent
    /// cards only in Discard mode, so consume modes can still take a Persistent card.
    /// </summary>
    private bool CardFilterFunc(CardState cardState)
    {
        // A card is excluded here only when it both shares the source card's ID and carries the
        // Ephemeral trait; a non-ephemeral card with that ID stays selectable.
        if (_excludeEphemeralCopies && _sourceCardState != null && _sourceCardState.GetID() == cardState.GetID())
        {
            if (cardState.HasTrait<CardTraitEphemeral>())
            {
                return true;
            }
        }
        if (cardState.HasTrait<CardTraitInfusion>())
        {
            return true;
        }
        if (_discardMode == CardEffectChooseDiscard.DiscardMode.Discard && cardState.HasTrait<CardTraitPersistent>())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds one DiscardCardParams marking the removal as card-triggered and not played, branches
    /// on the mode, then refreshes the hand and may add a replacement. With no selected room it
    /// does nothing, since ember and forge values are derived through the room.
    /// </summary>
    private IEnumerator HandleChooseCard(CardState chosenCard, CardManager cardManager, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        PlayerManager playerManager = coreGameManagers.GetPlayerManager();
        var roomManager = coreGameManagers.GetRoomManager();
        var saveManager = coreGameManagers.GetSaveManager();
        RoomState selectedRoom = roomManager.GetRoom(roomManager.GetSelectedRoom());
        if (selectedRoom == null)
        {
            yield break;
        }

        CardManager.DiscardCardParams destroyCardParams = new CardManager.DiscardCardParams();
        destroyCardParams.triggeredByCard = true;
        destroyCardParams.discardCard = chosenCard;
        destroyCardParams.triggeredCard = _sourceCardState;
        destroyCardParams.wasPlayed = false;

        // Each branch computes its rewards from a card before that card is removed.
        switch (_discardMode)
        {
            case CardEffectChooseDiscard.DiscardMode.Discard:
                {
                    yield return cardManager.DiscardCard(destroyCardParams);
                    break;
                }
            case CardEffectChooseDiscard.DiscardMode.Consume:
                {
                    // Gain ember based on destroyed card cost
                    if (TryGetSmeltedCardEmberAmount(chosenCard, selectedRoom, coreGameManagers, out int smeltedAmount))
                    {
                        playerManager.AddEnergy(smeltedAmount);
                    }

                    yield return cardManager.ConsumeCardWithoutPlaying(destroyCardParams);
                    break;
                }
            case CardEffectChooseDiscard.DiscardMode.ConsumeOthers:
                {
                    // Each card except the chosen one is consumed in turn, walking from the last
                    // index to the first; its forge and ember are summed before it is consumed and
                    // granted once after the loop.
                    using var __check_pooledobj__ = LansaLix.GenericPools.GetList<CardState>(out List<CardState> handCards, cardManager.GetHand(false));
                    int totalEmber = 0;
                    int totalSmelt = 0;
                    for (int i = handCards.Count - 1; i >= 0; --i)
                    {
                        CardState handCard = handCards[i];
                        if (handCard == chosenCard)
                        {
                            continue;
                        }

                        if (TryGetSmeltedCardForgeAmount(handCard, selectedRoom, coreGameManagers, out int smeltedForgeAmount))
                        {
                            totalSmelt += smeltedForgeAmount;
                        }

                        if (TryGetSmeltedCardEmberAmount(handCard, selectedRoom, coreGameManagers, out int smeltedEmberAmount))
                        {
                            totalEmber += smeltedEmberAmount;
                        }

                        destroyCardParams.discardCard = handCard;
                        yield return cardManager.ConsumeCardWithoutPlaying(destroyCardParams);
                    }

                    // Totals are granted only when positive. Example: two other cards worth 2
                    // ember each give a single AddEnergy(4). This mode adds forge points without
                    // the room notification that ConsumeAndForge shows.
                    if (totalSmelt > 0)
                    {
                        saveManager.AdjustForgePoints(totalSmelt, null);
                    }

                    if (totalEmber > 0)
                    {
                        playerManager.AddEnergy(totalEmber);
                    }

                    cardManager.RefreshHandCards(true);
                    // ConsumeOthers returns here, so it never receives a replacement card even
                    // when a pool is configured.
                    yield break;
                }
            case CardEffectChooseDiscard.DiscardMode.ConsumeAndForge:
                {
                    // Progress Forge based on destroyed card cost
                    if (TryGetSmeltedCardForgeAmount(chosenCard, selectedRoom, coreGameManagers, out int smeltedForgeAmount))
                    {
                        // Forge points are saved and then announced on the selected room.
                        saveManager.AdjustForgePoints(smeltedForgeAmount, null);
                        CardForgeHelper.ShowRoomForgedNotification(smeltedForgeAmount, selectedRoom, sysManagers);
                    }

                    // Gain ember based on destroyed card cost
                    if (TryGetSmeltedCardEmberAmount(chosenCard, selectedRoom, coreGameManagers, out int smeltedEmberAmount))
                    {
                        playerManager.AddEnergy(smeltedEmberAmount);
                    }

                    yield return cardManager.ConsumeCardWithoutPlaying(destroyCardParams);
                    break;
                }
            default:
                break;
        }

        // Refresh after Discard, Consume and ConsumeAndForge, before any replacement is added.
        cardManager.RefreshHandCards(true);

        CardPool cardPoolForReplacement = _poolForReplacementCard;
        if(cardPoolForReplacement != null)
        {
            using var __check_pooledobj__ = LansaLix.GenericPools.GetList<CardData>(out List<CardData> allChoices);
            allChoices.EnsureCapacity(cardPoolForReplacement.GetNumCards());

            cardPoolForReplacement.GetAllChoices(allChoices);
            // Keeps only pool cards with the same rarity, card type and linked class ID as the
            // chosen card, and drops the chosen card's own data so it cannot come back unchanged.
            if (_replacementMustBeSimilar)
            {
                for (int i = allChoices.Count - 1; i >= 0; i--)
                {
                    CardData cardData = allChoices[i];
                    if (chosenCard.GetRarity() != cardData.GetRarity() 
                        || chosenCard.GetCardType() != cardData.GetCardType() 
                        || chosenCard.GetLinkedClassID() != cardData.GetLinkedClassID()
                        || chosenCard.GetCardDataID() == cardData.GetID())
                    {
                        // Walking backward keeps RemoveAt from skipping the entry that shifts into
                        // the removed slot.
                        allChoices.RemoveAt(i);
                    }
                }
            }
            if (allChoices.Count > 0)
            {
                // Drawn from the battle RNG stream and added straight to the hand.
                CardData randomChoice = allChoices.RandomElement(RngId.Battle);
                cardManager.AddNewCard(randomChoice, CardPile.HandPile);
                cardManager.RefreshHandCards(true);
            }
            else 
            {
                // Fallback to upgrading existing card
                var addCardParams = new CardManager.AddCardUpgradingInfo();
                // Reached when the pool is empty or filtering removed every entry; the copy built
                // from the chosen card's data also carries over the chosen card's modifiers.
                addCardParams.copyModifiersFromCard = chosenCard;

                var cardDataID = chosenCard.GetCardDataID();
                CardData upgradingCardData = coreGameManagers.GetAllGameData().FindCardData(cardDataID);
                CardState upgradingCardState = cardManager.AddNewCardCopy(upgradingCardData, chosenCard, CardPile.HandPile, false, addCardParams);
                // Texts are refreshed only when the copy was created; a null result adds nothing.
                if(upgradingCardState != null)
                {
                    upgradingCardState.UpdateDamageText();
                    upgradingCardState.UpdateCardBodyText();
                }
            }
        }
    }

    /// <summary>
    /// Drives the bonus preview while the player moves focus. The callback receives only the UI, so
    /// managers come from the global instance, and nothing is shown when it is missing or no room
    /// is selected. Discard shows no bonus; ConsumeOthers and ConsumeAndForge write zero when focus
    /// is null.
    /// </summary>
    private void HandleSelectCard(CardState selectedCard, HandSelectionUI handSelectionUI)
    {
        AllGameManagers allGameManagers = AllGameManagers.Instance.OrNull();
        if (allGameManagers == null) { return; }

        var coreGameManagers = allGameManagers.GetCoreManagers();
        var roomManager = coreGameManagers.GetRoomManager();
        RoomState selectedRoom = roomManager.GetRoom(roomManager.GetSelectedRoom());
        if (selectedRoom == null)
        {
            return;
        }

        switch (_discardMode)
        {
            case CardEffectChooseDiscard.DiscardMode.Discard:
                break;
            case CardEffectChooseDiscard.DiscardMode.Consume:
                if (selectedCard != null && TryGetSmeltedCardEmberAmount(selectedCard, selectedRoom, coreGameManagers, out int emberAmount))
                {
                    handSelectionUI.SetBonusEmber(emberAmount);
                }
                break;
            case CardEffectChooseDiscard.DiscardMode.ConsumeOthers:
                int consumeOthersTotalForgePoints = 0;
                int consumeOthersTotalEmber = 0;
                if (selectedCard != null)
                {
                    // Sums the same per-card values that HandleChooseCard grants in ConsumeOthers,
                    // so the preview matches the reward.
                    foreach (CardState handCard in coreGameManagers.GetCardManager().GetHand(false))
                    {
                        if(handCard == selectedCard) { continue; }

                        if (TryGetSmeltedCardForgeAmount(handCard, selectedRoom, coreGameManagers, out int smeltedForgeAmount))
                        {
                            consumeOthersTotalForgePoints += smeltedForgeAmount;
                        }

                        if (TryGetSmeltedCardEmberAmount(handCard, selectedRoom, coreGameManagers, out int smeltedEmberAmount))
                        {
                            consumeOthersTotalEmber += smeltedEmberAmount;
                        }
                    }
                }
                handSelectionUI.SetBonusForgePoints(consumeOthersTotalForgePoints);
                handSelectionUI.SetBonusEmber(consumeOthersTotalEmber);
                break;
            case CardEffectChooseDiscard.DiscardMode.ConsumeAndForge:
                int consumeForgeTotalForgePoints = 0;
                int consumeForgeTotalEmber = 0;
                if (selectedCard != null)
                {
                    if(TryGetSmeltedCardForgeAmount(selectedCard, selectedRoom, coreGameManagers, out int smeltedForgeAmount))
                    {
                        consumeForgeTotalForgePoints += smeltedForgeAmount;
                    }
                    if(TryGetSmeltedCardEmberAmount(selectedCard, selectedRoom, coreGameManagers, out int smeltedEmberAmount))
                    {
                        consumeForgeTotalEmber += smeltedEmberAmount;
                    }
                }
                handSelectionUI.SetBonusForgePoints(consumeForgeTotalForgePoints);
                handSelectionUI.SetBonusEmber(consumeForgeTotalEmber);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Forge points come from unmodified cost plus refine bonus, passed through the room's
    /// modifier; true only when the result is positive. Example: cost 2 with refine 1 hands the
    /// room 3. Unlike ember, this is not gated by _getEmberForCost.
    /// </summary>
    private bool TryGetSmeltedCardForgeAmount(CardState cardState, RoomState selectedRoom, ICoreGameManagers coreGameManagers, out int forgeAmount)
    {
        int cost = cardState.GetCostWithoutAnyModifications();
        int refineBonus = GetRefineBonusForSmelt(cardState, coreGameManagers);
        int cardCost = cost + refineBonus;

        forgeAmount = selectedRoom.GetRoomStateModifiedForgePointsForCostStat(cardCost, cardState, coreGameManagers);
        return forgeAmount > 0;
    }

    /// <summary>
    /// Room-modified ember plus the relic manager's extra smelt ember, both taken from the same
    /// cost-plus-refine value. Example: cost 3, no refine, room returns 3, relics add 1, giving 4.
    /// </summary>
    private bool TryGetSmeltedCardEmberAmount(CardState cardState, RoomState selectedRoom, ICoreGameManagers coreGameManagers, out int emberAmount)
    {
        emberAmount = 0;
        if (_getEmberForCost)
        {
            RelicManager relicManager = coreGameManagers.GetRelicManager();
            int cost = cardState.GetCostWithoutAnyModifications();
            int refineBonus = GetRefineBonusForSmelt(cardState, coreGameManagers);
            int cardCost = cost + refineBonus;

            emberAmount = selectedRoom.GetRoomStateModifiedEmberForCostStat(cardCost, cardState, coreGameManagers);
            emberAmount += relicManager.GetAdditionalSmeltEmber(cardCost, cardState);
        }

        return emberAmount > 0;
    }

    private static int GetRefineBonusForSmelt(CardState chosenCard, ICoreGameManagers coreGameManagers)
    {
        // In preview mode the refine bonus is left out of the cost.
        if (coreGameManagers.GetSaveManager().PreviewMode)
        {
            return 0;
        }
        // A card without the Refine trait adds nothing.
        if (chosenCard.TryGetTraitState(out CardTraitRefine cardTraitRefine))
        {
            return cardTraitRefine.GetTotalRefineBonus(chosenCard);
        }
        return 0;
    }
}
