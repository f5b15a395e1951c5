/*
 * Lets the player choose one card and gives it the configured frontline upgrade. ShowDeckSelection
 * opens a single deck screen in upgrade mode with baseFilterData and unitFrontlineUpgradeData,
 * then waits for the interaction callback. On a pick it calls UpgradeToFrontlineUnit, tracks
 * analytics, runs the grant callback and claims the reward; a cancel only logs.
 */
using System.Collections;
using UnityEngine;
using LansaLix.Analytics;
using LansaLix.Logging;
using Log=LansaLix.Logging.Log;

/// <summary>
/// Grant to the player a frontline upgrade on a chosen card
/// </summary>
public sealed class FrontlineRewardData : GrantableRewardData
{
    [Header("EquipmentMergeRewardData")]
    [SerializeField] CardUpgradeMaskData baseFilterData;

    [SerializeField] CardUpgradeData unitFrontlineUpgradeData;

    const string _instructionKey = "FrontlineUpgrade_Instructions";

    /// <summary>
    /// Written by the deck screen delegate; the local cardWasChosen, not this field, decides
    /// whether the grant runs.
    /// </summary>
    private CardState cardChosen;

    public override GrantableRewardData.InteractionType interactionType
    {
        get => InteractionType.Targeted;
    }

    public override void GrantReward(GrantParams grantParams)
    {
        // intentionally calling when there is no "interaction" mode, so this presents a transition without dismissing the event popup
        grantParams.coreGameManagers.GetSaveManager().StartCoroutine(ShowDeckSelection(grantParams));
    }

    private IEnumerator ShowDeckSelection(GrantParams grantParams)
    {
        CardUpgradeMaskData currentMaskData = baseFilterData;
        string instructionContent = _instructionKey.Localize();
        // Set only inside the delegate, so it stays false when the screen is cancelled or returns
        // null.
        bool cardWasChosen = false;

        bool interactionCompleted = false;
        grantParams.interactionCompleteCallback += () => interactionCompleted = true;

        DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, (screen, screenSetupConfirmation) => {
            DeckScreen deckScreen = screen as DeckScreen;
            // In ApplyUpgrade mode the screen receives the frontline upgrade itself, the same data
            // that UpgradeToFrontlineUnit later turns into an upgrade state.
            deckScreen.Setup(new DeckScreen.Params()
            {
                mode = DeckScreen.Mode.ApplyUpgrade,
                showCancel = true,
                rewardSource = grantParams.source,
                cardUpgradeMaskData = currentMaskData,
                totalUses = grantParams.correspondingReward.TotalUses,
                sourceRewardState = grantParams.correspondingReward,
                cardUpgradeData = unitFrontlineUpgradeData,
                titleKey = _rewardTitleKey,
                overrideInstructionContent = instructionContent,
                ignoreUpgradeLimit = true,
                excludeFilteredOutCards = true
            });

            deckScreen.AddDeckScreenCardStateChosenDelegate((returnCardState) =>
            {
                if(returnCardState != null)
                {
                    cardChosen = returnCardState;
                    cardWasChosen = true;
                }
            });
        }, RewardGrantedCallbackTiming.OnItemChosen);

        // Polls, each frame, the flag that interactionCompleteCallback sets, until the screen flow
        // ends.
        yield return new WaitWhile(() => !interactionCompleted);


        if(cardWasChosen)
        {
            // The upgrade is applied before the analytics event, the grant callback and the claim.
            UpgradeToFrontlineUnit(grantParams);
            Analytics.Track(new AnalyticsEvent.CardsMergedEvent(saveManager.GetCommonAnalyticsRunProperties()) {
                string1 = cardChosen.GetID(),
                string2 = cardChosen.GetID(),
            });

            grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
            grantParams.correspondingReward.ClaimReward();
            Log.Info(LogGroups.Gameplay, $"Granted Frontline Upgrade reward {cardChosen.GetCardDataID()}");
        }
        else
        {
            Log.Info(LogGroups.Gameplay, $"Cancelled FrontlineUnitRewardData");
        }
    }

    private void UpgradeToFrontlineUnit(GrantParams grantParams)
    {
        // Guards against a call without a pick; ShowDeckSelection only calls this after one.
        if(cardChosen == null)
        {
            return;
        }

        // A fresh upgrade state built from unitFrontlineUpgradeData is appended to the card's
        // existing modifiers.
        CardUpgradeState newUpgrade = new CardUpgradeState();
        newUpgrade.Setup(unitFrontlineUpgradeData);
        cardChosen.GetCardStateModifiers().AddUpgrade(newUpgrade);
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        return false;
    }
}
