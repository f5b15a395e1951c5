/*
 * Runs a three-pass deck selection in which the player picks deck cards one at a time, then packs
 * the picked cards into a single boxed card that is added to the deck. GrantReward starts the
 * ShowDeckSelection coroutine. The coroutine opens the deck screen once per pass through the
 * inherited confirmation flow and waits for each screen to finish before starting the next. Picks
 * collect in the cardsChosen list, which the deck filter, the analytics event and BoxCards all
 * read. BoxCards runs only when all three picks are made. It stores each card as boxed and removes
 * it from the deck, then queues a load of the box card, which joins the deck carrying the stored
 * indexes.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using LansaLix.Loading;
using UnityEngine;

// Rewards a card using cards from the deck.
public sealed class GarfieldBoxesRewardData : GrantableRewardData, IGrantableDataFromFileLoadable
{
    /// <summary>
    /// Number of deck cards packed into one boxed card: the passes of the loop below, and the count
    /// that the check after it wants.
    /// </summary>
    private const int numCardsToSelect = 3;

    [Header("GarfieldBoxesRewardData")]
    [SerializeField] [AssertNotNull] private CardUpgradeMaskData unitFilterData;
    /// <summary>
    /// The card added to the deck as the box; LoadFromFile swaps it for the instance in the loaded
    /// game data with the same ID.
    /// </summary>
    [SerializeField] [AssertNotNull] private CardData          smallBoxCardData;

    /// <summary>
    /// Optional: when set, each picked card gets a fresh upgrade state of this data before it is
    /// boxed; when null, cards are boxed unchanged.
    /// </summary>
    [SerializeField] private CardUpgradeData unitUpgradeToApplyWhenBoxing;

    public override InteractionType interactionType => InteractionType.Targeted;

    public CardData GetSmallBoxCardData()
    {
        return smallBoxCardData;
    }

    public override void GrantReward(GrantParams grantParams)
    {
        // Hosts the selection coroutine on the save manager, so GrantReward returns before any
        // card is picked; the grant is reported from inside the coroutine.
        grantParams.coreGameManagers.GetSaveManager().StartCoroutine(ShowDeckSelection(grantParams));

    }

    private const string _firstPassUnitInstructionKey  = "SelectUnitToBox_FirstInstruction";
    private const string _secondPassUnitInstructionKey = "SelectUnitToBox_SecondInstruction";
    private const string _thirdPassUnitInstructionKey  = "SelectUnitToBox_ThirdInstruction";
    
    private const string _firstPassSpellInstructionKey  = "SelectSpellToBox_FirstInstruction";
    private const string _secondPassSpellInstructionKey = "SelectSpellToBox_SecondInstruction";
    private const string _thirdPassSpellInstructionKey  = "SelectSpellToBox_ThirdInstruction";

    /// <summary>
    /// Picks of the current selection, kept on the object rather than in the coroutine; cleared
    /// when each selection starts and read by the deck filter, the analytics event and BoxCards.
    /// </summary>
    private List<CardState> cardsChosen = new List<CardState>();
    private System.Collections.IEnumerator ShowDeckSelection(GrantParams grantParams)
    {
        // The reward asset named GarfieldBoxesSmallReward gets the spell instruction keys and any
        // other asset gets the unit keys; the array holds one key per pass and is indexed by i.
        string[] unitInstructionKeys

            = grantParams.correspondingReward.RewardData.name == "GarfieldBoxesSmallReward"
                  ? new []{_firstPassSpellInstructionKey, _secondPassSpellInstructionKey, _thirdPassSpellInstructionKey}
                  : new string[]{_firstPassUnitInstructionKey, _secondPassUnitInstructionKey, _thirdPassUnitInstructionKey};

        // Clearing here keeps picks from an earlier, possibly cancelled selection out of this one.
        cardsChosen.Clear();

        for (int i = 0; i < numCardsToSelect; i++)
        {
            string instructionContent = LocalizationExtensions.Localize(unitInstructionKeys[i], null);

            // Declared inside the loop, so each pass's lambdas capture their own pair of flags.
            bool cardChosen         = false;
            bool interactionCompleted = false;
            // GrantParams is a struct, so this handler joins only this coroutine's copy; it must
            // be added before that copy is handed to DoUIScreenConfirmationFlow below, which
            // invokes it when the screen completes.
            grantParams.interactionCompleteCallback += () => { interactionCompleted = true; };

            DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, delegate(IScreen screen, ScreenSetupConfirmationDelegate screenSetupConfirmation)
                                                                    {
                                                                        DeckScreen deckScreen = (DeckScreen) screen;
                                                                        // numDeckScreensNeededAfterThis counts the passes
                                                                        // still to come: 2, 1 and then 0 for i = 0, 1, 2.
                                                                        // The filter predicate is true for cards already
                                                                        // picked in this selection.
                                                                        deckScreen.Setup(new DeckScreen.Params
                                                                                         {
                                                                                             mode                 = DeckScreen.Mode.SpellMergeSelection,
                                                                                             showCancel           = true,
                                                                                             rewardSource         = grantParams.source,
                                                                                             cardUpgradeMaskData  = unitFilterData,
                                                                                             totalUses            = grantParams.correspondingReward.TotalUses,
                                                                                             sourceRewardState    = grantParams.correspondingReward,
                                                                                             filterFunc           = (cardState => cardsChosen.Contains(cardState)),
                                                                                             numDeckScreensNeededAfterThis = numCardsToSelect - i - 1,
                                                                                             titleKey                      = _rewardTitleKey,
                                                                                             overrideInstructionContent    = instructionContent
                                                                                         });
                                                                        deckScreen.AddDeckScreenCardStateChosenDelegate
                                                                            (delegate(CardState returnCardState)
                                                                             {
                                                                                 // A null card is ignored and leaves cardChosen
                                                                                 // false, so the loop stops after this pass.
                                                                                 if (returnCardState != null)
                                                                                 {
                                                                                     cardsChosen.Add(returnCardState);
                                                                                     cardChosen = true;
                                                                                 }
                                                                             }
                                                                            );
                                                                    }
                        );

            // Suspends the coroutine until the screen flow reports completion, so passes never
            // overlap.
            yield return new WaitWhile(() => !interactionCompleted);

            // A pass that ends without a pick ends the whole selection; earlier picks stay in
            // cardsChosen but fall short of the count checked below.
            if (cardChosen)
            {
                continue;
            }

            break;
        }
        
        

        // Fewer than three picks means the player backed out, and nothing is boxed or claimed; the
        // fixed indexes 0 to 2 below rely on this count.
        if (cardsChosen.Count == numCardsToSelect)
        {
            BoxCards();
            // Uses the saveManager field, which must have been set through SetSaveManager before
            // granting.
            Analytics.Track(new AnalyticsEvent.CardsBoxedEvent(saveManager.GetCommonAnalyticsRunProperties())
                            {
                                string1 = name,
                                string2 = cardsChosen[0].GetID(),
                                string3 = cardsChosen[1].GetID(),
                                string4 = cardsChosen[2].GetID(),
                            });

            // Reports an empty GrantResult and then claims the reward state; interaction
            // completion was already signalled by the screen flow.
            grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
            grantParams.correspondingReward.ClaimReward(false);

            // The first pick's card data is looked up only for this log line.
            CardData cardData = saveManager.GetAllGameData().FindCardData(cardsChosen[0].GetCardDataID());
            Log.Info(LogGroups.Gameplay, $"Granted GarfieldBoxesRewardData reward {cardData.OrNull()?.GetAssetKey()}");
        }
        else
        {
            Log.Info(LogGroups.Gameplay, $"Cancelled GarfieldBoxesRewardData");
        }

    }

    /// <summary>
    /// Builds one modifiers object that records the boxed-card index of each pick, so the single
    /// box card added at the end refers to all three stored cards.
    /// </summary>
    private void BoxCards()
    {
        CardStateModifiers cardStateModifiers = new CardStateModifiers();

        foreach (CardState cardState in cardsChosen)
        {
            if (unitUpgradeToApplyWhenBoxing != null)
            {
                CardUpgradeState upgradeState = new CardUpgradeState();
                // A fresh upgrade state per card, so no two boxed cards share one.
                upgradeState.Setup(unitUpgradeToApplyWhenBoxing, false, false);

                cardState.GetCardStateModifiers().AddUpgrade(upgradeState);
            }

            // The card is stored as boxed and its index is recorded before the card leaves the
            // deck.
            int boxCardStateIndex = saveManager.AddBoxedCardState(cardState);
                cardStateModifiers.BoxCardState(boxCardStateIndex, saveManager);
            saveManager.RemoveCardFromDeck(cardState);
        }

        // The deck add runs in the load task's callback, after the box card's data has loaded; it
        // captures the modifiers built above.
        LoadAdditionalCards loadCardTask= new LoadAdditionalCards(new List<CardData> {smallBoxCardData}, true, LoadingScreen.DisplayStyle.Spinner, delegate
                                        {
                                            saveManager.AddCardToDeck(smallBoxCardData, cardStateModifiers, true, 0, false, ShowRewardAnimationInEvent, true, false, true);
                                        });
        LoadingScreen.AddTask(loadCardTask,true);
        

    }
    
    /// <summary>
    /// Re-resolves the serialized box card by ID in the loaded game data; returns false when that
    /// ID is not found, and the field is then left null.
    /// </summary>
    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        smallBoxCardData = allGameData.FindCardData(smallBoxCardData.GetID());

        return smallBoxCardData != null;
    }

    public void SetIdFromData()
    {
    }
}
