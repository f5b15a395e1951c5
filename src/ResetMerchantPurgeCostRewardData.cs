/// <summary>
/// Clears the purchase count of every merchant good whose reward is a `PurgeRewardData` or a
/// subclass of it. Then it reports an empty grant result and completes the interaction.
/// </summary>
public sealed class ResetMerchantPurgeCostRewardData : GrantableRewardData {
    public override void GrantReward(GrantParams grantParams) {
        var merchantGoods = grantParams.coreGameManagers.GetSaveManager().GetAllMerchantGoodStates();
        foreach (var goodState in merchantGoods) {
            if (goodState.RewardData is PurgeRewardData) {
                goodState.ClearNumPurchases();
            }
        }

        grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
        grantParams.interactionCompleteCallback?.Invoke();
    }
}
