/*
 * Relic effect that adds a built set of cards to the deck at the start of a run. ApplyEffect asks
 * the CardSetBuilder for the cards to add and, in a separate list, the cards to showcase. It adds
 * each collected card to the deck, attaching the class starter upgrade when the save manager says
 * it applies. CopyStartOfRunShowcaseCards hands on the showcase list that ApplyEffect filled, so
 * it must run after ApplyEffect; the bool parameter suppresses it.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectAddCardSetStartOfRun : RelicEffectBase, ITurnPhaseStartOfRunRelicEffect
{
    CardSetBuilder cardSetBuilder;
    bool doNotShowcaseCards;
    /// <summary>
    /// Filled by CollectCards during ApplyEffect and read later by CopyStartOfRunShowcaseCards.
    /// </summary>
    List<CardData> showcaseCards = new List<CardData>(20);

    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions()
    {
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Do not show at start?")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardSetBuilder), new PropDescription("Card Set Builder")
        }
    };

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        cardSetBuilder = _srcRelicEffectData.GetParamCardSetBuilder();
        doNotShowcaseCards = _srcRelicEffectData.GetParamBool();
    }

    public void ApplyEffect(RelicEffectParams relicEffectParams)
    {
        // Cleared before any check, so a failed call leaves no showcase cards from an earlier
        // call.
        showcaseCards.Clear();
        if (cardSetBuilder == null)
        {
            Log.Error(LogGroups.Gameplay, "Cannot add card set to the deck, CardSetBuilder must be initialized first");
            return;
        }

        // A second check, made against the relic effect data; its error message names the relic.
        if (_srcRelicEffectData.GetParamCardSetBuilder() == null)
        {
            Log.Error(LogGroups.Gameplay, "Cannot add card set to the deck, CardSetBuilder must be assigned to relic effect on - '" + _srcRelicData.name + "'");
            return;
        }

        List<CardData> cardList = new List<CardData>();
        cardSetBuilder.CollectCards(cardList, relicEffectParams.saveManager, relicEffectParams.relicManager, showcaseCards);

        ClassData mainClass = relicEffectParams.saveManager.GetMainClass();
        ClassData subClass = relicEffectParams.saveManager.GetSubClass();

        foreach (CardData cardData in cardList)
        {
            CardStateModifiers startingUpgrade = null;

            if (SaveManager.CheckIfCardShouldBeUpgradedByClassStarterUpgrade(cardData, mainClass, subClass))
            {
                // The main class's starter upgrade takes priority, and the subclass's is used only
                // when the main class has none. If neither has one, startingUpgrade stays null and
                // the card is added plain.
                CardUpgradeData starterClassCardUpgrade = mainClass.GetStarterCardUpgrade() != null ? mainClass.GetStarterCardUpgrade() : subClass.GetStarterCardUpgrade();
                if (starterClassCardUpgrade != null)
                {
                    CardUpgradeState upgradeState = new CardUpgradeState();
                    upgradeState.Setup(starterClassCardUpgrade);

                    startingUpgrade = new CardStateModifiers();
                    startingUpgrade.AddUpgrade(upgradeState);
                }
            }
            
            relicEffectParams.saveManager.AddCardToDeck(cardData, startingUpgrade, false, 0, false, false, true, false, true);
        }
    }

    /// <summary>
    /// Appends to the caller's list rather than replacing it, and adds nothing when the bool
    /// parameter is set.
    /// </summary>
    public void CopyStartOfRunShowcaseCards(ref List<CardData> startOfRunShowcaseCards)
    {
        if (doNotShowcaseCards)
        {
            return;
        }

        startOfRunShowcaseCards.AddRange(showcaseCards);
    }
}
