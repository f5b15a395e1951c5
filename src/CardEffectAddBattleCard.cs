/*
 * Spawns one or more random cards from a configured pool into a chosen pile during battle. It runs
 * as a coroutine that yields only while relic discard effects run. Setup turns the require-space
 * flag into CanPlayWhenHandFull. ApplyEffect then handles each spawn in turn: it filters the pool,
 * optionally drops class-mismatched cards and cards already in hand, works out a placement slot
 * from the room's characters, builds the upgrade info and adds the card through the card manager.
 * Pooled lists are borrowed for the whole loop and cleared before each reuse.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[SearchWindowPath("Cards")]
public sealed class CardEffectAddBattleCard : CardEffectBase, ICardEffectAddsCards
{

    /// <summary>
    /// Fixed to false here and for preview mode below; only the hand-full rule varies per instance.
    /// </summary>
    public override bool CanPlayAfterBossDead => false;
    
    public override bool CanApplyInPreviewMode => false;

    /// <summary>
    /// Reports the value Setup derives from the require-space flag. The backing field starts true,
    /// so before Setup the effect counts as playable with a full hand.
    /// </summary>
    public override bool CanPlayWhenHandFull => _canPlayWhenHandFull;

    private bool _canPlayWhenHandFull = true;

    /// <summary>
    /// Labels the generic effect parameters for the editor, which shows which getter holds which
    /// setting: ParamInt is the target pile (shown as a CardPile enum), AdditionalParamInt the
    /// spawn count, ParamBool the require-space flag and ParamBool2 the skip-if-in-hand flag.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Target Card Pile", "", typeof(CardPile), false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt), new PropDescription("Num Cards", "", null, false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Optional Upgrade", "", null, false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.FilterBasedOnMainSubClass), new PropDescription("Filter Based On Main Subclass", "", null, false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.CopyModifiersFromSource), new PropDescription("Copy Modifiers From Source", "", null, false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardPool), new PropDescription("Card Pool", "", null, false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter), new PropDescription("Card Filter", "", null, false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Require Space In Hand", "If enabled, will check if the player's hand is full", null, false) }
            ,{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2), new PropDescription("Skip If Already In Hand", "If enabled, only adds a card when you don't already have it in hand", null, false) }
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        // Enabling "Require Space In Hand" makes the effect unplayable with a full hand; leaving
        // it off keeps the default of true.
        _canPlayWhenHandFull = cardEffectState.GetParamBool() == false;
    }

    /// <summary>
    /// Static text lookup that ignores the effect data and always returns the same localized
    /// string.
    /// </summary>
    public static void GetCardText(CardEffectData cardEffectData, out string outText)
    {
        outText = "CardEffectAddBattleCard_CardText".Localize();
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        // This flag only matters when the target pile is the hand; see the duplicate check inside
        // the loop.
        bool avoidSpawningMultiCopies = cardEffectState.GetParamBool2();

        // Counts of zero or below are raised to one, so an unset count still spawns a single card.
        int numCardsToSpawn = Mathf.Max(1, cardEffectState.GetAdditionalParamInt());

        int actualNumCardsToSpawn = numCardsToSpawn;
        // When the hand has room, the placement total is capped by it: max 10, 8 in hand and 3
        // requested gives 2. When the hand is full or over, room is zero or negative and the
        // requested count is kept. The loop below still runs the full requested count; the capped
        // value is only used as the spread size for fallback placement.
        int handRoomLeft = cardManager.GetMaxHandSize() - cardManager.GetNumCardsInHand();
        if (handRoomLeft > 0)
        {
           actualNumCardsToSpawn = Mathf.Min(actualNumCardsToSpawn, handRoomLeft);
        }

        // Both pooled lists are held for the whole coroutine, across any yields, and are cleared
        // before each use inside an iteration.
        using (LansaLix.GenericPools.GetList(out List<CharacterState> targetsList))
        using (LansaLix.GenericPools.GetList(out List<CardData> cardDataFilteredList))
        {
            for (int i = 0; i < numCardsToSpawn; i++)
            {
                if (cardEffectState == null || cardEffectParams == null)
                {
                    break;
                }

                // Read again each iteration from ParamInt and cast straight to the enum.
                CardPile numberToCardPile = (CardPile) cardEffectState.GetParamInt();

                cardDataFilteredList.Clear();

                // A false result skips only this spawn. The iteration still counts toward the loop
                // total, so fewer cards than requested can end up added; the other continue
                // statements below behave the same way.
                if (!cardEffectState.GetFilteredCardListFromPool(coreGameManagers.GetRelicManager(), ref cardDataFilteredList))
                {
                    continue;
                }

                //filter the card list by the character class we have if this cardEffectState is set to do that
                if (cardEffectState.GetFilterBasedOnMainSubClass())
                {
                    ClassData mainClass = saveManager.GetMainClass();
                    ClassData subClass = saveManager.GetSubClass();

                    // Walks backwards so RemoveAt does not shift entries that are still to be
                    // visited. Cards with no linked class always stay; a linked card stays only if
                    // its class is the saved main class or subclass.
                    for (int j = cardDataFilteredList.Count - 1; j >= 0; j--)
                    {
                        if (cardDataFilteredList[j].GetLinkedClass() != null && cardDataFilteredList[j].GetLinkedClass() != mainClass && cardDataFilteredList[j].GetLinkedClass() != subClass)
                        {
                            cardDataFilteredList.RemoveAt(j);
                        }
                    }
                }


                // An emptied list skips this spawn rather than ending the loop.
                if (cardDataFilteredList.Count == 0)
                {
                    continue;
                }

                // Drawn from the battle random stream with one pick per iteration, so repeated
                // spawns can pick the same card.
                int randCardIdx = RandomManager.Range(0, cardDataFilteredList.Count, RngId.Battle);

                CardData cardDataToAdd = cardDataFilteredList[randCardIdx];

                if (avoidSpawningMultiCopies == true && numberToCardPile == CardPile.HandPile)
                {
                    bool alreadyHaveCard = false;

                    // Matches by card data ID, so any card in hand with the same ID counts as a
                    // duplicate and this spawn is dropped.
                    List<CardState> hand = cardManager.GetHand(false);
                    string cardDataToAddID = cardDataToAdd.GetID();
                    for(int curCardIndex = 0; curCardIndex < hand.Count; curCardIndex++)
                    {
                        if (hand[curCardIndex].GetCardDataID() == cardDataToAddID)
                        {
                            alreadyHaveCard = true;
                            break;
                        }
                    }

                    if (alreadyHaveCard == true)
                    {
                        continue;
                    }
                }

                // These two values are passed to AddNewCardWithSpecialPlacement as the new card's
                // position and the total it is placed among.
                int cardIndexInPile = 0;
                int numCardsOfPileSize = 0;

                targetsList.Clear();

                //if we're applied on a target and its room is valid, check characters of the room that have this status to know where to place it in the pile relative to those
                RoomState roomToCheck = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
                CharacterState targetToCheck = cardEffectParams.selfTarget;

                if (targetToCheck != null && roomToCheck != null)
                {
                    roomToCheck.AddCharactersToList(targetsList, targetToCheck.GetTeamType());

                    // Counts each character that holds a trigger with an effect of this same type,
                    // once per character, since the first match breaks out of both inner loops. If
                    // the self target is among them, its ordinal becomes the index. For example,
                    // with three allies where the first and third match and the self target is the
                    // third, the index is 1 and the size is 2.
                    for (int tIndex = 0; tIndex < targetsList.Count; tIndex++)
                    {
                        CharacterState curTargetState = targetsList[tIndex];
                        using (GenericPools.GetList(out List<CharacterTriggerState> triggerList, curTargetState.GetTriggers()))
                        {
                            foreach (CharacterTriggerState curTrigger in triggerList)
                            {
                                List<CardEffectState> curEffectStates = curTrigger.GetEffects(true);

                                bool isThisEffect = false;

                                foreach (CardEffectState curEffectState in curEffectStates)
                                {
                                    if (curEffectState.GetCardEffect() is CardEffectAddBattleCard)
                                    {
                                        //our current card is linked to this target, the spawned card index should be this useIndex if we hit our target
                                        if (targetToCheck == curTargetState)
                                        {
                                            cardIndexInPile = numCardsOfPileSize;
                                        }

                                        isThisEffect = true;
                                        ++numCardsOfPileSize;
                                        break;
                                    }
                                }

                                if (isThisEffect == true)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                
                //if we never found our target in our use list, just put the card in order of spawn
                if (cardIndexInPile == 0 && numCardsOfPileSize == 0)
                {
                    cardIndexInPile = i;
                    numCardsOfPileSize = actualNumCardsToSpawn;
                }

                var addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo();

                var upgradeData = cardEffectState.GetParamCardUpgradeData();
                if (upgradeData != null)
                {
                    addCardUpgradingInfo.upgradeDatas.Add(upgradeData);
                }
                // Every upgrade on the spawned card is marked temporary, with the parent card of
                // this effect recorded as the source.
                addCardUpgradingInfo.tempCardUpgrade = true;
                addCardUpgradingInfo.upgradingCardSource = cardEffectState.GetParentCardState();
                
                if (cardEffectState.GetCopyModifiersFromSource())
                {
                    // Modifiers are copied from the played card, unless the self target has a
                    // spawner card, in which case that card is used instead.
                    addCardUpgradingInfo.ignoreTempUpgrades = cardEffectState.GetIgnoreTempModifiersFromSource();
                    addCardUpgradingInfo.copyModifiersFromCard = cardEffectParams.playedCard;
                    
                    if (cardEffectParams.selfTarget != null && cardEffectParams.selfTarget.GetSpawnerCard() != null)
                    {
                        addCardUpgradingInfo.copyModifiersFromCard = cardEffectParams.selfTarget.GetSpawnerCard();
                    }

                    // For the discard pile, balance data lists extra upgrades. Each one is added
                    // when its check upgrade is null or the modifier source already has it;
                    // nothing is added when there is no source card.
                    if (numberToCardPile == CardPile.DiscardPile)
                    {
                        var cardUpgradesOnAddCardToDiscardPile = coreGameManagers.GetAllGameData().GetBalanceData().GetCardUpgradesOnAddCardToDiscardPile();

                        var copyModifiersFromCard = addCardUpgradingInfo.copyModifiersFromCard;
                        if (copyModifiersFromCard != null)
                        {
                            foreach (var upgradeSetup in cardUpgradesOnAddCardToDiscardPile)
                            {
                                if (upgradeSetup.UpgradeToCheck == null || copyModifiersFromCard.HasUpgrade(upgradeSetup.UpgradeToCheck))
                                {
                                    addCardUpgradingInfo.upgradeDatas.Add(upgradeSetup.UpgradeToAdd);
                                }
                            }
                        }
                    }
                }

                var newCardState = cardManager.AddNewCardWithSpecialPlacement(cardDataToAdd, numberToCardPile, false, false, cardIndexInPile, numCardsOfPileSize, addCardUpgradingInfo);
                // A card added to the discard pile runs on-discard relic effects with wasPlayed
                // false, and the coroutine waits for them before the next spawn. A null result or
                // any other pile skips this step.
                if (newCardState != null && numberToCardPile == CardPile.DiscardPile)
                {
                    yield return relicManager.ApplyOnDiscardRelicEffects(new CardManager.DiscardCardParams
                    {
                        discardCard = newCardState,
                        wasPlayed = false
                    });
                }
            }
        }
    }
}
