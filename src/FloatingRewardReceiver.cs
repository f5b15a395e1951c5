using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A HUD element that floating rewards of its reward type fly to. While rewards are in flight
/// their amounts are held back from the display, so the count rises when they arrive.
/// </summary>
public abstract class FloatingRewardReceiver : MonoBehaviour
{
    /// <summary>
    /// Half of the pulse that plays when a reward arrives.
    /// </summary>
    public const float RECEIVE_REWARD_ANIMATION_DURATION = 0.25f;

    private int pendingRewardCount;

    /// <summary>
    /// The amount held back for each reward in flight.
    /// </summary>
    private readonly Dictionary<FloatingRewardUI, int> pendingRewards = new Dictionary<FloatingRewardUI, int>();

    /// <summary>
    /// The rewards this element receives; Generic (received by nothing) unless a subclass says.
    /// </summary>
    public virtual RewardType rewardType => RewardType.Generic;

    /// <summary>
    /// Holds back the reward's amount until it arrives, and returns where it should fly to.
    /// </summary>
    public virtual Vector3 PrepareToReceiveFloatingReward(FloatingRewardUI rewardUI)
    {
        int heldBack = GetAdjustedRewardCount(rewardUI.count);
        pendingRewards[rewardUI] = heldBack;
        pendingRewardCount += heldBack;
        Refresh();
        return GetFloatingRewardTargetPoint(rewardUI);
    }

    /// <summary>
    /// The reward lands in this element: its flying icon (a pooled one, or the reward's own object
    /// that flew in its place) is no longer shown, and the count takes its amount.
    /// </summary>
    public virtual void ReceiveFloatingReward(FloatingRewardUI rewardUI)
    {
        rewardUI.gameObject.SetActive(false);
        if (pendingRewards.TryGetValue(rewardUI, out int heldBack))
        {
            pendingRewards.Remove(rewardUI);
            pendingRewardCount -= heldBack;
        }
        Refresh();
        DoReceiveRewardAnimation();
    }

    /// <summary>
    /// The count to display: the true count less the amounts still in flight.
    /// </summary>
    protected virtual int GetAdjustedDisplayCount(int count)
    {
        return Mathf.Max(count - pendingRewardCount, 0);
    }

    /// <summary>
    /// How much of a reward's amount this element shows arriving.
    /// </summary>
    protected virtual int GetAdjustedRewardCount(int count)
    {
        return count;
    }

    protected virtual Vector3 GetFloatingRewardTargetPoint(FloatingRewardUI rewardUI)
    {
        return transform.position;
    }

    protected virtual void Refresh()
    {
    }

    protected virtual void DoReceiveRewardAnimation()
    {
    }
}
