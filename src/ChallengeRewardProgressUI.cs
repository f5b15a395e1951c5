/*
 * Shows a meter of completed challenges against the nearest mastery reward threshold that has not
 * been reached, and supplies one informational tooltip. Set reads the completed count from the
 * metagame save. It scans the criteria of every MasteryFrameType for the smallest target above
 * that count. The meter shows count out of target, or a max-count label when no target remains.
 * ShowEmpty resets the meter to zero with no text.
 */
using UnityEngine;
using LansaLix;
using System.Collections.Generic;

public sealed class ChallengeRewardProgressUI : GameUISelectable, ITooltipProvider
{
    [SerializeField]
    private MeterUI challengeCountMeter;
    [SerializeField, Space, LocalizedTextKey]
    private string maxChallengeCountKey;
    [SerializeField, LocalizedTextKey]
    private string tooltipTitleKey;
    [SerializeField, LocalizedTextKey]
    private string informationalTooltipContentKey;
    [SerializeField]
    private bool enableTooltips = true;
    /// <summary>
    /// Cleared and rebuilt on each Set call; it stays empty when the informational key has no
    /// translation.
    /// </summary>
    public List<TooltipContent> Tooltips { get; } = new List<TooltipContent>();
    public bool TooltipsEnabled => enableTooltips;
    public Signal ClearTooltipsSignal { get; } = new Signal();
    public TooltipSide TooltipSide => TooltipSide.HorizontalAuto;
    public float TooltipSidePivot => 0.5f;
    public float TooltipAdditionalOffset => 0f;
    public float TooltipDelay => 0f;

    public void Set(SaveManager saveManager)
    {
        MetagameSaveData metagameSaveData = saveManager.GetMetagameSave();
        int completed = metagameSaveData.GetCompletedSpChallengeCount();

        ShowChallengeCountForNextReward(completed, saveManager.GetBalanceData(), metagameSaveData);

        Tooltips.Clear();
        if (informationalTooltipContentKey.HasTranslation())
        {
            Tooltips.Add(new TooltipContent(tooltipTitleKey.Localize(), informationalTooltipContentKey.Localize()));
        }
    }

    private void ShowChallengeCountForNextReward(int currentChallengeCount, BalanceData balanceData, MetagameSaveData metagameSaveData)
    {
        // Starts at the total challenge count, so only thresholds up to it count. With 5 completed
        // and targets 3, 8 and 12 out of 20 challenges, the meter shows 5/8.
        int nextRewardThreshold = balanceData.GetSpChallenges().Count;
        // A target equal to the current count counts as already met. With 8 completed and targets
        // 3 and 8, neither is greater than 8, so the meter shows the max label.
        bool rewardsAvailable = false;
        foreach (MasteryFrameType masteryType in System.Enum.GetValues(typeof(MasteryFrameType)))
        {
            IUnlockedMasteryCriteria section = metagameSaveData.GetCriteriaForMasteryFrameType(masteryType);
            // Mastery types without criteria in the save are skipped.
            if (section != null)
            {
                int targetCount = section.GetTargetUnlockCount();

                 //If the reward count has not yet been met and it's the smallest count out of all the rewards
                if (targetCount > currentChallengeCount && targetCount <= nextRewardThreshold)
                {
                    nextRewardThreshold = targetCount;
                    rewardsAvailable = true;
                }
            }
        }

        if (rewardsAvailable)
        {
            // The meter reference is optional; a null meter makes both branches do nothing.
            challengeCountMeter?.ShowValueOutOfTotal(currentChallengeCount, nextRewardThreshold);
        }
        else
        {
            challengeCountMeter?.ShowContent(1f, maxChallengeCountKey.Localize());
        }
    }

    public void ShowEmpty()
    {
        // Shows a zero fill with empty text, for a meter that should show no progress.
        challengeCountMeter?.ShowContent(0f, "");
    }
}
