/*
 * Lets the player remove cards from the deck as a reward, through the deck screen. GrantReward
 * first lets a subclass refresh its use count, then either finishes at once when no uses remain or
 * opens the deck screen with parameters from GetDeckScreenParams. Each chosen card costs one use
 * and is passed to PurgeTargetChosen, whose relic-effects coroutine receives the claim as its
 * completion callback. PurgeToDeckLimitRewardData sets the use count from how far the deck exceeds
 * a limit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LansaLix;

public class PurgeRewardData : GrantableRewardData, IRewardWithSecondaryCosts
{
    [Header("Purge Reward Data"), Range(0, 10), SerializeField] protected int numPurges = 1;
    [SerializeField] protected bool isCompulsory = false;
    [SerializeField] protected bool purgeRandomCard = false;
    [SerializeField] protected bool allowPurgeChampion;
    [SerializeField] protected CardUpgradeMaskData cardUpgradeMaskData;
    [SerializeField] protected int[] secondaryCosts;

    public override InteractionType interactionType => InteractionType.Targeted;
    public override int NumUses => numPurges;
    public virtual int[] SecondaryCosts => secondaryCosts;

    /// <summary>
    /// Hook run at the start of GrantReward; it is empty here and overridden to recompute uses.
    /// </summary>
    public virtual void LateUpdateRewardState(GrantParams grantParams) { }

    public override void GrantReward(GrantParams grantParams)
    {
        LateUpdateRewardState(grantParams);

        // No uses left: report a default result, claim the reward, and end the interaction without
        // showing the deck screen.
        if (grantParams.correspondingReward.RemainingUses == 0)
        {
            grantParams.rewardGrantedCallback?.Invoke(default);
            grantParams.correspondingReward.ClaimReward(false);
            grantParams.interactionCompleteCallback?.Invoke();
        }
        else
        {
            DoUIScreenConfirmationFlow(
            ScreenName.Deck, grantParams,
            (screen, screenSetupConfirmation) =>
            {
                ((DeckScreen)screen).Setup(GetDeckScreenParams(grantParams));
                ((DeckScreen)screen).AddDeckScreenCardChosenDelegate(
                    returnedGrantResult => { screenSetupConfirmation.Invoke(returnedGrantResult); });

                ((DeckScreen)screen).AddDeckScreenCardStateChosenDelegate(returnCardState =>
                {
                    // One use is spent whether or not a card came back; a null card means there is
                    // nothing to purge, so the reward is claimed directly.
                    grantParams.correspondingReward.RemainingUses -= 1;
                    if (returnCardState != null)
                    {
                        PurgeTargetChosen(returnCardState,
                            () => { grantParams.correspondingReward.ClaimReward(false); });
                    }
                    else
                    {
                        grantParams.correspondingReward.ClaimReward(false);
                    }
                });
            },
            RewardGrantedCallbackTiming.OnItemChosen);
        }
    }

    protected virtual DeckScreen.Params GetDeckScreenParams(GrantParams grantParams)
    {
        // With purgeRandomCard set, cards are picked up front for the screen to show as
        // preselected.
        var preselectedCards = new List<CardState>();
        if (purgeRandomCard)
        {
            var relicManager = grantParams.coreGameManagers.GetRelicManager();
            using var _ = GenericPools.GetList(out List<CardState> allCards, grantParams.coreGameManagers.GetSaveManager().GetDeckState());
            if (cardUpgradeMaskData != null || !allowPurgeChampion)
            {
                // Walks backward so RemoveAt doesn't shift unvisited cards; it drops cards the
                // mask rejects and, unless allowed, champion cards.
                for (var i = allCards.Count - 1; i >= 0; i--)
                {
                    if ((cardUpgradeMaskData != null && !cardUpgradeMaskData.FilterCard(allCards[i], relicManager)) || (!allowPurgeChampion && allCards[i].IsChampionCard()))
                    {
                        allCards.RemoveAt(i);
                    }
                }
            }

            if (allCards.Count > 0)
            {
                // Draws up to NumUses distinct cards; for example, 2 uses and 5 eligible cards
                // preselect 2, while 3 uses and 1 eligible card preselect 1.
                for (int i = 0, count = NumUses; i < count && allCards.Count > 0; i++)
                {
                    var random = allCards[RandomManager.Range(0, allCards.Count, RngId.Rewards)];
                    if (random != null)
                    {
                        preselectedCards.Add(random);
                    }
                    allCards.Remove(random);
                }
            }
        }

        // Cancel shows only for non-compulsory purges, and for event rewards only with the cancel
        // override; allowPurgeChampion also turns off the default filters and excludes
        // filtered-out cards.
        return new DeckScreen.Params
        {
            mode = purgeRandomCard ? DeckScreen.Mode.PreselectedPurge : DeckScreen.Mode.Purge,
            showCancel = !isCompulsory && (grantParams.source != Source.Event || _showCancelOverride),
            rewardSource = grantParams.source,
            confirmCost = grantParams.displayedCost,
            goldForSkip = grantParams.coreGameManagers.GetSaveManager().GetBalanceData().GetGoldForSkippingRewards().purge,
            cardUpgradeMaskData = cardUpgradeMaskData,
            allowSelectChampion = allowPurgeChampion,
            ignoreDefaultFilters = allowPurgeChampion,
            excludeFilteredOutCards = allowPurgeChampion,
            totalUses = grantParams.correspondingReward.TotalUses,
            remainingUses = grantParams.correspondingReward.RemainingUses,
            sourceRewardState = grantParams.correspondingReward,
            preselectedCards = preselectedCards
        };
    }

    protected virtual void PurgeTargetChosen(CardState chosenCard, Action onComplete)
    {
        // onComplete goes to the relic manager's purge-effects coroutine; when there is no relic
        // manager, no coroutine is started.
        RelicManager relicManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetRelicManager();
        if (relicManager != null)
        {
            relicManager.StartCoroutine(relicManager.ApplyOnPurgeRelicEffectsNotInCombat(chosenCard, relicManager, onComplete: onComplete));
        }
    }
}

public class PurgeToDeckLimitRewardData : PurgeRewardData
{
    [Range(10, 40), SerializeField] protected int deckLimit = 30;
    /// <summary>
    /// Uses equal the deck size above the limit and never go below zero: 34 cards with a limit of
    /// 30 give 4, and 25 cards give 0.
    /// </summary>
    public override int NumUses => GetCardsToPurgeCount(saveManager, deckLimit);
    /// <summary>
    /// Refreshes the reward's uses at grant time, so cards gained or lost since the reward was
    /// created are counted.
    /// </summary>
    public override void LateUpdateRewardState(GrantParams grantParams)
    {
        grantParams.correspondingReward.LateRefreshUses(NumUses);
    }
    private static int GetCardsToPurgeCount(SaveManager saveManager, int deckLimit)
    {
        return Math.Max(0, saveManager.GetDeckState().Count - deckLimit);
    }
}
