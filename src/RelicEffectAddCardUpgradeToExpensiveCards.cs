/*
 * Relic effect that gives a temporary upgrade to cards whose cost without traits reaches a
 * threshold. It can be limited to one card type, and it can also include cards that consume
 * remaining energy. Every entry point runs the same filter and then re-checks the cost: the
 * upgrade is added when the card qualifies and removed when a card that has it no longer does.
 * Adding it during combat also fires OnTraitAdded for the card's matching traits, and the hand
 * view is refreshed whenever a card manager is supplied.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectAddCardUpgradeToExpensiveCards : RelicEffectBase, IPermanentUpgradeChangeRelicEffect, ICardModifierRelicEffect, IOnCardAddedToHandRelicEffect
{
    /// <summary>
    /// The same instance is passed to every AddUpgrade, HasUpgrade and RemoveUpgrade call in this
    /// class.
    /// </summary>
    CardUpgradeState upgradeState = new CardUpgradeState();
    /// <summary>
    /// CardType.Invalid means no type filter.
    /// </summary>
    CardType exclusiveType;
    /// <summary>
    /// Inclusive minimum cost without traits; for example, 3 admits a cost-3 card and rejects cost
    /// 2. Not compared for consume-remaining-energy cards.
    /// </summary>
    int costRequirement;
    bool includeConsumeEnergyTypeCards;

    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions()
    {
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Upgrade")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType), new PropDescription("Exclusive Card Type", "Optional Filter for Specific Card Type")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Cost Requirement")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Include Consume Energy Types")
        }
    };

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        exclusiveType = relicEffectData.GetParamCardType();
        costRequirement = relicEffectData.GetParamInt();
        includeConsumeEnergyTypeCards = relicEffectData.GetParamBool();

        CardUpgradeData cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
        upgradeState.Setup(cardUpgradeData, false, false);
        upgradeState.SetIsUnique(true);

        upgradeState.SetCardUpgradeDataId(nameof(RelicEffectAddCardUpgradeToExpensiveCards));
    }

    /// <summary>
    /// True only for a card that passes the filter and already carries the upgrade in its temporary
    /// modifiers.
    /// </summary>
    public bool HasAppliedCardStateModifiers(CardState cardState)
    {
        if (!IsCardOfInterest(cardState))
        {
            return false;
        }

        return cardState.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState);
    }

    /// <summary>
    /// Changes the card in place, adding or removing the upgrade as UpdateUpgradeApplication does,
    /// but without trait notification or a hand refresh.
    /// </summary>
    public bool PreviewPermanentCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, List<CardUpgradeState> cardUpgradeStatesPreview = null)
    {
        if (!IsCardOfInterest(cardState))
        {
            return false;
        }

        PreviewUpgradeApplication(cardState, cardUpgradeStatesPreview);
        return true;
    }

    public void OnPermanentCardUpgradeApplied(CardState cardState, CardManager cardManager)
    {
        if (!IsCardOfInterest(cardState))
        {
            return;
        }

        UpdateUpgradeApplication(cardState, cardManager);
    }

    /// <summary>
    /// Returns true whenever the card passed the filter, whether or not the upgrade changed.
    /// </summary>
    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
    {
        if (!IsCardOfInterest(cardState))
        {
            return false;
        }

        UpdateUpgradeApplication(cardState, cardManager);
        return true;
    }

    /// <summary>
    /// This effect provides no tooltip: the strings are empty and the result is always false.
    /// </summary>
    public bool GetTooltip(out string title, out string body)
    {
        title = string.Empty;
        body = string.Empty;
        return false;
    }

    /// <summary>
    /// Same update as ApplyCardStateModifiers, using the card manager from the core managers.
    /// </summary>
    public bool OnCardAdded(CardAddedToHandRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardState cardState = relicEffectParams.cardState;
        if (!IsCardOfInterest(cardState))
        {
            return false;
        }

        UpdateUpgradeApplication(cardState, coreGameManagers.GetCardManager());
        return true;
    }

    // Filters

    private bool IsCardOfInterest(CardState cardState)
    {
        // Null cards are ignored.
        if (cardState == null)
        {
            return false;
        }

        // state doesn't meet exclusive type
        if (exclusiveType != CardType.Invalid && exclusiveType != cardState.GetCardType())
        {
            // A set type rejects every other type, even cards already holding the upgrade, so
            // those are never updated here.
            return false;
        }

        // state already has the upgrade, so we might want to process it (either removal of our upon cost changes)
        if (cardState.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState))
        {
            // A card holding the upgrade always passes, so the later cost check can remove the
            // upgrade once the cost drops below the threshold.
            return true;
        }

        // if we made it here, the state doesn't have upgrade, so lets check the costs
        if (!DoesCardMeetCostRequirement(cardState))
        {
            return false;
        }

        return true;
    }

    private bool DoesCardMeetCostRequirement(CardState cardState)
    {
        // filter consume types
        if (cardState.IsConsumeRemainingEnergyCostType() && includeConsumeEnergyTypeCards)
        {
            // Consume-remaining-energy cards qualify only through the bool parameter, and their
            // cost is never compared with the threshold.
            return true;
        }
        else if (!cardState.IsConsumeRemainingEnergyCostType() && cardState.GetCostWithoutTraits() >= costRequirement)
        {
            return true;
        }

        return false;
    }

    // Upgrade logic

    private void PreviewUpgradeApplication(CardState cardState, List<CardUpgradeState> cardUpgradeStatesPreview)
    {
        // Cost is checked before presence: a non-qualifying card only loses the upgrade, and a
        // qualifying card only gains it if missing.
        if (!DoesCardMeetCostRequirement(cardState))
        {
            if (cardState.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState))
            {
                cardState.GetTemporaryCardStateModifiers().RemoveUpgrade(upgradeState);
                cardState.UpdateCardBodyText();
            }
        }
        else if (DoesCardMeetCostRequirement(cardState) && !cardState.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState))
        {
            cardState.GetTemporaryCardStateModifiers().AddUpgrade(upgradeState);
            cardState.UpdateCardBodyText();
        }
    }

    private void UpdateUpgradeApplication(CardState cardState, CardManager cardManager)
    {
        // Removal runs only when the upgrade is present, so cards that never had it are left
        // untouched.
        if (!DoesCardMeetCostRequirement(cardState))
        {
            if (cardState.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState))
            {
                cardState.GetTemporaryCardStateModifiers().RemoveUpgrade(upgradeState);
                cardState.UpdateCardBodyText();

                if (cardManager != null)
                {
                    cardManager.RefreshCardInHand(cardState);
                }
            }
        }
        else if (!cardState.GetTemporaryCardStateModifiers().HasUpgrade(upgradeState))
        {
            cardState.GetTemporaryCardStateModifiers().AddUpgrade(upgradeState);
            // Traits are notified only when the upgrade is added, before the body text is rebuilt.
            NotifyTraitsAdded(cardState, upgradeState);
            cardState.UpdateCardBodyText();

            if (cardManager != null)
            {
                cardManager.RefreshCardInHand(cardState);
            }
        }
    }

    private void NotifyTraitsAdded(CardState cardState, CardUpgradeState upgradeState)
    {
        // Each guard returns silently, so there is no notification before the main scene managers
        // exist or outside a running combat.
        if (AllGameManagers.Instance == null)
        {
            return;
        }
        if (!AllGameManagers.Instance.AreMainSceneOnlyManagersInitialized())
        {
            return;
        }
        ICoreGameManagers coreGameManagers = AllGameManagers.Instance.GetCoreManagers();

        if (!coreGameManagers.GetCombatManager().GetIsRunningCombat())
        {
            return;
        }

        // For every trait data the upgrade grants, each of the card's trait states built from that
        // same data gets OnTraitAdded.
        foreach (CardTraitData upgradeTraitTrigger in upgradeState.GetTraitDataUpgrades())
        {
            foreach (CardTraitState cardTrigger in cardState.GetTraitStates())
            {
                if (cardTrigger.GetCardTraitData() == upgradeTraitTrigger)
                {
                    cardTrigger.OnTraitAdded(cardState, coreGameManagers);
                }
            }
        }
    }
}
