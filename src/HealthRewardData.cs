/*
 * Restores tower health by a percentage of the maximum, or fully, and reports the amount restored.
 * Display values use the configured percentage, while the grant computes the heal from the save
 * manager's current and maximum tower HP and caps it at the missing health. The granted amount is
 * kept so the floating reward can show it afterwards.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

// Rewards the player with a set amount of health.
public sealed class HealthRewardData : GrantableRewardData
{
    [Header("Health Reward Data")]
    [SerializeField] [Tooltip("Amount of health to restore. Use -1 for a full heal.")]
    private       int _amountPercent;
    /// <summary>
    /// Zero until GrantReward runs, so the floating reward shows the percentage before the grant
    /// and the healed amount after it.
    /// </summary>
    private int actualAmount;

    public override int RewardValue => _amountPercent;

    public override string RewardDescription
    {
        get
        {
                return string.IsNullOrEmpty(RewardDescriptionKey) ? null : $"{RewardDescriptionKey.Localize(new LocalizedInteger(_amountPercent))}";
        }
    }

    /// <summary>
    /// Zero and full-heal values show no detail number.
    /// </summary>
    public override string RewardDetail => _amountPercent <= 0 ? null : LocalizationUtil.FormatNumber(_amountPercent);

    public override string NoEffectDescription => "HealthReward_NoEffectDescription".Localize();

    /// <summary>
    /// False when relic-modified rules disable tower healing.
    /// </summary>
    public override bool CanBeGranted(SaveManager saveManager)
    {
        RelicModifiedRules modifiedRules = saveManager.GetRelicModifiedRules();
        return !modifiedRules.GetTowerHealingDisabled();
    }

    public int GetPossibleHealAmount()
    {
        int maxTowerHp = saveManager.GetMaxTowerHP();
        if (_amountPercent < 0)
        {
            return maxTowerHp;
        }

        // Rounds up, and the cast to float keeps the fraction: maximum 35 at 25 percent gives
        // 8.75, which becomes 9.
        return Mathf.CeilToInt((float) maxTowerHp * _amountPercent / 100);
    }

    private int GetActualHealAmount()
    {
        int maxTowerHp     = saveManager.GetMaxTowerHP();
        int currentTowerHp = saveManager.GetTowerHP();
        int missingHp      = maxTowerHp - currentTowerHp;
        if (_amountPercent < 0)
        {
            return missingHp;
        }
         
        // Caps the heal at the missing HP: maximum 35, current 30 and 25 percent give 9, clamped
        // to 5.
        return Mathf.Clamp((Mathf.CeilToInt((float) maxTowerHp * _amountPercent / 100)), 0, missingHp);
    }

    public override void GrantReward(GrantParams grantParams)
    {
        actualAmount = GetActualHealAmount();
        Log.Info(LogGroups.Gameplay, $"Granted health reward {actualAmount}");
        grantParams.coreGameManagers.GetPlayerManager().AdjustTowerHP(actualAmount, false);
        grantParams.rewardGrantedCallback?.Invoke(new GrantResult(null, actualAmount.ToString(), "Health"));
        grantParams.interactionCompleteCallback?.Invoke();
    }

    public override bool WillHaveEffect(SaveManager saveManager)
    {
        return saveManager.GetTowerHP() < saveManager.GetMaxTowerHP();
    }

    public override FloatingRewardUI.Data GetFloatingReward()
    {
        return new FloatingRewardUI.Data()
               {
                   type   = RewardType.Health,
                   count  = actualAmount > 0 ? actualAmount : _amountPercent,
                   sprite = RewardSprite,
               };
    }
}
