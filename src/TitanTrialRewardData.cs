/*
 * Reward whose grant only reports a result built from tfbUnlockRelicData's name and then finishes
 * the interaction. The relic also supplies the fallback sprite.
 */
using LansaLix;
using UnityEngine;

public sealed class TitanTrialRewardData : GrantableRewardData
{
    [Header("TFB Trial Reward Data")][SerializeField][AssertNotNull][Tooltip("This relic is only used to display an icon in the hud UI.  It isn't added to the player's relics.")]
    private TfbUnlockRelicData tfbUnlockRelicData;

    public TfbUnlockRelicData GetTfbUnlockRelicData() => tfbUnlockRelicData;

    public override void GrantReward(GrantParams grantParams)
    {
        // The granted callback fires before interactionCompleteCallback, and either is skipped
        // when unset.
        grantParams.rewardGrantedCallback?.Invoke(new GrantResult(null, tfbUnlockRelicData.name, "TitanTrialReward"));
        grantParams.interactionCompleteCallback?.Invoke();
    }

    public override FloatingRewardUI.Data GetFloatingReward()
    {
        // Shown as a TfbUnlock floating reward using the base class's RewardSprite.
        return new FloatingRewardUI.Data
        {
            type = RewardType.TfbUnlock,
            sprite = RewardSprite
        };
    }
    
    public override Sprite GetFallbackRewardSprite() => tfbUnlockRelicData.GetIconSmall();
}
