/*
 * Offers a card duplication from the deck screen, opened in duplication mode with the configured
 * relic data and the reward's use counts. A chosen grant result goes to the base confirmation
 * flow. Each duplicated card state spends one use and claims the parent reward without increasing
 * its claim count.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewDuplicatorRewardData", menuName = "Data/Reward/DuplicatorRewardData")]
public class DuplicatorRewardData : GrantableRewardData {
    #region Inspector
    [Header("Duplicator Reward Data")]
    [SerializeField] private RelicData relicData = default;
    #endregion

    public override InteractionType interactionType => InteractionType.Targeted;

    /// <summary>
    /// Each grant is one use. The remaining count lives on correspondingReward.
    /// </summary>
    public override int NumUses => 1; // Always 1 per use, regardless of the data

    public override void GrantReward(GrantableRewardData.GrantParams grantParams) {
        DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, (IScreen screen, ScreenSetupConfirmationDelegate screenSetupConfirmation) => {
            (screen as DeckScreen).Setup(GetDeckScreenParams(grantParams));
            (screen as DeckScreen).AddDeckScreenCardChosenDelegate((GrantResult returnedGrantResult) => { // Add / Remove / Transform / Enhance
                screenSetupConfirmation.Invoke(returnedGrantResult);
            });
            (screen as DeckScreen).AddDeckScreenCardStateChosenDelegate((CardState returnCardState) => { // Duplicate
                // Spends one use from the reward's shared counter on each duplicate.
                grantParams.correspondingReward.RemainingUses -= 1;

                // Claim the parent reward without incrementing, because this reward has multiple uses
                grantParams.correspondingReward.ClaimReward(increment: false);
            });
        }, RewardGrantedCallbackTiming.OnItemChosen);
    }

    /// <summary>
    /// Cancel is hidden, and skip gold uses the balance data's per-card amount. The total and
    /// remaining uses are read from correspondingReward when the params are built.
    /// </summary>
    protected virtual new DeckScreen.Params GetDeckScreenParams(GrantableRewardData.GrantParams grantParams) {
        return new DeckScreen.Params() {
            mode = DeckScreen.Mode.CardDuplication,
            relicData = relicData,
            showCancel = false,
            rewardSource = grantParams.source,
            confirmCost = grantParams.displayedCost,
            goldForSkip = grantParams.coreGameManagers.GetSaveManager().GetBalanceData().GetGoldForSkippingRewards().individualCard,
            totalUses = grantParams.correspondingReward.TotalUses,
            remainingUses = grantParams.correspondingReward.RemainingUses,
            sourceRewardState = grantParams.correspondingReward
        };
    }
}
