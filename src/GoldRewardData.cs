/*
 * Grants a fixed amount of gold and reports it to the reward UI. Displayed values go through the
 * save manager's gold adjustment with the trial-modifier flag, while GrantReward passes the raw
 * amount and the same flag to AdjustGold.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

// Rewards the player with a set amount of gold.
public sealed class GoldRewardData : GrantableRewardData
{
    [Header("Gold Reward Data")]
    [SerializeField] private int _amount;

    public override int RewardValue => GetAdjustedAmount();

    public override string RewardTitle => LocalizationExtensions.HasTranslation(_rewardTitleKey) ? LocalizationUtil.LocalizeWithNumberPlural(_rewardTitleKey, GetAdjustedAmount()) : GetFallbackRewardTitle();

    public override string RewardDetail => LocalizationUtil.FormatNumber(GetAdjustedAmount());

    public override void GrantReward(GrantParams grantParams)
    {
        // The log and the analytics result carry the raw amount, not the adjusted one.
        Log.Info(LogGroups.Gameplay, $"Granted gold reward {_amount}");
        grantParams.coreGameManagers.GetSaveManager().AdjustGold(_amount, true, ApplyTrialDataModifiers);
        grantParams.rewardGrantedCallback?.Invoke(new GrantResult(null, _amount.ToString(), "Gold"));
        grantParams.interactionCompleteCallback?.Invoke();
    }

    public override FloatingRewardUI.Data GetFloatingReward()
    {
        return new FloatingRewardUI.Data()
               {
                   type   = RewardType.Gold,
                   count  = GetAdjustedAmount(),
                   sprite = RewardSprite,
               };
    }
    
    /// <summary>
    /// Falls back to the raw amount when SetSaveManager was not called, and logs an error because
    /// displayed values may then differ from what is granted.
    /// </summary>
    private int GetAdjustedAmount()
    {
        if (saveManager != null)
        {
            return saveManager.GetAdjustedGoldAmount(_amount, true, ApplyTrialDataModifiers);
        }

        Log.Error(LogGroups.Gameplay, $"Gold reward missing reference to save manager (not initialized), title may be wrong.");
        return _amount;
    }
}
