using LansaLix.Logging;
using UnityEngine;

public sealed class RerollMerchantRewardData : GrantableRewardData {
    public override InteractionType interactionType => InteractionType.Targeted;

    public override bool CanBeGranted(SaveManager saveManager) {
        return saveManager.CanRerollItems();
    }

    public override void GrantReward(GrantParams grantParams) {
        IScreen screen = grantParams.systemManagers.GetScreenManager()?.GetScreen(ScreenName.Merchant);
        // Rerolling works only from the merchant source while the merchant screen exists;
        // otherwise it logs an error and returns without firing the callbacks.
        if (grantParams.source == Source.Merchant && screen != null) {
            // Reroll from the actual merchant
            MerchantScreen merchantScreen = screen as MerchantScreen;
            merchantScreen.RerollItems();
        }
        else {
            // This hasn't been implemented, but if it is supplied a "Source" that isn't a Merchant,
            // do the generation in RandomRewardGenerator instead of the MerchantScreen like above.
            Log.Error(LogGroups.Gameplay, "Unsupported usage of RerollMerchantRewardData. See implementation within GrantReward");
            return;
        }

        grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
        grantParams.interactionCompleteCallback?.Invoke();

        // The goods are refreshed after the callbacks, so the screen shows the rerolled stock.
        MerchantScreen merchantScreenAfter = screen as MerchantScreen;
        merchantScreenAfter.RefreshGoods();
    }
}
