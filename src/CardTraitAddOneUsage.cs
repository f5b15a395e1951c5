/*
 * Holds two traits. CardTraitAllowUpgradeOnCardType answers an upgrade attempt with true only when
 * the card being upgraded is a spell or monster matching the configured type target.
 * CardTraitCopyOnPlay reacts to a card discarded after play by adding ParamInt temporary copies of
 * it to the hand. Each copy takes the optional ParamCardUpgradeData as a temp upgrade plus the
 * source card's modifiers, and the upgrade's traits are listed as keyword tooltips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.Serialization;

public sealed class CardTraitAllowUpgradeOnCardType : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardType), new PropDescription("Prevent Card Type") },
        };
    }

    /// <summary>
    /// Spell matches only the Spell target and Monster only the Monster target; any other pairing,
    /// including other card types, returns false.
    /// </summary>
    public override bool OnCardBeingUpgraded(CardState cardState, CardState upgradingCardSource, CardUpgradeState cardUpgradeState, ICoreGameManagers coreGameManagers)
    {
        var currentCardType = cardState.GetCardType();
        var paramDataCardType = GetParamCardType();

        if (currentCardType == CardType.Spell)
        {            
            if (paramDataCardType == CardStatistics.CardTypeTarget.Spell)
            {
                return true;
            }
        }

        if (currentCardType == CardType.Monster)
        {
            if (paramDataCardType == CardStatistics.CardTypeTarget.Monster)
            {
                return true;
            }
        }

        return false;
    }
}

public sealed class CardTraitCopyOnPlay : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Num Copies") },
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade") },
        };
    }

    public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
    {
        // Copies are made only for cards that were played, are present and can be copied.
        if(!discardCardParams.wasPlayed)
        {
            yield break;
        }

        if(discardCardParams.discardCard == null)
        {
            yield break;
        }

        if (!discardCardParams.discardCard.CanBeCopied())
        {
            yield break;
        }

        int charges = GetParamInt();
        CardManager cardManager = coreGameManagers.GetCardManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        CardState cardState = discardCardParams.discardCard;

        // ParamInt sets the copy count, and zero or a negative value adds none. Example: 2 makes
        // two separate AddNewCardCopy calls into the hand.
        for (int i = 0; i < charges; i++)
        {
            CardData cardData = saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());

            // A new upgrading info is built for each copy, and the upgrade is added to it only
            // when one is configured.
            CardManager.AddCardUpgradingInfo upgradeInfo = new CardManager.AddCardUpgradingInfo();
            if (GetCardTraitData().GetCardUpgradeDataParam() != null)
            {
                upgradeInfo.upgradeDatas.Add(GetCardTraitData().GetCardUpgradeDataParam());
            }
            // Copies are temporary: the upgrade is marked temp, the copy is not permanent, temp
            // upgrades are not ignored, and the source card's modifiers are copied over.
            upgradeInfo.tempCardUpgrade = true;
            upgradeInfo.upgradingCardSource = cardState;
            upgradeInfo.ignoreTempUpgrades = false;
            upgradeInfo.copyModifiersFromCard = cardState;

            cardManager.AddNewCardCopy(cardData, cardState, CardPile.HandPile, permanent: false, upgradeInfo);
        }
    }

    public override string GetCardText()
    {
        string text = LocalizationExtensions.Localize("CardTraitCopyOnPlay_CardText");
        return string.Format("<b>{0}</b>", text);
    }

    /// <summary>
    /// Adds one keyword tooltip for each trait the upgrade grants, using that trait's card text and
    /// tooltip text; with no upgrade, nothing is added.
    /// </summary>
    public override void CreateAdditionalTooltips(List<TooltipContent> tooltips)
    {
        CardUpgradeData cardUpgradeData = GetCardTraitData().GetCardUpgradeDataParam();

        if (cardUpgradeData != null)
        {
            TooltipContent traitTooltipContent;
            string cardText;
            string tooltipText;
            foreach (CardTraitData entry in cardUpgradeData.GetTraitDataUpgrades())
            {
                cardText = LocalizationExtensions.Localize(CardTraitData.GetTraitCardTextLocalizationKey(entry.traitStateName));
                tooltipText = LocalizationExtensions.Localize(CardTraitData.GetTraitTooltipTextLocalizationKey(entry.traitStateName));
                traitTooltipContent = new TooltipContent(cardText, tooltipText, TooltipDesigner.TooltipDesignType.Keyword);
                tooltips.Add(traitTooltipContent);
            }
        }
    }

    /// <summary>
    /// Same content as the list overload, built through the container; traits for which no tooltip
    /// instance is returned are skipped.
    /// </summary>
    public override void CreateAdditionalTooltips(TooltipContainer tooltipContainer)
    {
        CardUpgradeData cardUpgradeData = GetCardTraitData().GetCardUpgradeDataParam();
        if (cardUpgradeData != null)
        {
            foreach (var uiUpgrade in cardUpgradeData.GetTraitDataUpgrades())
            {
                TooltipUI traitTooltip = tooltipContainer.InstantiateTooltip(uiUpgrade.traitStateName, TooltipDesigner.TooltipDesignType.Keyword);
                if (traitTooltip == null)
                {
                    continue;
                }

                string cardText = LocalizationExtensions.Localize(CardTraitData.GetTraitCardTextLocalizationKey(uiUpgrade.traitStateName));
                string tooltipText = LocalizationExtensions.Localize(CardTraitData.GetTraitTooltipTextLocalizationKey(uiUpgrade.traitStateName));
                traitTooltip.Set(cardText, tooltipText, false);
            }
        }
    }
}
