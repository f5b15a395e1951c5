/*
 * Shows a relic reward item by passing RelicData to a RelicInfoUI and tinting the relic icon when
 * it is claimed. Data comes from the bound reward state on Refresh or directly through Set.
 * SetRelic hides the info UI when there is no relic.
 */
using System.Runtime.CompilerServices;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public sealed class RelicRewardItemUI : RewardItemUIBase, IDataView<RelicData>, IDataViewBase
{
    [SerializeField]
    public RelicInfoUI relicInfoUI;

    [SerializeField]
    public Image relicIcon;

    /// <summary>
    /// Icon color used for claimed items; unclaimed items use white.
    /// </summary>
    [SerializeField]
    private Color claimedIconTint;

    void OnDestroy()
    {
        // Kills tweens on the icon, so a running color tween doesn't touch it after destruction.
        DOTween.Kill(relicIcon);
    }

    protected override void Refresh()
    {
        base.Refresh();
        RelicData relicData = (rewardState?.RewardData as RelicRewardData).GetRelicData();
        SetRelic(relicData);
    }

    public void Set(RelicData data, int index)
    {
        if (data == null)
        {
            // Null data clears the item instead of showing an empty relic.
            Clear();
            return;
        }
        gameObject.SetActive(value: true);
        SetRelic(data);
        // A newly set relic starts unclaimed with a white icon, with no animation.
        ShowAsClaimed(claimed: false, instantly: true);
    }

    public void SetStatusEffectManager(StatusEffectManager statusEffectManager)
    {
        relicInfoUI?.SetStatusEffectManager(statusEffectManager);
    }

    public override void ShowAsClaimed(bool claimed, bool instantly = false)
    {
        base.ShowAsClaimed(claimed, instantly);
        // Tweens to the target color over 0.5 seconds unless instantly is set.
        Color endValue = (claimed ? claimedIconTint : Color.white);
        if (instantly)
        {
            relicIcon.color = endValue;
        }
        else
        {
            relicIcon.DOColor(endValue, 0.5f);
        }
    }

    private void SetRelic(RelicData relicData)
    {
        relicInfoUI.gameObject.SetActive(relicData != null);
        if (relicData != null)
        {
            relicInfoUI.Set(relicData);
        }
    }
}
