/*
 * A detailed merchant good view that hands the reward display to a RewardDetailsUI and fades the
 * whole entry out once it is claimed. Floating rewards start at the reward UI's own root rather
 * than at this transform.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;


public class MerchantGoodDetailsUI : MerchantGoodUIBase
{
    [Space]
    [SerializeField] RewardDetailsUI rewardUI;
    [SerializeField] CanvasGroup fadeCanvas;
    [SerializeField] Image shadow;

    protected override void SetGood(GrantableRewardData data, bool unlocked)
    {
        rewardUI.MarkUnlocked(unlocked);
        rewardUI.Set(data);
        rewardUI.SetTooltipSide(TooltipSide.Left);
    }

    public override void CreateFloatingReward(FloatingRewardManager floatingRewardManager, FloatingRewardUI.Data floatingRewardData, Action callback = null)
    {
        floatingRewardManager.CreateFloatingRewardFromObject(floatingRewardData, rewardUI.FloatingRewardRoot.gameObject, callback);
    }

    public override void ShowAsClaimed(bool claimed, bool animate)
    {
        base.ShowAsClaimed(claimed, animate);

        rewardUI.ToggleInteractivity(!claimed);

        // Claimed entries fade to transparent and stop blocking raycasts; an animated fade takes
        // 0.5 s.
        float alpha = (claimed ? 0 : 1);
        if(animate)
        {
            fadeCanvas.DOFade(alpha, 0.5f);
        }
        else
        {
            fadeCanvas.alpha = alpha;
        }
        fadeCanvas.blocksRaycasts = !claimed;

        if(shadow)
        {
            // The shadow is shown only while the good is claimed.
            shadow.enabled = claimed;
        }
    }

    public override void ShowTooltips()
    {
        rewardUI.ForceRelicTooltips();
    }

    public override void HideRelicTooltips()
    {
        rewardUI.HideRelicTooltips();
    }


    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Kills the fade tween in addition to the base class's transform tweens.
        fadeCanvas.DOKill();
    }
}
