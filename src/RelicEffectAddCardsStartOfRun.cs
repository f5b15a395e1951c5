/*
 * Relic effect that, at the start of a run, adds cards from a card pool to the saved deck: one
 * random pick or every pool choice. Each card the save manager accepts gets the optional upgrade
 * applied permanently. If any card was added, the relic is queued for a pending notification. A
 * property exposes the second bool for the relic tooltip.
 */
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectAddCardsStartOfRun : RelicEffectAddCardBase, ITurnPhaseStartOfRunRelicEffect
{
    CardUpgradeData cardUpgradeData;
    bool includeCardUpgradeTitleAndDescriptionInTooltip;

    public bool IncludeCardUpgradeTitleAndDescriptionInTooltip => includeCardUpgradeTitleAndDescriptionInTooltip;

    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions()
    {
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Get All Cards In Pool?")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardPool), new PropDescription("Card Pool")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Optional Card Upgrade")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool2), new PropDescription("Include upgrade in relic tooltip?", "Used to show the full title and description of the optional card upgrade in the tooltip for the relic.")
        }
    };
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        getAllCardsInPool = relicEffectData.GetParamBool();
        // Read only through the public property; this class does not use it otherwise.
        includeCardUpgradeTitleAndDescriptionInTooltip = relicEffectData.GetParamBool2();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
    }

    public void ApplyEffect(RelicEffectParams relicEffectParams)
    {
        // Set when at least one card reaches the deck, even when there is no upgrade data to
        // apply.
        bool hasAppliedUpgrade = false;
        CardState draftedCard = null;
        if (cardPool != null)
        {
            if (!getAllCardsInPool)
            {
                CardData card = cardPool.GetRandomChoice(RngId.SetupRun);
                // AddCardToDeck can return null; such a card gets no upgrade and does not count
                // toward the notification.
                draftedCard = relicEffectParams.saveManager.AddCardToDeck(card);
                if (draftedCard != null)
                {
                    hasAppliedUpgrade = true;
                    ApplyRelicUpgrade(draftedCard, relicEffectParams.saveManager);
                }
            }
            else 
            {
                // The pooled list from GenericPools is released when the using block ends.
                using (GenericPools.GetList<CardData>(out var allChoicesPoolContext))
                {
                    foreach (CardData card in cardPool.GetAllChoices(allChoicesPoolContext))
                    {
                        draftedCard = relicEffectParams.saveManager.AddCardToDeck(card);
                        if (draftedCard != null)
                        {
                            hasAppliedUpgrade = true;
                            ApplyRelicUpgrade(draftedCard, relicEffectParams.saveManager);   
                        }
                    }
                }
            }
        }
        
        if (hasAppliedUpgrade)
        {
            // Add pending notification for this relic
            relicEffectParams.relicManager.AddPendingNotification(this);
        }
    }

    private void ApplyRelicUpgrade(CardState cardState, SaveManager saveManager)
    {
        // Returns without change when the card, upgrade data or save manager is missing.
        if (cardState == null || cardUpgradeData == null || saveManager == null)
        {
            return;
        }
        // A new upgrade state per card, so no state object is shared between the added cards.
        CardUpgradeState upgradeState = new CardUpgradeState();
        upgradeState.Setup(cardUpgradeData);
        cardState.ApplyPermanentUpgrade(upgradeState, saveManager);
    }
}
