/*
 * Shows progress over all SP challenges, counting both the regular and the echoes lists, as a
 * completed-of-total label, a fill bar and a tooltip. When the feature is locked the object is
 * hidden and nothing else is done. Challenge names are sorted into completed and incomplete lists,
 * and those lists feed both the totals and the tooltip sections.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public sealed class SpChallengeProgressUI : MonoBehaviour
{
    [Space]
    [SerializeField, LocalizedTextKey] private string progressFormatKey = string.Empty;

    [SerializeField, LocalizedTextKey] private string tooltipTitleKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string tooltipBodyKey = string.Empty;

    [Space]
    [SerializeField, LocalizedTextKey] private string tooltipCompletedTitleKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string tooltipIncompleteTitleKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string tooltipListDividerKey = string.Empty;

    [Space]
    [SerializeField, AssertNotNull] private BalanceData balanceData;
    [SerializeField, AssertNotNull] private TooltipProviderComponent tooltipProvider;

    [Space]
    [SerializeField, AssertNotNull] private TextMeshProUGUI label;
    [SerializeField, AssertNotNull] private Image sliderFill;

    public void Initialize(MetagameSaveData metagameSaveData)
    {
        bool isFeatureUnlocked = metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.SpChallenges);
        gameObject.SetActive(isFeatureUnlocked);

        if (!isFeatureUnlocked)
        {
            return;
        }

        // The using declarations dispose of these pooled list handles when Initialize returns, so
        // the lists must not be kept beyond this method.
        using var _ = GenericPools.GetList(out List<string> completedChallengeNames);
        using var __ = GenericPools.GetList(out List<string> incompleteChallengeNames);

        foreach (SpChallengeData spChallengeData in balanceData.GetSpChallenges())
        {
            string challengeName = spChallengeData.GetNameKey().Localize();
            if (metagameSaveData.HasCompletedSpChallenge(spChallengeData.GetID()))
            {
                completedChallengeNames.Add(challengeName);
            }
            else
            {
                incompleteChallengeNames.Add(challengeName);
            }
        }
        // The echoes list is counted the same way, so a challenge returned by both lists counts
        // twice.
        foreach (SpChallengeData spChallengeData in balanceData.GetSpChallengesEchoes())
        {
            string challengeName = spChallengeData.GetNameKey().Localize();
            if (metagameSaveData.HasCompletedSpChallenge(spChallengeData.GetID()))
            {
                completedChallengeNames.Add(challengeName);
            }
            else
            {
                incompleteChallengeNames.Add(challengeName);
            }
        }

        int totalCompleted = completedChallengeNames.Count;
        int maxChallenges = totalCompleted + incompleteChallengeNames.Count;
        // For example, 3 completed and 2 incomplete passes 3 and 5 to the format.
        label.SetTextSafe(string.Format(progressFormatKey.Localize(), totalCompleted, maxChallenges));

        // With 3 of 5 done the bar fills to 0.6. The zero check avoids dividing 0 by 0 when there
        // are no challenges.
        sliderFill.fillAmount = maxChallenges > 0 ? totalCompleted / (float)maxChallenges : 0f;

        // Clearing first stops repeated calls from stacking tooltips. The general tooltip comes
        // first, followed by the completed and incomplete sections, each added only if its list is
        // non-empty.
        tooltipProvider.ClearTooltips();
        tooltipProvider.AddTooltip(new TooltipContent(tooltipTitleKey.Localize(), $"<i>{tooltipBodyKey.Localize()}</i>", TooltipDesigner.TooltipDesignType.DefaultWide));

        if (completedChallengeNames.Count > 0)
        {
            string completedString = LocalizationUtil.FormatListWithDivider(completedChallengeNames, tooltipListDividerKey);
            tooltipProvider.AddTooltip(new TooltipContent(tooltipCompletedTitleKey.Localize(),
                    completedString,
                    TooltipDesigner.TooltipDesignType.DefaultWide));
        }

        if (incompleteChallengeNames.Count > 0)
        {
            string incompleteString = LocalizationUtil.FormatListWithDivider(incompleteChallengeNames, tooltipListDividerKey);
            tooltipProvider.AddTooltip(new TooltipContent(tooltipIncompleteTitleKey.Localize(),
            incompleteString,
            TooltipDesigner.TooltipDesignType.DefaultWide));
        }
    }
}
