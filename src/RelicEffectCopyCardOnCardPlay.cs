/*
 * When a card is played directly, adds copies of it if it matches the configured type and required
 * traits, can be copied and is not an ability. Each copy can carry an optional temporary upgrade
 * and copies modifiers from the played card. A copy goes to the hand while the hand is below its
 * size limit, and to the deck otherwise. If the hand is full and the upgrade has the ephemeral
 * trait, a copy is put in the discard pile and purged instead. The champion exclusion is checked
 * in the apply step, not in the test.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectCopyCardOnCardPlay : RelicEffectBase, ICardPlayedRelicEffect
{
    /// <summary>
    /// CardType.Invalid means any card type passes the type check.
    /// </summary>
    private CardType cardType;
    private CardUpgradeData optionalCardUpgradeDataToAdd;
    private int numCopies;
    private bool isPermanentCopy;
    private bool _excludeChampions;
    /// <summary>
    /// Held as trait state names and compared by name against the played card's traits.
    /// </summary>
    private List<string> requiredTraits = new List<string>();
    
    public CardType CardType => this.cardType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType), new PropDescription("Card Type", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade", "Applied to copied card") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits), new PropDescription("Required Traits", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Number of Copies", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Copy is Permanent", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool2), new PropDescription("Exclude Champions", "If turned on, champions do not get bonus attack.") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        this.cardType = relicEffectData.GetParamCardType();
        this.optionalCardUpgradeDataToAdd = relicEffectData.GetParamCardUpgradeData();
        // Cleared first so that a repeated Initialize does not pile up duplicate names.
        this.requiredTraits.Clear();
        foreach (CardTraitData trait in relicEffectData.GetTraits())
        {
            this.requiredTraits.Add(trait.GetTraitStateName());
        }

        this.numCopies = relicEffectData.GetParamInt();
        this.isPermanentCopy = relicEffectData.GetParamBool();
        this._excludeChampions = relicEffectData.GetParamBool2();
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (this.cardType != CardType.Invalid && relicEffectParams.cardState.GetCardType() != this.cardType)
        {
            return false;
        }

        if (!relicEffectParams.fromDirectPlay)
        {
            return false;
        }

        if (relicEffectParams.cardState.IsAnyAbility())
        {
            return false;
        }

        if (!relicEffectParams.cardState.CanBeCopied())
        {
            return false;
        }

        // Every required trait must be found on the card; an empty list passes.
        foreach (string requiredTrait in this.requiredTraits)
        {
            bool flag = false;
            foreach (CardTraitData trait in relicEffectParams.cardState.GetTraits())
            {
                if (requiredTrait == trait.GetTraitStateName())
                {
                    flag = true;
                    break;
                }
            }

            if (!flag)
            {
                return false;
            }
        }
        
        return true;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();

        // Champions are skipped here, after the test has already passed, so the relic returns
        // without notifying.
        if (relicEffectParams.cardState.IsChampionCard() && _excludeChampions)
        {
            yield break;
        }
        
        CardState copyCardState = relicEffectParams.cardState;
        CardData copyCardData = coreGameManagers.GetAllGameData().FindCardData(copyCardState.GetCardDataID());
        // Captured once before the loop so that every copy is tagged from the original card's
        // flag.
        bool originalIsEventCachedCard = copyCardState.IsEventCachedCard;
        
        bool upgradeHasEphemeral = false;
        CardManager.AddCardUpgradingInfo upgradingInfo = new CardManager.AddCardUpgradingInfo();
        if (optionalCardUpgradeDataToAdd != null)
        {
            upgradingInfo.upgradeDatas.Add(optionalCardUpgradeDataToAdd);
            // The upgrade is added as a temporary one for each copy.
            upgradingInfo.tempCardUpgrade = true;

            upgradeHasEphemeral = optionalCardUpgradeDataToAdd.HasTrait<CardTraitEphemeral>();
        }
        upgradingInfo.upgradingCardSource = copyCardState;
        upgradingInfo.copyModifiersFromCard = copyCardState;
        upgradingInfo.ignoreTempUpgrades = false;
        
        // A count of 0 or less makes no copies, but the relic still notifies after the loop.
        for (int i = 0; i < numCopies; i++)
        {
            CardState copiedCard = null;
            // Hand size is checked on every pass. With three copies and one free slot, the first
            // copy goes to the hand and the others go to the deck, or to discard and purge when
            // the upgrade is ephemeral.
            if (cardManager.GetBelowHandSize())
            {
                copiedCard = cardManager.AddNewCardCopy(copyCardData, copyCardState, CardPile.HandPile,
                    isPermanentCopy, upgradingInfo, true);
            }
            else if (upgradeHasEphemeral)
            {
                // The hand-full error is shown, and the copy is made non-permanent in the discard
                // pile and then purged straight away.
                cardManager.ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
                CardState discardPileCopy = cardManager.AddNewCardCopy(copyCardData, copyCardState, CardPile.DiscardPile,
                    false, upgradingInfo, true);
                if (discardPileCopy != null)
                {
                    yield return cardManager.PurgeCard(discardPileCopy, true);
                }
            }
            else
            {
                copiedCard = cardManager.AddNewCardCopy(copyCardData, copyCardState, CardPile.DeckPile,
                    isPermanentCopy, upgradingInfo, true);
            }

            // Only copies added to the hand or the deck are tagged; the purged discard copy is
            // never assigned to copiedCard.
            if (copiedCard != null && originalIsEventCachedCard)
            {
                copiedCard.SetIsEventCachedCardDuplicate(true);
            }
        }
        
        // Notifies once, after all copies are made, however many there were.
        NotifyRoomRelicTriggered(coreGameManagers);
    }
}
