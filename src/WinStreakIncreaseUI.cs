/*
 * Win streak UI variant that also shows the streak before the increase, one less than the current,
 * so a streak of 5 shows 4 beside it. ResetAnimation sets the content root's scale when a root
 * exists.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public sealed class WinStreakIncreaseUI : WinStreakUI
{
    [SerializeField]
    private TextMeshProUGUI previousWinStreakLabel = null!;

    protected override void Set(int winStreak, int lowestAscensionLevel, bool trueFinalBossStreak)
    {
        base.Set(winStreak, lowestAscensionLevel, trueFinalBossStreak);

        var previousWinStreak = winStreak - 1;
        TextMeshProHelper.SetTextSafe(previousWinStreakLabel, LocalizationUtil.FormatNumber(previousWinStreak));
    }

    public void ResetAnimation()
    {
        if (ContentRoot != null)
        {
            ContentRoot.transform.SetScale(0f, 0.5f, float.NaN);
        }
    }
}
